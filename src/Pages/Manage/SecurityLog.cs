/*
 * Page model whose GET handler does nothing, so the page renders with only what the base page
 * model provides.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Account.Web.Pages.Account;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public class SecurityLog : AccountManagePageModel
    {
        public void OnGet()
        {
        }
    }
}
