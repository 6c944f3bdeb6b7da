/*
 * Tests sign-in through external providers, starting each flow at a challenge page and posting the
 * provider's form back through `Browser.ExternalSignInAsync`. Responses are followed by hand, and
 * the tests assert on where the browser lands and on the JSON in `/js/account`. The bind flows
 * also cover the security log and the page that lists linked accounts. Some tests build their own
 * `SiteFactory` with extra settings.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Security.Tests;

public class ExternalLoginTests : IClassFixture<SiteFactory>
{
    /// <summary>
    /// Starts a GitHub challenge through the login page's ExternalLogin handler; several tests
    /// start from here.
    /// </summary>
    private const string GitHub = "/Account/Login?handler=ExternalLogin&provider=GitHub";

    /// <summary>
    /// One factory, and so one database, is shared by every test in the class, so each test uses
    /// its own provider ids and phone numbers.
    /// </summary>
    private readonly SiteFactory _site;

    public ExternalLoginTests(SiteFactory site)
    {
        _site = site;
    }

    [Fact]
    public async Task NewEmail_CreatesTheAccountAndSignsIn()
    {
        var browser = _site.NewBrowser();

        // The email is given and the name is empty, so the new account takes the email as its user
        // name and the redirect chain ends on /Manage/Index.
        var response = await browser.ExternalSignInAsync(GitHub, "gh-new", "New", "new.external@example.com");
        var landed = await browser.FollowAsync(response);

        Assert.Equal("/Manage/Index", landed.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains("\"UserName\":\"new.external@example.com\"", await browser.JsAccountAsync());
    }

    [Fact]
    public async Task NoEmail_BindsAnExistingAccountByCode_ThenSignsStraightIn_AndTheLogShowsIt()
    {
        // The account is registered in a separate browser, so the browser under test starts signed
        // out.
        await _site.NewBrowser().RegisterAsync("13100000001", "Passw0rd!");
        var browser = _site.NewBrowser();

        // WeChat returns no email here, so the callback redirects to the bind page instead of
        // signing in.
        var toBind = await browser.ExternalSignInAsync("/Account/Login?handler=ExternalLogin&provider=WeChat", "wx-bind");
        var bindPage = await browser.FollowAsync(toBind);
        var code = await browser.SendCodeAsync("13100000001", "BindExternalLoginUser");
        // Posting back to the bind page's own path and query keeps whatever the page put in its
        // query string.
        await browser.PostAsync(bindPage.RequestMessage.RequestUri.PathAndQuery, new() { ["UserAccount"] = "13100000001", ["Code"] = code });
        await browser.LogoutAsync();
        // The second sign-in with the same id must go straight in, because the external login is
        // now bound to the phone account.
        var again = await browser.ExternalSignInAsync("/Account/Login?handler=ExternalLogin&provider=WeChat", "wx-bind");
        await browser.FollowAsync(again);
        var log = await browser.GetStringAsync("/Manage/SecurityLog");

        Assert.Equal("/Account/BindUser", bindPage.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains("\"UserName\":\"13100000001\"", await browser.JsAccountAsync());
        // Singleline lets .* span table rows, so this requires a LoginSucceeded row that mentions
        // 微信 and a Logout row somewhere after it.
        Assert.Matches(new Regex("<td>LoginSucceeded</td><td>[^<]*微信.*<td>Logout</td>", RegexOptions.Singleline), log);
    }

    [Fact]
    public async Task NoEmail_WithExternalLoginAutoBind_CreatesAnAccount()
    {
        // The setting is filled in before the host is built, which happens on the first client.
        // Disposing the factory deletes its database file.
        using var site = new SiteFactory { Settings = { ["Abp.Identity.Account.ExternalLoginAutoBind"] = "true" } };
        var browser = site.NewBrowser();

        // No email is sent, so the created user is named after the provider id.
        await browser.FollowAsync(await browser.ExternalSignInAsync(GitHub, "gh-auto"));

        Assert.Contains("\"UserName\":\"gh-auto\"", await browser.JsAccountAsync());
    }

    [Fact]
    public async Task AutoExternalLoginProvider_LoginChallengesAtOnce()
    {
        using var site = new SiteFactory { Settings = { ["Abp.Identity.Account.AutoExternalLoginProvider"] = "github" } };
        var browser = site.NewBrowser();

        // The plain login page challenges on its own under this setting, so it serves the provider
        // form directly.
        await browser.FollowAsync(await browser.ExternalSignInAsync("/Account/Login", "gh-at-once", "", "at.once@example.com"));

        Assert.Contains("\"UserName\":\"at.once@example.com\"", await browser.JsAccountAsync());
    }

    [Fact]
    public async Task RemoteError_ReturnsToLogin()
    {
        // The raw client is used so that the 302 back to the login page is seen and not followed.
        var response = await _site.NewBrowser().Client.GetAsync("/Account/Login?handler=ExternalLoginCallback&remoteError=access_denied");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Account/Login", response.Headers.Location.OriginalString);
    }

    [Fact]
    public async Task LinkedAccounts_LinkShowsTheName_UnlinkRemovesIt_UnknownPairReturnsToTheList_OnlyItsOwnChallengeLinks()
    {
        var browser = _site.NewBrowser();
        await browser.RegisterAsync("13100000002", "Passw0rd!");

        // The challenge starts from the manage page, so the callback links GitHub to the signed-in
        // account instead of signing in.
        var linked = await Browser.ReadAsync(await browser.FollowAsync(
            await browser.ExternalSignInAsync("/Manage/ThirdPartyAccountBind?handler=ExternalLogin&provider=GitHub", "gh-link", "octo-cat")));
        // An unknown provider/key pair redirects with a relative Location back to the list.
        var unknown = await browser.Client.GetAsync("/Manage/ThirdPartyAccountUnBind?provider=GitHub&providerKey=nobody");
        // The antiforgery token comes from the GET page, which has the query string, and the form
        // is posted to the bare path.
        await browser.PostAsync("/Manage/ThirdPartyAccountUnBind", new() { ["provider"] = "GitHub", ["providerKey"] = "gh-link" },
            "/Manage/ThirdPartyAccountUnBind?provider=GitHub&providerKey=gh-link");
        var unlinked = await browser.GetStringAsync("/Manage/ThirdPartyAccountBind");
        // This challenge starts from the login page, so the bind page's callback that follows must
        // not link the pending WeChat login.
        await browser.ExternalSignInAsync("/Account/Login?handler=ExternalLogin&provider=WeChat", "wx-pending");
        var notStarted = await browser.GetStringAsync("/Manage/ThirdPartyAccountBind?handler=ExternalLoginCallback");

        Assert.Contains("octo-cat", linked);
        Assert.Contains("providerKey=gh-link", linked);
        Assert.Equal("ThirdPartyAccountBind", unknown.Headers.Location.OriginalString);
        Assert.DoesNotContain("providerKey=gh-link", unlinked);
        Assert.Contains("未知的第三方绑定", notStarted);
        Assert.DoesNotContain("providerKey=wx-pending", notStarted);
    }
}
