// Stand-in for ABP's Volo.Abp.Identity packages (not served here): the user, role, login and claim entities,
// the user manager, the security log, all over ASP.NET Core Identity's EF Core stores on SQLite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Identity.EntityFrameworkCore;
using Volo.Abp.Options;
using Volo.Abp.Users;

namespace Volo.Abp.Identity
{
    public class IdentityUser : IdentityUser<Guid>
    {
        protected IdentityUser()
        {
        }

        public IdentityUser(Guid id, string userName, string email, Guid? tenantId = null)
        {
            Id = id;
            UserName = userName;
            Email = email;
            TenantId = tenantId;
        }

        public string Name { get; set; }

        public Guid? TenantId { get; set; }

        public ICollection<IdentityUserLogin> Logins { get; set; } = new List<IdentityUserLogin>();

        public ICollection<IdentityUserClaim> Claims { get; set; } = new List<IdentityUserClaim>();
    }

    public class IdentityUserLogin : IdentityUserLogin<Guid>
    {
        public Guid? TenantId { get; set; }
    }

    public class IdentityUserClaim : IdentityUserClaim<Guid>
    {
    }

    public class IdentityRole : IdentityRole<Guid>
    {
        public bool IsDefault { get; set; }
    }

    public class IdentityUserDto
    {
        public Guid Id { get; set; }
    }

    public class IdentityUserManager : UserManager<IdentityUser>
    {
        private readonly RoleManager<IdentityRole> _roleManager;

        public IdentityUserManager(
            IUserStore<IdentityUser> store,
            IOptions<IdentityOptions> optionsAccessor,
            IPasswordHasher<IdentityUser> passwordHasher,
            IEnumerable<IUserValidator<IdentityUser>> userValidators,
            IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators,
            ILookupNormalizer keyNormalizer,
            IdentityErrorDescriber errors,
            IServiceProvider services,
            ILogger<UserManager<IdentityUser>> logger,
            RoleManager<IdentityRole> roleManager)
            : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger)
        {
            _roleManager = roleManager;
        }

        /// <summary>
        /// Loads the user with its logins and claims.
        /// </summary>
        public virtual Task<IdentityUser> GetByIdAsync(Guid id)
        {
            // ABP's GetByIdAsync throws EntityNotFoundException for an unknown id, but this stub
            // returns null.
            return Users.Include(x => x.Logins).Include(x => x.Claims).FirstOrDefaultAsync(x => x.Id == id);
        }

        public virtual async Task<IdentityResult> AddDefaultRolesAsync(IdentityUser user)
        {
            // ABP adds each default role only if the user lacks it, but this stub passes all of
            // them to AddToRolesAsync, which fails if the user already holds one.
            var roleNames = await _roleManager.Roles.Where(x => x.IsDefault).Select(x => x.Name).ToListAsync().ConfigureAwait(false);
            return await AddToRolesAsync(user, roleNames).ConfigureAwait(false);
        }
    }

    public static class IdentityResultExtensions
    {
        /// <summary>
        /// ABP throws AbpIdentityResultException with localized messages here, while this stub
        /// throws UserFriendlyException with the error descriptions joined by spaces.
        /// </summary>
        public static void CheckErrors(this IdentityResult identityResult)
        {
            if (!identityResult.Succeeded)
            {
                throw new UserFriendlyException(string.Join(" ", identityResult.Errors.Select(x => x.Description)));
            }
        }
    }

    /// <summary>
    /// IdentityOptions as a dynamic options manager, so that IdentityOptions.SetAsync() runs; the options
    /// come from the start's configuration, and no setting overrides them.
    /// </summary>
    public class IdentityOptionsManager : AbpDynamicOptionsManager<IdentityOptions>
    {
        public IdentityOptionsManager(IOptionsFactory<IdentityOptions> factory) : base(factory)
        {
        }

        protected override Task OverrideOptionsAsync(string name, IdentityOptions options) => Task.CompletedTask;
    }

    public static class IdentitySecurityLogIdentityConsts
    {
        public const string Identity = "Identity";

        public const string IdentityExternal = "IdentityExternal";
    }

    public static class IdentitySecurityLogActionConsts
    {
        public const string Logout = "Logout";
    }

    public class IdentitySecurityLogContext
    {
        public string Identity { get; set; }

        public string Action { get; set; }

        public string UserName { get; set; }

        public Dictionary<string, object> ExtraProperties { get; } = new Dictionary<string, object>();
    }

    public class IdentitySecurityLog
    {
        public Guid Id { get; set; }

        public Guid? UserId { get; set; }

        public string UserName { get; set; }

        public string Identity { get; set; }

        public string Action { get; set; }

        public string ExtraProperties { get; set; }

        public DateTime CreationTime { get; set; }
    }

    public class IdentitySecurityLogManager
    {
        private readonly IdentityDbContext _dbContext;
        private readonly IdentityUserManager _userManager;
        private readonly ICurrentUser _currentUser;

        public IdentitySecurityLogManager(IdentityDbContext dbContext, IdentityUserManager userManager, ICurrentUser currentUser)
        {
            _dbContext = dbContext;
            _userManager = userManager;
            _currentUser = currentUser;
        }

        /// <summary>
        /// Stores the entry for the user the context names, else for the current user.
        /// </summary>
        public async Task SaveAsync(IdentitySecurityLogContext context)
        {
            var user = context.UserName == null ? null : await _userManager.FindByNameAsync(context.UserName).ConfigureAwait(false);
            // ABP's security log also records the application, client IP address, browser and
            // tenant, but this stub stores only these fields.
            _dbContext.SecurityLogs.Add(new IdentitySecurityLog
            {
                Id = Guid.NewGuid(),
                UserId = context.UserName == null ? _currentUser.Id : user?.Id,
                UserName = context.UserName ?? _currentUser.UserName,
                Identity = context.Identity,
                Action = context.Action,
                ExtraProperties = JsonSerializer.Serialize(context.ExtraProperties, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
                CreationTime = DateTime.Now
            });
            await _dbContext.SaveChangesAsync().ConfigureAwait(false);
        }
    }
}

namespace Volo.Abp.Identity.AspNetCore
{
    public static class SignInResultExtensions
    {
        /// <summary>
        /// "Login" followed by the result, such as LoginSucceeded or LoginLockedout.
        /// </summary>
        public static string ToIdentitySecurityLogAction(this SignInResult result) => "Login" + result;
    }
}

namespace Volo.Abp.Identity.EntityFrameworkCore
{
    public class IdentityDbContext : Microsoft.AspNetCore.Identity.EntityFrameworkCore.IdentityDbContext<IdentityUser, IdentityRole, Guid,
        IdentityUserClaim, IdentityUserRole<Guid>, IdentityUserLogin, IdentityRoleClaim<Guid>, IdentityUserToken<Guid>>
    {
        public IdentityDbContext(DbContextOptions<IdentityDbContext> options) : base(options)
        {
        }

        public DbSet<IdentitySecurityLog> SecurityLogs { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            builder.Entity<IdentityUser>().HasMany(x => x.Logins).WithOne().HasForeignKey(x => x.UserId);
            builder.Entity<IdentityUser>().HasMany(x => x.Claims).WithOne().HasForeignKey(x => x.UserId);
        }
    }
}
