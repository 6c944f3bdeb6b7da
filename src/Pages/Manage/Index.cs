/*
 * Loads the signed-in user on GET and derives three flags from the stored account: whether a
 * password is set, and whether an email and a phone number are each present and confirmed. Each
 * true flag adds one to Level.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Account.Web.Pages.Account;
using Volo.Abp.Users;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public class Index : AccountManagePageModel
    {
        public bool HasPassword { get; set; }
        public bool HasEmail { get; set; }
        public bool HasPhoneNumber { get; set; }
        /// <summary>
        /// Starts at 2 and ends between 2 and 5; for example, a password and a confirmed email with
        /// no phone number give 2 + 1 + 1 = 4.
        /// </summary>
        public int Level { get; set; } = 2;

        public async Task OnGetAsync()
        {
            var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);
            
            HasPassword = await UserManager.HasPasswordAsync(user).ConfigureAwait(false);
            // A blank email counts as absent even when marked confirmed, and a non-blank but
            // unconfirmed one also counts as absent.
            HasEmail = !string.IsNullOrWhiteSpace(user.Email) && user.EmailConfirmed;
            HasPhoneNumber = !string.IsNullOrWhiteSpace(user.PhoneNumber) && user.PhoneNumberConfirmed;

            if (HasPassword) Level++;
            if (HasEmail) Level++;
            if (HasPhoneNumber) Level++;
        }
    }
}
