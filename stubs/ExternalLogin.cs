// Stand-in for an external sign-in provider (a remote OAuth service, not rebuilt): its challenge shows a small
// form (id, name, email) and its callback signs that identity into Identity's external cookie with the
// challenge's properties, as a real provider's round trip ends.
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Volo.Abp.Account.Web.ExternalLogin
{
    public class ExternalLoginStandInOptions : RemoteAuthenticationOptions
    {
    }

    public class ExternalLoginStandInHandler : RemoteAuthenticationHandler<ExternalLoginStandInOptions>
    {
        private readonly PropertiesDataFormat _stateFormat;

        public ExternalLoginStandInHandler(
            IOptionsMonitor<ExternalLoginStandInOptions> options,
            ILoggerFactory logger,
            UrlEncoder encoder,
            IDataProtectionProvider dataProtectionProvider)
            : base(options, logger, encoder)
        {
            _stateFormat = new PropertiesDataFormat(dataProtectionProvider.CreateProtector(nameof(ExternalLoginStandInHandler)));
        }

        /// <summary>
        /// An OAuth handler redirects to the provider and sets a correlation cookie, whereas this
        /// stub writes a form into the response and sets no cookie.
        /// </summary>
        protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.ContentType = "text/html; charset=utf-8";
            await Response.WriteAsync(
                $"<form method=\"post\" action=\"{OriginalPathBase + Options.CallbackPath}\"><h3>{HtmlEncoder.Default.Encode(Scheme.DisplayName)}</h3>" +
                $"<input type=\"hidden\" name=\"state\" value=\"{_stateFormat.Protect(properties)}\" />" +
                "<p>id <input name=\"id\" /></p><p>name <input name=\"name\" /></p><p>email <input name=\"email\" /></p>" +
                "<button type=\"submit\">授权登录</button></form>").ConfigureAwait(false);
        }

        /// <summary>
        /// The claims come straight from the posted fields, whereas an OAuth handler first checks
        /// the correlation cookie and exchanges a code at the provider.
        /// </summary>
        protected override async Task<HandleRequestResult> HandleRemoteAuthenticateAsync()
        {
            var form = await Request.ReadFormAsync().ConfigureAwait(false);
            var properties = _stateFormat.Unprotect(form["state"]);
            if (properties == null || string.IsNullOrWhiteSpace(form["id"]))
            {
                return HandleRequestResult.Fail("The external identity or its state is missing.");
            }

            var identity = new ClaimsIdentity(Scheme.Name);
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, form["id"]));
            if (!string.IsNullOrWhiteSpace(form["name"]))
            {
                identity.AddClaim(new Claim(ClaimTypes.Name, form["name"]));
            }
            if (!string.IsNullOrWhiteSpace(form["email"]))
            {
                identity.AddClaim(new Claim(ClaimTypes.Email, form["email"]));
            }

            return HandleRequestResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), properties, Scheme.Name));
        }
    }
}
