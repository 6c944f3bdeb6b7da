/*
 * Tests the account security pages for a user who registered by phone with a password. Each
 * sensitive change first redirects to /Manage/Credential with a type, then is unlocked by
 * `VerifyAsync` with a phone code or the password. After that it is completed with a fresh code
 * sent to the new address. The tests assert on redirect targets, page text and the security level
 * shown on /Manage/Index.
 */
using System.Net;
using Xunit;

namespace Security.Tests;

/// <summary>
/// The security center, for users who signed up by phone with a password.
/// </summary>
public class ManageTests : IClassFixture<SiteFactory>
{
    private readonly SiteFactory _site;

    public ManageTests(SiteFactory site)
    {
        _site = site;
    }

    /// <summary>
    /// Registration leaves the new browser signed in, and callers keep using its cookies on /Manage
    /// pages.
    /// </summary>
    private async Task<Browser> SignUpAsync(string phoneNumber)
    {
        var browser = _site.NewBrowser();
        await browser.RegisterAsync(phoneNumber, "Passw0rd!");
        return browser;
    }

    [Fact]
    public async Task SetEmail_AfterAPhoneCode_ShowsTheMaskedVerifiedEmail_AndRaisesTheLevel()
    {
        // Each test uses its own phone number because all tests in the class share one database.
        var browser = await SignUpAsync("13200000001");
        var before = await browser.GetStringAsync("/Manage/Index");

        // The raw client does not follow redirects, so the Location header shows which
        // verification type the page requires.
        var unverified = await browser.Client.GetAsync("/Manage/SetEmail");
        // Type 2 matches the Credential?type=2 redirect above, and way 1 is the form that takes a
        // phone code.
        var verified = await browser.VerifyAsync(2, 1, code: await browser.SendCodeAsync("13200000001", "VerifyCredential"));
        var code = await browser.SendCodeAsync("somebody@example.com", "SetEmail");
        await browser.PostAsync("/Manage/SetEmail", new() { ["Email"] = "somebody@example.com", ["Code"] = code });
        var email = await browser.GetStringAsync("/Manage/Email");
        var after = await browser.GetStringAsync("/Manage/Index");

        Assert.Contains("class=\"level\">4<", before);
        Assert.Equal("Credential?type=2", unverified.Headers.Location.OriginalString);
        Assert.Equal("SetEmail", verified.Headers.Location.OriginalString);
        // The stored address is shown masked: the first three characters of the local part are
        // kept and the rest is replaced by asterisks.
        Assert.Contains("som****@example.com</div>", email);
        Assert.Contains("已验证", email);
        Assert.Contains("class=\"active\"><a href=\"/Manage/Email\"", email);
        Assert.Contains("class=\"level\">5<", after);
    }

    [Fact]
    public async Task SetEmail_WrongCode_ShowsTheErrorAndKeepsTheForm()
    {
        var browser = await SignUpAsync("13200000002");
        await browser.VerifyAsync(2, 1, code: await browser.SendCodeAsync("13200000002", "VerifyCredential"));
        var code = await browser.SendCodeAsync("kept@example.com", "SetEmail");

        // The posted code is chosen so that it always differs from the one actually sent.
        var response = await browser.PostAsync("/Manage/SetEmail", new() { ["Email"] = "kept@example.com", ["Code"] = code == "000000" ? "000001" : "000000" });
        var page = await Browser.ReadAsync(response);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("验证码错误", page);
        Assert.Contains("value=\"kept@example.com\"", page);
    }

    [Fact]
    public async Task SetPhoneNumber_AfterThePassword_WrongPasswordFails()
    {
        var browser = await SignUpAsync("13200000003");

        // Way 3 takes the password; a wrong one answers with a page carrying the error text, read
        // without following redirects.
        var wrong = await Browser.ReadAsync(await browser.VerifyAsync(1, 3, password: "Wrong0rd!"));
        var right = await browser.VerifyAsync(1, 3, password: "Passw0rd!");
        // The code for the new number is sent to that number, not to the registered one.
        var code = await browser.SendCodeAsync("13200000033", "SetPhoneNumber");
        await browser.PostAsync("/Manage/SetPhoneNumber", new() { ["PhoneNumber"] = "13200000033", ["Code"] = code });
        var phoneNumber = await browser.GetStringAsync("/Manage/PhoneNumber");

        Assert.Contains("验证身份失败，请重试", wrong);
        Assert.Equal("SetPhoneNumber", right.Headers.Location.OriginalString);
        Assert.Contains("13200000033 已验证", phoneNumber);
    }

    [Fact]
    public async Task SetPassword_InsideTheWindow_ChangesThePassword_OutsideOrMismatchedIsRefused()
    {
        var browser = await SignUpAsync("13200000004");
        var form = new Dictionary<string, string> { ["NewPassword"] = "N3w-Passw0rd", ["ConfirmPassword"] = "N3w-Passw0rd" };

        // The API is called without any antiforgery token. Before verification it redirects to the
        // credential page with type 3, this time as an absolute path.
        var outside = await browser.Client.PostAsync("/api/account/set-password", new FormUrlEncodedContent(form));
        await browser.VerifyAsync(3, 3, password: "Passw0rd!");
        // The confirmation differs, so the API answers with a page carrying the mismatch message
        // instead of a redirect.
        var mismatched = await browser.Client.PostAsync("/api/account/set-password",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["NewPassword"] = "N3w-Passw0rd", ["ConfirmPassword"] = "0ther-Passw0rd" }));
        var changed = await browser.Client.PostAsync("/api/account/set-password", new FormUrlEncodedContent(form));
        // A fresh browser checks the stored password without the session of the first one.
        var other = _site.NewBrowser();
        var oldPassword = await Browser.ReadAsync(await other.LoginAsync("13200000004", "Passw0rd!"));
        var newPassword = await other.LoginAsync("13200000004", "N3w-Passw0rd");

        Assert.Equal("/Manage/Credential?type=3", outside.Headers.Location.OriginalString);
        Assert.Contains("两次输入的密码不一致", await Browser.ReadAsync(mismatched));
        Assert.Equal("/Manage/Password", changed.Headers.Location.OriginalString);
        Assert.Contains("账号或密码错误", oldPassword);
        // A redirect from the login form means the new password was accepted.
        Assert.Equal(HttpStatusCode.Redirect, newPassword.StatusCode);
    }

    [Fact]
    public async Task CancelAccount_AfterVerification_DeletesTheAccountAndSignsOut()
    {
        var browser = await SignUpAsync("13200000005");

        var unverified = await browser.Client.GetAsync("/Manage/CancelAccount");
        await browser.VerifyAsync(4, 3, password: "Passw0rd!");
        // The empty form still gets the antiforgery token from the GET that PostAsync makes first.
        var cancelled = await browser.PostAsync("/Manage/CancelAccount", new());
        var login = await Browser.ReadAsync(await _site.NewBrowser().LoginAsync("13200000005", "Passw0rd!"));

        Assert.Equal("Credential?type=4", unverified.Headers.Location.OriginalString);
        Assert.Equal("/Account/LoggedOut", cancelled.Headers.Location.OriginalString);
        // The cancelled account's cookie no longer authenticates the original browser.
        Assert.Contains("\"IsAuthenticated\":false", await browser.JsAccountAsync());
        Assert.Contains("账号或密码错误", login);
    }
}
