// Stand-in for ABP's Volo.Abp.AspNetCore.Mvc and Volo.Abp.AspNetCore.Mvc.UI packages (not served here):
// the controller, view component and page model bases, the per-request alerts and the text lookup.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.AspNetCore.Mvc.UI.Alerts;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace Volo.Abp.AspNetCore.Mvc
{
    public abstract class AbpController : Controller
    {
    }

    public abstract class AbpViewComponent : ViewComponent
    {
    }
}

namespace Volo.Abp.AspNetCore.Mvc.UI.RazorPages
{
    /// <summary>
    /// Page models are built by constructor injection only, so the shared services resolve from the request.
    /// </summary>
    public abstract class AbpPageModel : PageModel
    {
        protected T Resolve<T>() => HttpContext.RequestServices.GetRequiredService<T>();

        public ICurrentUser CurrentUser => Resolve<ICurrentUser>();

        public ICurrentTenant CurrentTenant => Resolve<ICurrentTenant>();

        public IGuidGenerator GuidGenerator => Resolve<IGuidGenerator>();

        public AlertList Alerts => Resolve<IAlertManager>().Alerts;

        public ConfigurationLocalizer L => new ConfigurationLocalizer(Resolve<IConfiguration>());

        public ILogger Logger => Resolve<ILoggerFactory>().CreateLogger(GetType());

        /// <summary>
        /// A local URL is kept with its hash; anything else becomes the app root.
        /// </summary>
        protected virtual Task<string> GetRedirectUrlAsync(string returnUrl, string returnUrlHash = null)
        {
            return Task.FromResult(Url.IsLocalUrl(returnUrl) ? returnUrl + returnUrlHash : "~/");
        }

        protected virtual async Task<RedirectResult> RedirectSafelyAsync(string returnUrl, string returnUrlHash = null)
        {
            return Redirect(await GetRedirectUrlAsync(returnUrl, returnUrlHash));
        }
    }

    /// <summary>
    /// Looks texts up in the configuration section "Localization" and falls back to the key.
    /// </summary>
    public class ConfigurationLocalizer
    {
        private readonly IConfiguration _configuration;

        public ConfigurationLocalizer(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string this[string name] => _configuration["Localization:" + name] ?? name;
    }
}

namespace Volo.Abp.AspNetCore.Mvc.UI.Alerts
{
    public interface IAlertManager
    {
        AlertList Alerts { get; }
    }

    /// <summary>
    /// Registered per request: the alerts a page queues are shown when it renders.
    /// </summary>
    public class AlertManager : IAlertManager
    {
        public AlertList Alerts { get; } = new AlertList();
    }

    public class AlertList : List<AlertMessage>
    {
        public void Warning(string text) => Add(new AlertMessage { Type = "warning", Text = text });

        public void Danger(string text) => Add(new AlertMessage { Type = "danger", Text = text });
    }

    public class AlertMessage
    {
        public string Type { get; set; }

        public string Text { get; set; }
    }
}
