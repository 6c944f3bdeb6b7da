/*
 * Lets the signed-in user set a new phone number only after a recent identity check. Both handlers
 * first look for a cache entry keyed by the user id and redirect to the credential page with type
 * 1 when it is missing. A POST passes the bound number and code to the account service with the
 * SetPhoneNumber purpose. On success it redirects to the PhoneNumber page; on any exception it
 * shows the message and re-renders.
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
    public class SetPhoneNumber : AccountManagePageModel
    {
        private readonly IAccountAppService _accountAppService;
        private readonly IDistributedCache<string> _cache;

        public bool Verified { get; set; }
        [BindProperty]
        public string PhoneNumber { get; set; }
        [BindProperty]
        public string OldPhoneNumber { get; set; }
        [BindProperty]
        public string Code { get; set; }

        public SetPhoneNumber(IAccountAppService accountAppService, IDistributedCache<string> cache)
        {
            _accountAppService = accountAppService;
            _cache = cache;
        }
        public async Task<IActionResult> OnGetAsync()
        {
            await LoadUserStateAsync().ConfigureAwait(false);
            if (!Verified) return Redirect("Credential?type=1");          
            return Page();
        }

        public virtual async Task<IActionResult> OnPostAsync()
        {
            await LoadUserStateAsync().ConfigureAwait(false);
            
            if (!Verified) return Redirect("Credential?type=1");

            try
            {
                // Any exception from the service is caught below, its message is shown as an
                // alert, and the page re-renders with the posted values.
                await _accountAppService.ResetPhoneNumberAsync(new ResetPhoneNumberDto { PhoneNumber = PhoneNumber, Token = Code, Purpose = "SetPhoneNumber" }).ConfigureAwait(false);
                return Redirect("PhoneNumber");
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

            // Because LoadUserStateAsync also runs at the start of POST, this replaces any
            // OldPhoneNumber the form posted with the stored value, or with an empty string when
            // that is blank or unconfirmed.
            OldPhoneNumber =  !string.IsNullOrWhiteSpace(user.PhoneNumber) && user.PhoneNumberConfirmed
                ? user.PhoneNumber
                : "";

            // Must match the key VerifyCredential writes after a successful check with Type 1,
            // which maps to the SetPhoneNumber segment; changing either format breaks the handoff.
            var cacheKey = $"IxvoLio.Id4:Verify:Credential:SetPhoneNumber:{CurrentUser.GetId()}";

            var value = await _cache.GetAsync(
                cacheKey
                ).ConfigureAwait(false);

            // Any non-blank cached value counts as verified; a missing or expired entry gives no
            // value and so false.
            Verified = !string.IsNullOrWhiteSpace(value);
        }
    }
}
