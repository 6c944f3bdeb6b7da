/*
 * Lets the signed-in user set a new email only after a recent identity check. Both handlers first
 * look for a cache entry keyed by the user id and redirect to the credential page with type 2 when
 * it is missing. A POST passes the bound email and code to the account service with the SetEmail
 * purpose. On success it redirects to the Email page; on failure it shows the exception message
 * and re-renders.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Volo.Abp.Account.Dtos;
using Volo.Abp.Account.Web.Pages.Account;
using Volo.Abp.Caching;
using Volo.Abp.Users;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public class SetEmail : AccountManagePageModel
    {
        private readonly IAccountAppService _accountAppService;
        private readonly IDistributedCache<string> _cache;

        public bool Verified { get; set; }
        [BindProperty]
        public string Email { get; set; }

        [BindProperty]
        public string OldEmail { get; set; }
        [BindProperty]
        public string Code { get; set; }

        public SetEmail(IAccountAppService accountAppService, IDistributedCache<string> cache)
        {
            _accountAppService = accountAppService;
            _cache = cache;
        }
        public async Task<IActionResult> OnGetAsync()
        {
            await LoadUserStateAsync().ConfigureAwait(false);
            if (!Verified) return Redirect("Credential?type=2");
            return Page();
        }

        public virtual async Task<IActionResult> OnPostAsync()
        {
            await LoadUserStateAsync().ConfigureAwait(false);

            if (!Verified) return Redirect("Credential?type=2");

            try
            {
                // Any exception from the service is caught below, its message is shown as an
                // alert, and the page re-renders with the posted values.
                await _accountAppService.ResetEmailAsync(new ResetEmailDto { Email = Email, Token = Code, Purpose = "SetEmail" }).ConfigureAwait(false);
                return Redirect("Email");
            }
            catch (Exception ex)
            {
                Alerts.Danger(ex.Message);
                return Page();
            }

        }

        protected virtual async Task LoadUserStateAsync()
        {
            var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);

            // Because LoadUserStateAsync also runs at the start of POST, this overwrites any
            // OldEmail value the form posted.
            OldEmail = !string.IsNullOrWhiteSpace(user.Email) && user.EmailConfirmed
                ? user.Email
                : "";

            // Must match the key VerifyCredential writes after a successful check with Type 2,
            // which maps to the SetEmail segment; changing either format breaks the handoff.
            var cacheKey = $"IxvoLio.Id4:Verify:Credential:SetEmail:{CurrentUser.GetId()}";

            var value = await _cache.GetAsync(
                cacheKey
            ).ConfigureAwait(false);

            // Only presence matters: any non-blank cached value counts as verified, and a missing
            // or expired entry gives no value and so false.
            Verified = !string.IsNullOrWhiteSpace(value);
        }
    }
}
