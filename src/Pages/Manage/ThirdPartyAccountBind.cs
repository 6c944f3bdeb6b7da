/*
 * Lists each external authentication scheme that has a display name, marks which ones the
 * signed-in user has linked, and links new ones. Linking starts with OnGetExternalLoginAsync,
 * which challenges the chosen provider and names the ExternalLoginCallback handler as the return
 * target. The callback reads the external login, adds it to the user, and copies selected claims
 * into provider-prefixed user claims. LoadUserStateAsync then rebuilds AllLogins, reading the
 * ':name' claims written by the callback to show each linked account's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Volo.Abp.Account.Web.Pages.Account;
using Volo.Abp.Users;

namespace Volo.Abp.Account.Web.Pages.Manage
{
    public class ThirdPartyAccountBind : AccountManagePageModel
    {
        /// <summary>
        /// Rebuilt by LoadUserStateAsync on every render, with one entry per displayed scheme
        /// whether linked or not.
        /// </summary>
        public List<ExternalProviderModel> AllLogins { get; set; } = new List<ExternalProviderModel>();

        private readonly IAuthenticationSchemeProvider _schemeProvider;

        public ThirdPartyAccountBind(IAuthenticationSchemeProvider schemeProvider)
        {
            _schemeProvider = schemeProvider;
        }

        public async Task<IActionResult> OnGetAsync()
        {
            await LoadUserStateAsync().ConfigureAwait(false);
            return Page();
        }

        public virtual async Task<IActionResult> OnGetExternalLoginAsync(string provider)
        {
            var callbackUrl = Url.Page("./ThirdPartyAccountBind", pageHandler: "ExternalLoginCallback");
            // The third argument stores the user id in the properties as the expected xsrf value;
            // the callback passes the same id to GetExternalLoginInfoAsync, which returns null
            // when they differ.
            var properties = SignInManager.ConfigureExternalAuthenticationProperties(provider, callbackUrl, CurrentUser.GetId().ToString());
            properties.Items["scheme"] = provider;
            // Challenge sends the browser to the provider; Task.FromResult only wraps this
            // synchronous result for the async signature.
            return await Task.FromResult(Challenge(properties, provider)).ConfigureAwait(false);
        }

        public virtual async Task<IActionResult> OnGetExternalLoginCallbackAsync(string remoteError = null)
        {
            // The user is loaded before the external info is read; the link goes to the signed-in
            // account, not to one found by the login, and only from a challenge this user started.
            var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);
            var loginInfo = await SignInManager.GetExternalLoginInfoAsync(user.Id.ToString()).ConfigureAwait(false);
            // Null when there is no external login cookie or its stored id does not match, for
            // example when the callback is opened directly; the page then shows a warning and
            // still renders the list.
            if (loginInfo == null)
            {
                Logger.LogWarning("External login info is not available");

                Alerts.Warning("未知的第三方绑定");
            }
            else
            {
                // When AddLoginAsync fails, for instance because that provider login is already
                // attached to an account, each error becomes an alert and no claims are copied.
                var result = await UserManager.AddLoginAsync(user, loginInfo).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    if (loginInfo.Principal.Identity is ClaimsIdentity current && current.Claims.Any())
                    {
                        var claims = new List<Claim>();
                        // Maps the name identifier to '<provider>:id' and the name to
                        // '<provider>:name', keeps claims whose type starts with 'urn' under their
                        // own type, and drops the rest; with provider 'Demo', a Name claim 'ann'
                        // becomes 'Demo:name' = 'ann'.
                        foreach (var claim in current.Claims)
                        {
                            if (claim.Type.Equals(ClaimTypes.NameIdentifier))
                            {
                                claims.Add(new Claim(loginInfo.LoginProvider + ":id", claim.Value));
                            }
                            else if (claim.Type.Equals(ClaimTypes.Name))
                            {
                                claims.Add(new Claim(loginInfo.LoginProvider + ":name", claim.Value));
                            }
                            else if (claim.Type.StartsWith("urn"))
                            {
                                claims.Add(new Claim(claim.Type, claim.Value));
                            }
                        }
                        // Removing the user's claims of the same types before adding replaces earlier
                        // values instead of stacking duplicates on relinking.
                        await UserManager.RemoveClaimsAsync(user, (await UserManager.GetClaimsAsync(user).ConfigureAwait(false)).Where(x => claims.Any(c => c.Type == x.Type))).ConfigureAwait(false);
                        await UserManager.AddClaimsAsync(user, claims).ConfigureAwait(false);
                    }
                }
                else
                {
                    foreach (var error in result.Errors)
                    {
                        Alerts.Danger(error.Description);
                    }
                }
            }

            // Reloads after the link attempt so the list shows any new login and its name claim.
            await LoadUserStateAsync().ConfigureAwait(false);

            return Page();
        }

        protected virtual async Task LoadUserStateAsync()
        {
            var user = await UserManager.GetByIdAsync(CurrentUser.GetId()).ConfigureAwait(false);

            // Only schemes with a non-blank display name are offered.
            var schemes = (await _schemeProvider.GetAllSchemesAsync().ConfigureAwait(false))
                .Where(x => !string.IsNullOrWhiteSpace(x.DisplayName))
                .ToList();

            // Clearing keeps the list at one entry per scheme even if this runs more than once in
            // a request.
            AllLogins.Clear();

            foreach (var scheme in schemes)
            {
                var model = new ExternalProviderModel()
                {
                    AuthenticationScheme = scheme.Name,
                    DisplayName = scheme.DisplayName,
                };

                // Matching uses the exact, case-sensitive scheme name, and only the first login
                // for a scheme is used; a null ProviderKey leaves the scheme shown as unlinked.
                var login = user.Logins.FirstOrDefault(x => x.LoginProvider.Equals(scheme.Name));
                if (login != null)
                {
                    model.ProviderKey = login.ProviderKey;
                }

                // Reads the '<scheme>:name' claim written by the callback, so a login linked
                // without a Name claim shows no user name.
                var claim = user.Claims.FirstOrDefault(x => x.ClaimType.Equals(scheme.Name + ":name"));
                if (claim != null)
                {
                    model.UserName = claim.ClaimValue;
                }

                AllLogins.Add(model);
            }
        }
    }

    /// <summary>
    /// View data for one scheme row; ProviderKey and UserName stay null when the user has no
    /// matching login or name claim.
    /// </summary>
    public class ExternalProviderModel
    {
        public string UserName { get; set; }
        public string ProviderKey { get; set; }
        public string DisplayName { get; set; }
        public string AuthenticationScheme { get; set; }
    }
}
