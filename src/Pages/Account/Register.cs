/*
 * Handles registration by email or phone with a one-time code. GET sends users who are already
 * signed in to the index page; otherwise it loads the external login providers and the
 * self-registration setting for the view. POST hands the bound account, code and password to the
 * account app service, then reloads the resulting user through UserManager. It stops with a
 * warning if that user is locked out; otherwise it signs the user in and redirects to the return
 * URL.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.ComponentModel.DataAnnotations;
using Volo.Abp.Account.Dtos;
using Volo.Abp.Settings;

namespace Volo.Abp.Account.Web.Pages.Account;

public class Register : AccountLoginPageModel
{
    private readonly IAccountAppService _accountAppService;
    private readonly ISettingProvider _settingProvider;

    [BindProperty]
    public string UserAccount { get; set; }

    [BindProperty]
    public string Code { get; set; }

    [BindProperty]
    public string Password { get; set; }

    public Register(
        IAccountAppService accountAppService,
        ISettingProvider settingProvider,
        IOptions<AbpAccountOptions> accountOptions,
        IAuthenticationSchemeProvider schemeProvider) : base(accountOptions, schemeProvider)
    {
        _accountAppService = accountAppService;
        _settingProvider = settingProvider;
    }

    /// <summary>
    /// This defaults to true and only OnGetAsync replaces it with the stored setting, so when a
    /// POST re-renders the page it stays true.
    /// </summary>
    public bool IsSelfRegistrationEnabled { get; set; } = true;

    public async Task<IActionResult> OnGetAsync()
    {

        if (CurrentUser.IsAuthenticated)
        {
            return Redirect("~/Index");
        }

        ExternalProviders = await GetExternalProviders().ConfigureAwait(false);
        // Read from the named setting, so the view can reflect whether self-registration is
        // switched on.
        IsSelfRegistrationEnabled = await _settingProvider.IsTrueAsync("Abp.Identity.Account.IsSelfRegistrationEnabled").ConfigureAwait(false);

        return Page();
    }

    public virtual async Task<IActionResult> OnPostAsync(string action)
    {
        // Code is sent as the token, checked against the "EmailOrPhoneRegister" purpose.
        // Exceptions from the service are not caught here and leave the handler.
        var user = await _accountAppService.SigninOrRegisterByTokenAsync(new SigninOrRegisterByEmailOrPhoneTokenDto
        {
            Account = UserAccount,
            Purpose = "EmailOrPhoneRegister",
            Token = Code,
            Password = Password
        }).ConfigureAwait(false);
        // Only the Id of the service result is used; the full Identity user is loaded for the
        // lockout check and the sign-in.
        var identityUser = await UserManager.GetByIdAsync(user.Id).ConfigureAwait(false);
        // The lockout check runs only when the user store supports lockout. A locked user gets a
        // warning and the page is re-rendered without signing in.
        if (UserManager.SupportsUserLockout && await UserManager.IsLockedOutAsync(identityUser).ConfigureAwait(false))
        {
            Alerts.Warning(L["UserLockedOutMessage"]);
            return Page();
        }
        // isPersistent is false, so the authentication cookie lasts only for the browser session.
        await SignInManager.SignInAsync(identityUser, false);
        return await RedirectSafelyAsync(ReturnUrl, ReturnUrlHash).ConfigureAwait(false);
    }
}
