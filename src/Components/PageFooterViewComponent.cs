/*
 * Renders the fixed PageFooter view by its full path, with no model and no input.
 */
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc;

namespace Volo.Abp.Account.Web.Components;

public class PageFooterViewComponent : AbpViewComponent
{
    public IViewComponentResult Invoke()
    {
        return View("~/Components/PageFooter/Default.cshtml");
    }
}
