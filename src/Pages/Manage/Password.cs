/*
 * Handles GET for the password page by loading the signed-in user, recording only whether that
 * account has a password set, and rendering the page.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Account.Web.Pages.Account;
using Volo.Abp.Users;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public class Password : AccountManagePageModel
    {
        public bool HasPassword { get; set; }

        public async Task<IActionResult> OnGetAsync()
        {
            var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);

            HasPassword = await UserManager.HasPasswordAsync(user).ConfigureAwait(false);

            return Page();
        }
    }
}
