/*
 * Guards account deletion with a per-user cache entry that is checked on both GET and POST,
 * redirecting to the credential page for type 4 when the entry is absent. The POST loads the user,
 * deletes it, signs out and sends the browser to the logged-out page.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Account.Web.Pages.Account;
using Volo.Abp.Caching;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    /// <summary>
    /// Deletes the signed-in account, only within the window opened by VerifyCredential for type 4.
    /// </summary>
    public class CancelAccount : AccountManagePageModel
    {
        private readonly IDistributedCache<string> _cache;

        public CancelAccount(IDistributedCache<string> cache)
        {
            _cache = cache;
        }

        public async Task<IActionResult> OnGetAsync()
        {
            if (!await IsVerifiedAsync().ConfigureAwait(false)) return Redirect("Credential?type=4");
            return Page();
        }

        public virtual async Task<IActionResult> OnPostAsync()
        {
            if (!await IsVerifiedAsync().ConfigureAwait(false)) return Redirect("Credential?type=4");

            var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);
            // CheckIdentityErrors throws on a failed delete, so sign-out only happens after a
            // successful one and a failure leaves the session in place.
            CheckIdentityErrors(await UserManager.DeleteAsync(user).ConfigureAwait(false));
            await SignInManager.SignOutAsync().ConfigureAwait(false);
            return RedirectToPage("/Account/LoggedOut");
        }

        protected virtual async Task<bool> IsVerifiedAsync()
        {
            // The key follows the pattern in AccountController, with CancelAccount in place of
            // SetPassword.
            var cacheKey = $"IxvoLio.Id4:Verify:Credential:CancelAccount:{CurrentUser.GetId()}";
            return !string.IsNullOrWhiteSpace(await _cache.GetAsync(cacheKey).ConfigureAwait(false));
        }
    }
}
