/*
 * Renders the PageSidebar view and wraps the caller's current argument in a PageSidebarModel. A
 * null argument is passed through unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc;

namespace Volo.Abp.Account.Web.Components;

public class PageSidebarViewComponent : AbpViewComponent
{
    public IViewComponentResult Invoke(string current)
    {
        return View("~/Components/PageSidebar/Default.cshtml", new PageSidebarModel{
            Current= current,
        });
    }
}
