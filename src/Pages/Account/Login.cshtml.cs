/*
 * Login page for local and external sign-in. GET can skip the form and challenge an auto-login
 * provider named in settings. POST signs in with account and password through the account app
 * service. External sign-in leaves through OnGetExternalLoginAsync and returns to
 * OnGetExternalLoginCallbackAsync. That handler signs in an already linked user and sends users
 * who match an existing account, or who cannot be auto-created, to BindUser. Otherwise it creates
 * a local user for the external identity. Each successful path ends in RedirectSafelyAsync with
 * ReturnUrl and ReturnUrlHash.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Identity;
using Volo.Abp.Identity.AspNetCore;
using Volo.Abp.Security.Claims;
using Volo.Abp.Validation;
using Volo.Abp.Settings;
using Volo.Abp.Http;
using Exception = System.Exception;
using IdentityUser = Volo.Abp.Identity.IdentityUser;
using Volo.Abp.Account.Dtos;

namespace Volo.Abp.Account.Web.Pages.Account
{
    public class Login : AccountLoginPageModel
    {
        private readonly ISettingProvider _settingProvider;
        private readonly ILogger<Login> _logger;
        private readonly IAccountAppService _accountAppService;

        [BindProperty]
        public string UserAccount { get; set; }

        [BindProperty]
        public string Password { get; set; }


        public Login(ISettingProvider settingProvider,
            ILogger<Login> logger,
            IAccountAppService accountAppService,
            IOptions<AbpAccountOptions> accountOptions, IAuthenticationSchemeProvider schemeProvider) : base(accountOptions, schemeProvider)
        {
            _settingProvider = settingProvider;
            _logger = logger;
            _accountAppService = accountAppService;
        }

        public async Task<IActionResult> OnGetAsync()
        {
            if (CurrentUser.IsAuthenticated)
            {
                return Redirect("~/Index");
            }

            // Loaded first because the auto-provider check below matches against this list.
            ExternalProviders = await GetExternalProviders().ConfigureAwait(false);

            var autoProvider = await _settingProvider.GetOrNullAsync("Abp.Identity.Account.AutoExternalLoginProvider").ConfigureAwait(false);
            // The setting is compared with scheme names ignoring case, through ToUpper. For
            // example, a setting of 'oidc' matches a scheme named 'Oidc', and the scheme's own
            // spelling 'Oidc' is what gets challenged.
            if (!string.IsNullOrWhiteSpace(autoProvider) && ExternalProviders.Any(x => x.AuthenticationScheme.ToUpper() == autoProvider.ToUpper()))
            {
                autoProvider = ExternalProviders.First(x => x.AuthenticationScheme.ToUpper() == autoProvider.ToUpper()).AuthenticationScheme;
                // Builds the same callback URL as OnGetExternalLoginAsync, so an automatic
                // challenge comes back to the same handler with the return URL and hash kept.
                var returnUrl = Url.Page("./Login", "ExternalLoginCallback", new { returnUrl = ReturnUrl, ReturnUrlHash = ReturnUrlHash });
                var properties = SignInManager.ConfigureExternalAuthenticationProperties(autoProvider, returnUrl);
                properties.Items["scheme"] = autoProvider;
                return await Task.FromResult(Challenge(properties, autoProvider)).ConfigureAwait(false);
            }

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            try
            {
                // Any exception from the app service, the user lookup or the sign-in lands in the
                // catch below. The returned Id loads the identity user that receives the cookie
                // sign-in.
                var sign = await _accountAppService.SmartSigninAsync(new SmartSigninDto {
                    Account = UserAccount,
                    Password = Password
                }).ConfigureAwait(false);

                var user = await UserManager.FindByIdAsync(sign.Id.ToString()).ConfigureAwait(false);

                await SignInManager.SignInAsync(user, false).ConfigureAwait(false);
                return await RedirectSafelyAsync(ReturnUrl, ReturnUrlHash).ConfigureAwait(false);

            }
            catch (Exception e)
            {
                // Each failure is logged and then falls through to the same alert, whichever step
                // failed.
                _logger.LogException(e);
            }
            Alerts.Danger("账号或密码错误");
            // Reloaded because this POST starts with ExternalProviders unset, and the page shown
            // again lists the providers.
            ExternalProviders = await GetExternalProviders().ConfigureAwait(false);
            return Page();
        }

        /// <summary>
        /// Starts the external sign-in. The provider returns to OnGetExternalLoginCallbackAsync,
        /// with ReturnUrl and ReturnUrlHash carried in the callback URL.
        /// </summary>
        public virtual async Task<IActionResult> OnGetExternalLoginAsync(string provider)
        {
            var returnUrl = Url.Page("./Login", pageHandler: "ExternalLoginCallback", values: new { returnUrl = ReturnUrl, ReturnUrlHash = ReturnUrlHash });
            var properties = SignInManager.ConfigureExternalAuthenticationProperties(provider, returnUrl);
            properties.Items["scheme"] = provider;
            return await Task.FromResult(Challenge(properties, provider)).ConfigureAwait(false);
        }

        public virtual async Task<IActionResult> OnGetExternalLoginCallbackAsync(string returnUrl = "", string returnUrlHash = "", string remoteError = null)
        {
            if (remoteError != null)
            {
                Logger.LogWarning($"External login callback error: {remoteError}");
                return RedirectToPage("./Login");
            }

            // Identity options are set before the sign-in manager is used below.
            // CreateExternalUserAsync does the same before it creates a user.
            await IdentityOptions.SetAsync().ConfigureAwait(false);

            var loginInfo = await SignInManager.GetExternalLoginInfoAsync().ConfigureAwait(false);
            if (loginInfo == null)
            {
                Logger.LogWarning("External login info is not available");
                return RedirectToPage("./Login");
            }

            // Succeeds only when a local user already has this provider and key. Two-factor is
            // bypassed and the cookie is not persistent.
            var result = await SignInManager.ExternalLoginSignInAsync(
                loginInfo.LoginProvider,
                loginInfo.ProviderKey,
                isPersistent: false,
                bypassTwoFactor: true).ConfigureAwait(false);

            if (!result.Succeeded)
            {
                // Each failed attempt is written to the security log, with the result text
                // appended to 'Login', before the lockout and not-allowed checks.
                await IdentitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext
                {
                    Identity = IdentitySecurityLogIdentityConsts.IdentityExternal,
                    Action = "Login" + result.ToString()
                }).ConfigureAwait(false);
            }

            if (result.IsLockedOut)
            {
                Logger.LogWarning("External login callback error: user is locked out!");
                throw new UserFriendlyException("Cannot proceed because user is locked out!");
            }

            if (result.IsNotAllowed)
            {
                Logger.LogWarning("External login callback error: user is not allowed!");
                throw new UserFriendlyException("Cannot proceed because user is not allowed!");
            }

            // The log entry names the linked user when the lookup finds one and records the
            // provider display name.
            if (result.Succeeded)
            {
                var linkedUser = await UserManager.FindByLoginAsync(loginInfo.LoginProvider, loginInfo.ProviderKey).ConfigureAwait(false);
                await IdentitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext
                {
                    Identity = IdentitySecurityLogIdentityConsts.IdentityExternal,
                    Action = result.ToIdentitySecurityLogAction(),
                    UserName = linkedUser?.UserName,
                    ExtraProperties = {
                        { "Provider", loginInfo.ProviderDisplayName }
                    }
                }).ConfigureAwait(false);

                return await RedirectSafelyAsync(ReturnUrl, ReturnUrlHash).ConfigureAwait(false);
            }


            // If the current user has not bound to an external account, create an account,
            // or bind an existing account after verifying it with a code
            var userName = loginInfo.Principal.FindFirstValue(ClaimTypes.NameIdentifier);
            var email = loginInfo.Principal.FindFirstValue(AbpClaimTypes.Email);
            // The NameIdentifier claim is tried as a user name first. The email claim is tried
            // only when that finds nobody and the email is not blank.
            var existingUser = await UserManager.FindByNameAsync(userName).ConfigureAwait(false);
            if (existingUser == null && !email.IsNullOrWhiteSpace())
            {
                existingUser = await UserManager.FindByEmailAsync(email).ConfigureAwait(false);
            }
            if (existingUser != null)
            {
                // Passes the callback's returnUrl argument, which BindUser binds into its
                // ReturnUrl.
                return RedirectToPage(
                    "./BindUser",
                    new
                    {
                        externalLogin = true,
                        loginProvider = loginInfo.LoginProvider,
                        returnUrl
                    });
            }

            IdentityUser user;
            // With no email claim, a user is created automatically only when the
            // ExternalLoginAutoBind setting is true, and then the NameIdentifier becomes the user
            // name. Otherwise the user goes to BindUser. With an email claim, a user is always
            // created with the email as user name.
            if (email.IsNullOrWhiteSpace())
            {
                if (await _settingProvider.IsTrueAsync("Abp.Identity.Account.ExternalLoginAutoBind").ConfigureAwait(false))
                {
                    user = await CreateExternalUserAsync(loginInfo, false).ConfigureAwait(false);
                }
                else
                {
                    return RedirectToPage(
                        "./BindUser",
                        new
                        {
                            externalLogin = true,
                            loginProvider = loginInfo.LoginProvider,
                            returnUrl
                        });
                }
            }
            else
            {
                user = await CreateExternalUserAsync(loginInfo).ConfigureAwait(false);
            }
            // The new user is signed in directly. The log entry uses the unsuccessful result's
            // action together with the new user's name.
            await SignInManager.SignInAsync(user, isPersistent: false).ConfigureAwait(false);

            await IdentitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext
            {
                Identity = IdentitySecurityLogIdentityConsts.IdentityExternal,
                Action = result.ToIdentitySecurityLogAction(),
                UserName = user.UserName,
                ExtraProperties = {
                    { "Provider", loginInfo.ProviderDisplayName }
                }
            }).ConfigureAwait(false);

            return await RedirectSafelyAsync(ReturnUrl, ReturnUrlHash).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a local user for an external identity. The address is the email claim, or the
        /// NameIdentifier plus a fixed placeholder domain when that claim is blank. emailUserId
        /// chooses whether the user name is that address or the NameIdentifier. For example,
        /// NameIdentifier '123' with no email and emailUserId false gives user name '123' and an
        /// address starting with '123@'.
        /// </summary>
        protected virtual async Task<IdentityUser> CreateExternalUserAsync(ExternalLoginInfo info, bool emailUserId = true)
        {
            await IdentityOptions.SetAsync().ConfigureAwait(false);

            var userName = info.Principal.FindFirstValue(ClaimTypes.NameIdentifier);
            var emailAddress = info.Principal.FindFirstValue(AbpClaimTypes.Email);
            if (emailAddress.IsNullOrWhiteSpace())
            {
                emailAddress = userName + "@default.example";
            }
            var user = new IdentityUser(GuidGenerator.Create(), emailUserId ? emailAddress : userName, emailAddress, CurrentTenant.Id);

            // Runs in order: create, set email, add the external login, add default roles. Each
            // result is passed to CheckIdentityErrors before the next step.
            CheckIdentityErrors(await UserManager.CreateAsync(user).ConfigureAwait(false));
            CheckIdentityErrors(await UserManager.SetEmailAsync(user, emailAddress).ConfigureAwait(false));
            CheckIdentityErrors(await UserManager.AddLoginAsync(user, info).ConfigureAwait(false));
            CheckIdentityErrors(await UserManager.AddDefaultRolesAsync(user).ConfigureAwait(false));
            return user;
        }
    }
}
