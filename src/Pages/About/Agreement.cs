/*
 * Page model for the agreement page. GET only renders the page and loads no data.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Dynamic;
using Volo.Abp.AspNetCore.Mvc.UI.RazorPages;

namespace Volo.Abp.Account.Web.Pages.About;

public class Agreement : AbpPageModel
{
    public void OnGet()
    {
    }
}
