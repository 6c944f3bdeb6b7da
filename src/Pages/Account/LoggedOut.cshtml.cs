/*
 * Page shown after sign-out. It carries the client name, the sign-out iframe URL and the
 * post-logout redirect URI, bound from the request. For both GET and POST it rewrites the two URLs
 * before rendering.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Volo.Abp.AspNetCore.Mvc.UI.RazorPages;
using Volo.Abp.Settings;

namespace Volo.Abp.Account.Web.Pages.Account
{
    public class LoggedOut : AccountPageModel
    {
        [HiddenInput]
        [BindProperty(SupportsGet = true)]
        public string ClientName { get; set; }

        [HiddenInput]
        [BindProperty(SupportsGet = true)]
        public string SignOutIframeUrl { get; set; }

        [HiddenInput]
        [BindProperty(SupportsGet = true)]
        public string PostLogoutRedirectUri { get; set; }

        public virtual async Task<IActionResult> OnGetAsync()
        {
            await NormalizeUrl().ConfigureAwait(false);

            return Page();
        }
        public virtual async Task<IActionResult> OnPostAsync()
        {
            await NormalizeUrl().ConfigureAwait(false);

            return Page();
        }

        /// <summary>
        /// Each non-blank URL goes through GetRedirectUrlAsync and then Url.Content, which resolves
        /// a leading '~' against the app base path. Blank values are left unchanged.
        /// </summary>
        protected virtual async Task NormalizeUrl()
        {
            if (!PostLogoutRedirectUri.IsNullOrWhiteSpace())
            {
                PostLogoutRedirectUri = Url.Content(await GetRedirectUrlAsync(PostLogoutRedirectUri).ConfigureAwait(false));
            }

            if (!SignOutIframeUrl.IsNullOrWhiteSpace())
            {
                SignOutIframeUrl = Url.Content(await GetRedirectUrlAsync(SignOutIframeUrl).ConfigureAwait(false));
            }
        }
    }
}
