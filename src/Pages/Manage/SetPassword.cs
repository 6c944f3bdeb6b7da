/*
 * Page model with an empty GET handler and two password string properties; no handler here reads
 * or writes them.
 */
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Account.Dtos;
using Volo.Abp.Account.Web.Pages.Account;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public class SetPassword : AccountManagePageModel
    {
        public void OnGet()
        {
        }

        public string NewPassword { get; set; }

        public string ConfirmPassword { get; set; }
    }
}
