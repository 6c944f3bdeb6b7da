/*
 * Renders the fixed PageHeader view by its full path, with no model and no input.
 */
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc;

namespace Volo.Abp.Account.Web.Components;

public class PageHeaderViewComponent : AbpViewComponent
{
    public IViewComponentResult Invoke()
    {
        return View("~/Components/PageHeader/Default.cshtml");
    }
}
