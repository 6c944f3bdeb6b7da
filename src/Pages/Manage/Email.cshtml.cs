/*
 * Razor page model for the signed-in user's email page: on GET it loads the current user by id and
 * copies the email address and its confirmed flag into properties that the view reads to render
 * the page.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using Volo.Abp;
using Volo.Abp.Identity;
using Volo.Abp.Settings;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    /// <summary>
    /// Only authenticated requests reach the handler, so CurrentUser has an id for GetId to return.
    /// </summary>
    [Authorize]
    public class Email : AccountPageModel
    {
        /// <summary>
        /// 邮箱
        /// </summary>
        public string UserEmail { set; get; }
        /// <summary>
        /// 邮箱是否确认
        /// </summary>
        public bool EmailConfirmed { set; get; } = false;
        public async Task<ActionResult> OnGetAsync()
        {
            var user = await UserManager.GetByIdAsync(CurrentUser.GetId());
            // If the lookup yields null, UserEmail stays null and EmailConfirmed falls back to
            // false, which the view renders as an unset email.
            UserEmail = user?.Email;
            EmailConfirmed = user?.EmailConfirmed ?? false;
            return Page();
        }
    }
}
