/*
 * Integration tests that drive the site through a browser-like client from SiteFactory and check
 * pages, redirects and the account script. Each test uses its own phone number or email, because
 * the fixture and its database are shared by every test in the class. Sent codes are read back
 * from the fixture's Codes.Sent, keyed by channel and account.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Identity;
using Xunit;

namespace Security.Tests;

public class AccountTests : IClassFixture<SiteFactory>
{
    private readonly SiteFactory _site;

    public AccountTests(SiteFactory site)
    {
        _site = site;
    }

    [Fact]
    public async Task JsAccount_AnonymousVisitor_IsNotAuthenticated()
    {
        var script = await _site.NewBrowser().JsAccountAsync();

        // The account script starts with a loginUser object, and for an anonymous visitor
        // IsAuthenticated false must be its first field.
        Assert.StartsWith("var loginUser={\"IsAuthenticated\":false,", script);
    }

    [Fact]
    public async Task Manage_AnonymousVisitor_IsSentToLoginWithReturnUrl()
    {
        var response = await _site.NewBrowser().Client.GetAsync("/Manage/Index");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The return URL is percent-encoded, so /Manage/Index shows as %2FManage%2FIndex.
        Assert.Equal("/Account/Login?ReturnUrl=%2FManage%2FIndex", response.Headers.Location.PathAndQuery);
    }

    [Fact]
    public async Task Agreement_RendersInsideTheLayout()
    {
        var page = await _site.NewBrowser().GetStringAsync("/About/Agreement");

        Assert.Contains("服务协议</h2>", page);
        Assert.Contains("<header>", page);
        Assert.Contains("<footer>", page);
        Assert.Contains("abp.appPath = \"/\"", page);
    }

    [Fact]
    public async Task SendCode_GoesByEmailForAnAddress_ElseBySms()
    {
        var browser = _site.NewBrowser();

        // Both codes use the same purpose, so only the '@' in the account decides the channel.
        await browser.SendCodeAsync("send@example.com", "SmsLogin");
        await browser.SendCodeAsync("13000000009", "SmsLogin");

        Assert.Matches(@"^\d{6}$", _site.Codes.Sent["email:send@example.com"]);
        Assert.Matches(@"^\d{6}$", _site.Codes.Sent["sms:13000000009"]);
    }

    [Fact]
    public async Task Register_WithCodeAndPassword_SignsInToTheSecurityCenter()
    {
        var browser = _site.NewBrowser();

        // The redirect from RegisterAsync is followed once and the resulting page is read. The
        // security center heading shows that the new user arrived there signed in.
        var page = await Browser.ReadAsync(await browser.FollowAsync(await browser.RegisterAsync("13000000001", "Passw0rd!")));

        Assert.Contains("安全中心</h2>", page);
        Assert.Contains("\"UserName\":\"13000000001\"", await browser.JsAccountAsync());
    }

    [Fact]
    public async Task Login_ByPhoneNumberAndPassword_WrongPasswordShowsAlert()
    {
        // The account is registered with one browser and logged into with another, so the second
        // browser starts with no session.
        await _site.NewBrowser().RegisterAsync("13000000002", "Passw0rd!");
        var browser = _site.NewBrowser();

        var wrong = await Browser.ReadAsync(await browser.LoginAsync("13000000002", "Wrong0rd!"));
        var right = await browser.LoginAsync("13000000002", "Passw0rd!");

        Assert.Contains("账号或密码错误", wrong);
        // A successful login redirects to the site root, which in turn leads on to the security
        // center.
        Assert.Equal("/", right.Headers.Location.OriginalString);
        Assert.Contains("\"IsAuthenticated\":true", await browser.JsAccountAsync());
    }

    [Fact]
    public async Task Logout_ShowsLoggedOut_AndFollowsOnlyALocalReturnUrl()
    {
        var browser = _site.NewBrowser();
        await browser.RegisterAsync("13000000003", "Passw0rd!");

        var loggedOut = await browser.LogoutAsync();
        var page = await browser.GetStringAsync(loggedOut.Headers.Location.OriginalString);
        await browser.LoginAsync("13000000003", "Passw0rd!");
        var local = await browser.LogoutAsync("/Manage/Email");
        await browser.LoginAsync("13000000003", "Passw0rd!");
        // An off-site return URL falls back to the root instead of being followed.
        var offSite = await browser.LogoutAsync("https://elsewhere.example/");

        Assert.Contains("您已退出登录", page);
        Assert.Equal("/Manage/Email", local.Headers.Location.OriginalString);
        Assert.Equal("/", offSite.Headers.Location.OriginalString);
        Assert.Contains("\"IsAuthenticated\":false", await browser.JsAccountAsync());
    }

    [Fact]
    public async Task SmsLogin_WithAFreshCode_CreatesTheAccountAndSignsIn()
    {
        var browser = _site.NewBrowser();
        var code = await browser.SendCodeAsync("fresh@example.com", "SmsLogin");

        var response = await browser.PostAsync("/Account/SmsLogin", new() { ["UserAccount"] = "fresh@example.com", ["Code"] = code });

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("\"UserName\":\"fresh@example.com\"", await browser.JsAccountAsync());
    }

    [Fact]
    public async Task SmsLogin_WrongCode_CodeOfAnotherPurpose_OrUsedCode_ShowsCodeError()
    {
        var browser = _site.NewBrowser();
        var code = await browser.SendCodeAsync("wrong@example.com", "SmsLogin");
        var otherPurpose = await browser.SendCodeAsync("wrong@example.com", "EmailOrPhoneRegister");

        // The wrong code is chosen to differ from the real one: 000000, unless the real code is
        // 000000, in which case 000001.
        var wrong = await browser.PostAsync("/Account/SmsLogin", new() { ["UserAccount"] = "wrong@example.com", ["Code"] = code == "000000" ? "000001" : "000000" });
        // A code sent for EmailOrPhoneRegister to the same address is rejected for SmsLogin,
        // because codes are stored per purpose.
        var other = await browser.PostAsync("/Account/SmsLogin", new() { ["UserAccount"] = "wrong@example.com", ["Code"] = otherPurpose });
        // This valid use consumes the code and signs in, and logging out afterwards lets the same
        // code be tried again as a used one.
        await browser.PostAsync("/Account/SmsLogin", new() { ["UserAccount"] = "wrong@example.com", ["Code"] = code });
        await browser.LogoutAsync();
        var used = await browser.PostAsync("/Account/SmsLogin", new() { ["UserAccount"] = "wrong@example.com", ["Code"] = code });

        foreach (var response in new[] { wrong, other, used })
        {
            Assert.Contains("验证码错误", await Browser.ReadAsync(response));
        }
    }

    [Fact]
    public async Task SmsLogin_LockedOutAccount_GetsTheLockoutMessageInsteadOfASession()
    {
        var browser = _site.NewBrowser();
        await browser.RegisterAsync("13000000004", "Passw0rd!");
        await browser.LogoutAsync();
        using (var scope = _site.Services.CreateScope())
        {
            var userManager = scope.ServiceProvider.GetRequiredService<IdentityUserManager>();
            // The lockout is set directly through the user manager in its own scope, one hour
            // ahead in UTC.
            await userManager.SetLockoutEndDateAsync(await userManager.FindByNameAsync("13000000004"), DateTimeOffset.UtcNow.AddHours(1));
        }

        var code = await browser.SendCodeAsync("13000000004", "SmsLogin");
        var page = await Browser.ReadAsync(await browser.PostAsync("/Account/SmsLogin", new() { ["UserAccount"] = "13000000004", ["Code"] = code }));

        Assert.Contains("该账号已被锁定", page);
        Assert.Contains("\"IsAuthenticated\":false", await browser.JsAccountAsync());
    }

    [Fact]
    public async Task Register_SelfRegistrationDisabled_ShowsNoForm()
    {
        // A separate site is built with self-registration turned off and disposed at the end, so
        // the shared fixture keeps its settings.
        using var site = new SiteFactory { Settings = { ["Abp.Identity.Account.IsSelfRegistrationEnabled"] = "false" } };

        var page = await site.NewBrowser().GetStringAsync("/Account/Register");

        Assert.Contains("本站暂不开放注册", page);
        // The form's purpose value must not appear, which shows that the register form is absent
        // and not just placed under the message.
        Assert.DoesNotContain("EmailOrPhoneRegister", page);
    }
}
