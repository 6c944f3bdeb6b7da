/*
 * Links an external login to a local account once the user proves ownership of that account with a
 * code. Both handlers read the pending external login from the sign-in manager and send the user
 * back to Login when it is missing. The post handler then verifies the account and code through
 * the account app service and attaches the external login to that user if needed. It finally signs
 * the user in and redirects to the return URL.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Account.Dtos;
using Volo.Abp.Identity;

namespace Volo.Abp.Account.Web.Pages.Account
{
    public class BindUser : AccountPageModel
    {
        private readonly IAccountAppService _accountAppService;

        [HiddenInput]
        [BindProperty(SupportsGet = true)]
        public string ReturnUrl { get; set; }

        [HiddenInput]
        [BindProperty(SupportsGet = true)]
        public string ReturnUrlHash { get; set; }

        [BindProperty]
        public string UserAccount { get; set; }

        [BindProperty]
        public string Code { get; set; }

        public BindUser(IAccountAppService accountAppService)
        {
            _accountAppService = accountAppService;
        }

        public virtual async Task<IActionResult> OnGetAsync()
        {
            if (CurrentUser.IsAuthenticated)
            {
                return Redirect("~/Index");
            }

            var loginInfo = await SignInManager.GetExternalLoginInfoAsync().ConfigureAwait(false);
            if (loginInfo == null)
            {
                Logger.LogWarning("External login info is not available");
                return RedirectToPage("./Login");
            }

            return Page();
        }

        public virtual async Task<IActionResult> OnPostAsync(string action)
        {
            var loginInfo = await SignInManager.GetExternalLoginInfoAsync().ConfigureAwait(false);
            if (loginInfo == null)
            {
                Logger.LogWarning("External login info is not available");
                return RedirectToPage("./Login");
            }

            // Sends UserAccount and Code with the BindExternalLoginUser purpose. Only the returned
            // Id is used, to reload the full identity user below.
            var user = await _accountAppService.SigninOrRegisterByTokenAsync(new SigninOrRegisterByEmailOrPhoneTokenDto
            {
                Account = UserAccount,
                Purpose = "BindExternalLoginUser",
                Token = Code,
            }).ConfigureAwait(false);

            var identityUser = await UserManager.GetByIdAsync(user.Id).ConfigureAwait(false);
            // A locked-out user gets a warning and sees the form again, with no login linked and
            // no sign-in.
            if (UserManager.SupportsUserLockout && await UserManager.IsLockedOutAsync(identityUser).ConfigureAwait(false))
            {
                Alerts.Warning(L["UserLockedOutMessage"]);
                return Page();
            }

            // Adds the external login only when the user has no login with the same tenant,
            // provider and provider key, so binding twice does not store a duplicate. The add
            // result is passed to CheckErrors.
            if (!identityUser.Logins.Any(x => x.TenantId == identityUser.TenantId && x.LoginProvider == loginInfo.LoginProvider && x.ProviderKey == loginInfo.ProviderKey))
            {
                (await UserManager.AddLoginAsync(identityUser, new UserLoginInfo(loginInfo.LoginProvider, loginInfo.ProviderKey, loginInfo.ProviderDisplayName)).ConfigureAwait(false)).CheckErrors();
            }

            await SignInManager.SignInAsync(identityUser, isPersistent: false).ConfigureAwait(false);
            return await RedirectSafelyAsync(ReturnUrl, ReturnUrlHash).ConfigureAwait(false);
        }
    }
}
