/*
 * Base for account pages that need an authenticated user, through the Authorize attribute.
 */
using Microsoft.AspNetCore.Authorization;

namespace Volo.Abp.Account.Web.Pages.Account
{
    [Authorize]
    public class AccountManagePageModel : AccountPageModel
    {

    }
}
