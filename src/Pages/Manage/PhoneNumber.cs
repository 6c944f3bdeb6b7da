/*
 * On GET, copies the signed-in user's stored phone number and confirmed flag to the page as they
 * are, without the blank-or-unconfirmed filtering that Index and SetPhoneNumber apply.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Account.Web.Pages.Account;
using Volo.Abp.Users;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public class PhoneNumber : AccountManagePageModel
    {
        public string UserPhoneNumber { get; set; }
        public bool PhoneNumberConfirmed { get; set; }

        public async Task OnGetAsync()
        {
            var user =  await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);

            UserPhoneNumber = user.PhoneNumber;
            PhoneNumberConfirmed = user.PhoneNumberConfirmed;
        }
    }
}
