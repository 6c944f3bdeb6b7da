/*
 * Signs users in with an account and a one-time SMS code. GET sends users who are already signed
 * in to the index page; otherwise it loads the external providers. POST passes the bound account
 * and code to the account app service with the "SmsLogin" purpose, reloads the user by Id and
 * rejects locked-out accounts. It then signs the user in and redirects to the return URL. Any
 * exception along that path is logged and becomes one fixed error alert.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Threading.Tasks;
using Volo.Abp.Account.Dtos;
using Volo.Abp.Identity;

namespace Volo.Abp.Account.Web.Pages.Account;

public class SmsLogin : AccountLoginPageModel
{
    private readonly ILogger<SmsLogin> _logger;
    private readonly IAccountAppService _accountAppService;
    [BindProperty]
    public string UserAccount { get; set; }

    [BindProperty]
    public string Code { get; set; }

    public SmsLogin(ILogger<SmsLogin> logger, IAccountAppService accountAppService, IOptions<AbpAccountOptions> accountOptions, IAuthenticationSchemeProvider schemeProvider) : base(accountOptions, schemeProvider)
    {
        _logger = logger;
        _accountAppService = accountAppService;
    }

    public async Task<IActionResult> OnGetAsync()
    {
        if (CurrentUser.IsAuthenticated)
        {
            return Redirect("~/Index");
        }
        ExternalProviders = await GetExternalProviders().ConfigureAwait(false);
        return Page();
    }

    public virtual async Task<IActionResult> OnPostAsync(string action)
    {

        // Every step from the token check to the redirect is inside the try. A failure in any
        // step, not only a wrong code, therefore ends in the same alert below.
        try
        {
            // Unlike Register, no Password is set in the DTO; only the account and the code are
            // sent.
            var user = await _accountAppService.SigninOrRegisterByTokenAsync(new SigninOrRegisterByEmailOrPhoneTokenDto
            {
                Account = UserAccount,
                Purpose = "SmsLogin",
                Token = Code,
            }).ConfigureAwait(false);
            var identityUser = await UserManager.GetByIdAsync(user.Id).ConfigureAwait(false);
            // A locked-out user returns here with a warning, which skips both the error alert and
            // the provider reload below.
            if (UserManager.SupportsUserLockout && await UserManager.IsLockedOutAsync(identityUser).ConfigureAwait(false))
            {
                Alerts.Warning(L["UserLockedOutMessage"]);
                return Page();
            }

            // This is a non-persistent sign-in, as in Register.
            await SignInManager.SignInAsync(identityUser, false);
            return await RedirectSafelyAsync(ReturnUrl, ReturnUrlHash).ConfigureAwait(false);

        }
        catch (Exception ex)
        {
            // The exception is only logged and not rethrown, so control falls through to the error
            // alert.
            _logger.LogException(ex);
        }

        // This is reached only after an exception. External providers are reloaded before
        // re-rendering, as GET does.
        Alerts.Danger("验证码错误");
        ExternalProviders = await GetExternalProviders().ConfigureAwait(false);
        return Page();
    }
}
