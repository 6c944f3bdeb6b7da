// Stand-in for ABP's Account module web package (not served here): the base of the account pages and its options.
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Volo.Abp.AspNetCore.Mvc.UI.RazorPages;
using Volo.Abp.Identity;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace Volo.Abp.Account.Web
{
    public abstract class AccountPageModel : AbpPageModel
    {
        public SignInManager<IdentityUser> SignInManager => Resolve<SignInManager<IdentityUser>>();

        public IdentityUserManager UserManager => Resolve<IdentityUserManager>();

        public IdentitySecurityLogManager IdentitySecurityLogManager => Resolve<IdentitySecurityLogManager>();

        public IOptions<IdentityOptions> IdentityOptions => Resolve<IOptions<IdentityOptions>>();

        protected virtual void CheckIdentityErrors(IdentityResult identityResult)
        {
            identityResult.CheckErrors();
        }
    }

    public class AbpAccountOptions
    {
        public string WindowsAuthenticationSchemeName { get; set; } = "Windows";
    }
}
