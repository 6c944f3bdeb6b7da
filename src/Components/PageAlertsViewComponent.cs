/*
 * Takes the alert list held by the injected IAlertManager and passes it to the PageAlerts view as
 * its model.
 */
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc.UI.Alerts;

namespace Volo.Abp.Account.Web.Components;

public class PageAlertsViewComponent : AbpViewComponent
{
    private readonly IAlertManager _alertManager;

    public PageAlertsViewComponent(IAlertManager alertManager)
    {
        _alertManager = alertManager;
    }

    public IViewComponentResult Invoke()
    {
        // This list holds the messages added through Alerts.Warning and Alerts.Danger in the
        // account pages below.
        return View("~/Components/PageAlerts/Default.cshtml", _alertManager.Alerts);
    }
}
