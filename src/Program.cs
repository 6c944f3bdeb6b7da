/*
 * Sets up the web host with Razor pages and controllers, an in-memory distributed cache, and
 * ASP.NET Core Identity over an SQLite context. It also adds one remote sign-in scheme per
 * configured external provider and registers the account services. The schema is created once at
 * startup, before the pipeline runs. The root and /Index both redirect to the security center.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Account;
using Volo.Abp.Account.Web.ExternalLogin;
using Volo.Abp.AspNetCore.Mvc.UI.Alerts;
using Volo.Abp.Caching;
using Volo.Abp.Emailing;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Identity.EntityFrameworkCore;
using Volo.Abp.Json;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Sms;
using Volo.Abp.Users;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

services.AddRazorPages();
services.AddControllers();
services.AddHttpContextAccessor();
services.AddDistributedMemoryCache();
services.AddDbContext<IdentityDbContext>(options => options.UseSqlite(builder.Configuration.GetConnectionString("Default")));
services.AddIdentity<IdentityUser, Volo.Abp.Identity.IdentityRole>()
    .AddEntityFrameworkStores<IdentityDbContext>()
    .AddUserManager<IdentityUserManager>()
    .AddDefaultTokenProviders();
services.AddAbpDynamicOptions<IdentityOptions, IdentityOptionsManager>();

// One stand-in remote scheme per configured external provider (scheme name to display name).
var authentication = services.AddAuthentication();
// Each child of ExternalProviders becomes a scheme named by its key and shown by its value; e.g. a
// child Demo with value Demo Sign-In gets the callback path /signin-demo.
foreach (var provider in builder.Configuration.GetSection("ExternalProviders").GetChildren())
{
    authentication.AddRemoteScheme<ExternalLoginStandInOptions, ExternalLoginStandInHandler>(
        provider.Key, provider.Value, options => options.CallbackPath = "/signin-" + provider.Key.ToLowerInvariant());
}

services.AddSingleton<ICurrentUser, CurrentUser>();
services.AddSingleton<ICurrentTenant, CurrentTenant>();
services.AddSingleton<IGuidGenerator, GuidGenerator>();
services.AddSingleton<IJsonSerializer, JsonSerializer>();
services.AddSingleton<ISettingProvider, ConfigurationSettingProvider>();
// This open generic registration serves every IDistributedCache<T> from a DistributedCache<T>, and
// all of them sit over the memory cache registered above.
services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
services.AddSingleton<ISmsSender, LoggingSmsSender>();
services.AddSingleton<IEmailSender, LoggingEmailSender>();
services.AddScoped<IAlertManager, AlertManager>();
services.AddScoped<IdentitySecurityLogManager>();
services.AddScoped<IAccountAppService, AccountAppService>();

var app = builder.Build();

// The context is registered as scoped, so a scope is made just to resolve it. EnsureCreated leaves
// a database that already has tables untouched and runs no migrations.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Database.EnsureCreated();
}

app.UseExceptionHandler("/Error");
// Authentication runs first so that authorization sees the signed-in user.
app.UseAuthentication();
app.UseAuthorization();
app.MapRazorPages();
app.MapControllers();
// The pages' "~/Index" and the root lead to the security center.
app.MapGet("/", (HttpContext context) => Results.Redirect(context.Request.PathBase + "/Manage/Index"));
app.MapGet("/Index", (HttpContext context) => Results.Redirect(context.Request.PathBase + "/Manage/Index"));

app.Run();
