/*
 * Takes the request's path base, makes sure it ends in '/', and passes it to the
 * AbpApplicationPath view as its model.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.AspNetCore.Mvc;

namespace Volo.Abp.Account.Web.Components;

public class AbpApplicationPathViewComponent : AbpViewComponent
{
    public IViewComponentResult Invoke()
    {
        // A missing path base falls back to "/". For example, a base of "/app" becomes "/app/"
        // after EnsureEndsWith, and "/" stays "/".
        var applicationPath = ViewContext.HttpContext.Request.PathBase.Value ?? "/";

        var model = new AbpApplicationPathViewComponentModel
        {
            ApplicationPath = applicationPath.EnsureEndsWith('/')
        };

        return View("~/Components/AbpApplicationPath/Default.cshtml", model);
    }
}

public class AbpApplicationPathViewComponentModel
{
    public string ApplicationPath { get; set; }
}
