/*
 * Base page model for the login pages. It asks the authentication scheme provider for every
 * registered scheme and turns the ones worth offering into ExternalProviderModel entries, which
 * derived pages store in ExternalProviders. VisibleExternalProviders then gives the subset that
 * has a display name to show.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.AspNetCore.Mvc.UI.RazorPages;

namespace Volo.Abp.Account.Web.Pages.Account
{
    public class AccountLoginPageModel : AccountPageModel
    {
        [HiddenInput]
        [BindProperty(SupportsGet = true)]
        public string ReturnUrl { get; set; }

        [HiddenInput]
        [BindProperty(SupportsGet = true)]
        public string ReturnUrlHash { get; set; }

        public IEnumerable<ExternalProviderModel> ExternalProviders { get; set; }

        /// <summary>
        /// Drops entries whose display name is null, empty or whitespace. A scheme kept only
        /// because it matches the Windows scheme name therefore stays in ExternalProviders but is
        /// not listed. It reads whatever list the derived page's handler assigned.
        /// </summary>
        public IEnumerable<ExternalProviderModel> VisibleExternalProviders => ExternalProviders.Where(x => !string.IsNullOrWhiteSpace(x.DisplayName));

        private readonly AbpAccountOptions _accountOptions;
        private readonly IAuthenticationSchemeProvider _schemeProvider;

        public AccountLoginPageModel(
            IOptions<AbpAccountOptions> accountOptions,
            IAuthenticationSchemeProvider schemeProvider)
        {
            _accountOptions = accountOptions.Value;
            _schemeProvider = schemeProvider;
        }

        protected virtual async Task<List<ExternalProviderModel>> GetExternalProviders()
        {
            var schemes = await _schemeProvider.GetAllSchemesAsync()
                .ConfigureAwait(false);

            // A scheme is kept if it has any non-null display name, even an empty one, or if its
            // name equals the configured Windows scheme name ignoring case. For example, a scheme
            // named 'windows' with no display name is kept when the option is 'Windows'.
            return schemes
                .Where(x => x.DisplayName != null ||
                            (x.Name.Equals(
                                _accountOptions.WindowsAuthenticationSchemeName,
                                StringComparison.OrdinalIgnoreCase)
                            )
                )
                .Select(x => new ExternalProviderModel
                {
                    DisplayName = x.DisplayName,
                    AuthenticationScheme = x.Name
                }).ToList();
        }

        public class ExternalProviderModel
        {
            public string DisplayName { get; set; }

            public string AuthenticationScheme { get; set; }
        }
    }
}
