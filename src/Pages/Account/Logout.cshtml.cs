/*
 * Sign-out page for authenticated users. The POST writes a logout entry to the security log and
 * signs out. It then redirects to the return URL when one was given, or to the LoggedOut page
 * otherwise.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Volo.Abp.Identity;

namespace Volo.Abp.Account.Web.Pages.Account
{
    public class Logout : AccountManagePageModel
    {
        [HiddenInput]
        [BindProperty(SupportsGet = true)]
        public string ReturnUrl { get; set; }

        [HiddenInput]
        [BindProperty(SupportsGet = true)]
        public string ReturnUrlHash { get; set; }

        public virtual async Task<IActionResult> OnPostAsync()
        {
            await IdentitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext {
                Identity = IdentitySecurityLogIdentityConsts.Identity,
                Action = IdentitySecurityLogActionConsts.Logout
            }).ConfigureAwait(false);


            await SignInManager.SignOutAsync().ConfigureAwait(false);

            // Only null counts as no return URL, so an empty string still goes through
            // RedirectSafelyAsync.
            if (ReturnUrl != null)
            {
                return await RedirectSafelyAsync(ReturnUrl, ReturnUrlHash).ConfigureAwait(false);
            }

            return RedirectToPage("LoggedOut");
        }
    }
}
