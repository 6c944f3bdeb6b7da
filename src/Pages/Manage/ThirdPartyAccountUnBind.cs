/*
 * Confirms and removes one external login of the signed-in user. GET shows the page only when the
 * user has a login matching both the provider and the key, and otherwise redirects to the bind
 * list. POST removes the login by those values and returns to the list.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Account.Dtos;
using Volo.Abp.Account.Web.Pages.Account;
using Volo.Abp.Identity;
using Volo.Abp.Users;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public class ThirdPartyAccountUnBind : AccountManagePageModel
    {
        public IdentityUserLogin Login { get; set; }

        public async Task<IActionResult> OnGetAsync(string provider, string providerKey)
        {
            var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);
            Login = user.Logins.FirstOrDefault(x => x.ProviderKey.Equals(providerKey) && x.LoginProvider.Equals(provider));
            if (Login == null) return Redirect("ThirdPartyAccountBind");
            return Page();
        }

        /// <summary>
        /// Provider and key are read again from the request rather than taken from the GET lookup;
        /// the redirect happens whatever RemoveLoginAsync returns.
        /// </summary>
        public async Task<IActionResult> OnPostAsync(string provider, string providerKey)
        {
            var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);
            await UserManager.RemoveLoginAsync(user, provider, providerKey).ConfigureAwait(false);

            return Redirect("ThirdPartyAccountBind");
        }
    }
}
