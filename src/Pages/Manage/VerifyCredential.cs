/*
 * Confirms the signed-in user's identity before a sensitive change and records the result in a
 * distributed cache. Type selects the target (1 SetPhoneNumber, 2 SetEmail, 3 SetPassword, 4
 * CancelAccount, otherwise Index), and Way selects the proof: 1 or 2 check a code through the
 * account service, and 3 checks the password. On success it writes a ten-minute cache entry keyed
 * by the target name and user id, which SetEmail and SetPhoneNumber read, and redirects there. On
 * failure it re-renders with an alert.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Volo.Abp.Account.Dtos;
using Volo.Abp.Account.Web.Pages.Account;
using Volo.Abp.Caching;
using Volo.Abp.Users;
using Microsoft.Extensions.Caching.Distributed;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public class VerifyCredential : AccountManagePageModel
    {
        private readonly IAccountAppService _accountAppService;
        private readonly IDistributedCache<string> _cache;
        /// <summary>
        /// Bound from the query on GET too, so a query value such as type=2 preselects the target;
        /// the form must post it back for POST to pick the right redirect.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int Type { get; set; }
        [BindProperty(SupportsGet = true)]
        public int Way { get; set; }
        [BindProperty]
        public string Password { get; set; }
        [BindProperty]
        public string Code { get; set; }
        public bool HasPassword { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        /// <summary>
        /// Navigation key derived from Type; any unlisted value falls back to Manage.Index.
        /// </summary>
        public string Nav
        {
            get
            {
                return Type switch
                {
                    1 => "Manage.PhoneNumber",
                    2 => "Manage.Email",
                    3 => "Manage.Password",
                    4 => "Manage.CancelAccount",
                    _ => "Manage.Index",
                };
            }
        }

        public VerifyCredential(IAccountAppService accountAppService, IDistributedCache<string> cache)
        {
            _accountAppService = accountAppService;
            _cache = cache;
        }
        public virtual async Task<IActionResult> OnGetAsync()
        {
            await LoadUserStateAsync().ConfigureAwait(false);
            return Page();
        }

        public virtual async Task<IActionResult> OnPostAsync()
        {
            // Stays false for any Way other than 1, 2 or 3, so such a post always fails
            // verification.
            var verified = false;

            if (Way == 1 || Way == 2)
            {
                // Ways 1 and 2 share one code check with the VerifyCredential purpose, so which
                // channel sent the code makes no difference here.
                verified = await _accountAppService.VerifyCurrentUserTokenAsync(new VerifyCurrentUserTokenDto { Purpose = "VerifyCredential", Token = Code }).ConfigureAwait(false);
            }
            else if (Way == 3)
            {
                var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);
                verified = await UserManager.CheckPasswordAsync(user, Password).ConfigureAwait(false);
            }
            
            if (verified)
            {
                var url = Type switch
                {
                    1 => "SetPhoneNumber",
                    2 => "SetEmail",
                    3 => "SetPassword",
                    4 => "CancelAccount",
                    _ => "Index",
                };
                // The segment is the redirect target, so Type 2 writes ':SetEmail:<id>', the key
                // SetEmail.LoadUserStateAsync looks for; the stored value only needs to be
                // non-blank.
                var cacheKey = $"IxvoLio.Id4:Verify:Credential:{url}:{CurrentUser.GetId()}";
                // Expiry is absolute: the entry lapses ten minutes after this write, after which
                // the Set pages redirect back to the credential check.
                await _cache.SetAsync(cacheKey,  CurrentUser.GetId().ToString(), new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10)
                }).ConfigureAwait(false);
                return Redirect(url);
            }

            // User state is loaded only on the failure path, because the success path redirects
            // without rendering.
            await LoadUserStateAsync().ConfigureAwait(false);

            Alerts.Danger("验证身份失败，请重试");
            return Page();
        }

        protected virtual async Task LoadUserStateAsync()
        {
            var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);


            HasPassword = await UserManager.HasPasswordAsync(user).ConfigureAwait(false);

            Email =  !string.IsNullOrWhiteSpace(user.Email) && user.EmailConfirmed
                ? user.Email
                : "";
            PhoneNumber =  !string.IsNullOrWhiteSpace(user.PhoneNumber) && user.PhoneNumberConfirmed
                ? user.PhoneNumber
                : "";
        }

        
    }
}
