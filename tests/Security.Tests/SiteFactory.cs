/*
 * Hosts the site in memory for tests, each factory on its own temporary SQLite file and with
 * optional overrides of the "Settings" section. SMS and email sending are replaced by
 * `CodeSender`, which keeps the last six-digit code per recipient so that tests can read it back.
 * `Browser` wraps a non-redirecting client: it follows 302s on demand, fetches a page before each
 * form post to copy its antiforgery token, and gives helpers for registering, logging in, sending
 * codes, verifying and external sign-in.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Emailing;
using Volo.Abp.Sms;

namespace Security.Tests;

/// <summary>
/// The real site on a temporary SQLite file, with the code senders replaced so that tests read the codes.
/// </summary>
public class SiteFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A new GUID per factory keeps factories with different settings from sharing data.
    /// </summary>
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"security-test-{Guid.NewGuid():N}.db");

    public CodeSender Codes { get; } = new();

    /// <summary>
    /// Values for the configuration section "Settings", over those of appsettings.json.
    /// </summary>
    public Dictionary<string, string> Settings { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Pooling is off so that no pooled connection keeps the file open when Dispose deletes it.
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={_databasePath};Pooling=false");
        // This runs when the host is built, so Settings must be filled in before the first client
        // is created.
        foreach (var setting in Settings)
        {
            builder.UseSetting("Settings:" + setting.Key, setting.Value);
        }
        builder.ConfigureServices(services =>
        {
            // The same instance serves both interfaces, so SMS and email codes end up in one
            // dictionary.
            services.AddSingleton<ISmsSender>(Codes);
            services.AddSingleton<IEmailSender>(Codes);
        });
    }

    /// <summary>
    /// Redirects are not followed automatically, so tests can read Location headers and call
    /// FollowAsync when they want the landing page.
    /// </summary>
    public Browser NewBrowser() => new(this, CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }));

    protected override void Dispose(bool disposing)
    {
        // The host is shut down first so that its connections are closed before the file is
        // removed.
        base.Dispose(disposing);
        File.Delete(_databasePath);
    }
}

public class CodeSender : ISmsSender, IEmailSender
{
    /// <summary>
    /// Keyed by "sms:" or "email:" plus the recipient. A later send to the same recipient
    /// overwrites the earlier code.
    /// </summary>
    public ConcurrentDictionary<string, string> Sent { get; } = new();

    public Task SendAsync(string phoneNumber, string text) => Keep("sms:" + phoneNumber, text);

    /// <summary>
    /// Only the body is searched; the subject is ignored.
    /// </summary>
    public Task SendAsync(string to, string subject, string body) => Keep("email:" + to, body);

    private Task Keep(string to, string text)
    {
        // The first run of six digits in the text is kept, for example "123456" from "Your code is
        // 123456". If there is none, the stored value is empty.
        Sent[to] = Regex.Match(text, @"\d{6}").Value;
        return Task.CompletedTask;
    }
}

/// <summary>
/// A user's browser: keeps cookies, reads the antiforgery token from the form and follows redirects on request.
/// </summary>
public class Browser
{
    private readonly SiteFactory _site;

    public HttpClient Client { get; }

    public Browser(SiteFactory site, HttpClient client)
    {
        _site = site;
        Client = client;
    }

    /// <summary>
    /// Entities are decoded so that assertions can match page text as plain characters.
    /// </summary>
    public static async Task<string> ReadAsync(HttpResponseMessage response) => WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

    public async Task<string> GetStringAsync(string path) => await ReadAsync(await FollowAsync(await Client.GetAsync(path)));

    /// <summary>
    /// Only 302 is followed. Each Location is resolved against the request it answered, so relative
    /// targets such as "SetEmail" work.
    /// </summary>
    public async Task<HttpResponseMessage> FollowAsync(HttpResponseMessage response)
    {
        while (response.StatusCode == HttpStatusCode.Redirect)
        {
            response = await Client.GetAsync(new Uri(response.RequestMessage.RequestUri, response.Headers.Location));
        }
        return response;
    }

    public async Task<HttpResponseMessage> PostAsync(string path, Dictionary<string, string> form, string tokenFrom = null)
    {
        // The GET also sets the antiforgery cookie that must match the token posted below.
        // tokenFrom serves forms whose page URL differs from the path they post to.
        var page = await Client.GetStringAsync(tokenFrom ?? path);
        // The pattern relies on the attribute order name, type, value. If it is not found, an
        // empty token is sent. The caller's dictionary is modified.
        form["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value;
        return await Client.PostAsync(path, new FormUrlEncodedContent(form));
    }

    public async Task<string> SendCodeAsync(string account, string purpose)
    {
        var response = await Client.PostAsync("/api/account/send-code", new FormUrlEncodedContent(new Dictionary<string, string> { ["account"] = account, ["purpose"] = purpose }));
        // The code is looked up only after a successful response. A recipient that was never sent
        // anything throws KeyNotFoundException.
        response.EnsureSuccessStatusCode();
        // An '@' in the account selects the email key; anything else is treated as a phone number.
        return _site.Codes.Sent[(account.Contains('@') ? "email:" : "sms:") + account];
    }

    public async Task<HttpResponseMessage> RegisterAsync(string account, string password)
    {
        var code = await SendCodeAsync(account, "EmailOrPhoneRegister");
        return await PostAsync("/Account/Register", new() { ["UserAccount"] = account, ["Code"] = code, ["Password"] = password });
    }

    public Task<HttpResponseMessage> LoginAsync(string account, string password)
    {
        return PostAsync("/Account/Login", new() { ["UserAccount"] = account, ["Password"] = password });
    }

    public Task<HttpResponseMessage> LogoutAsync(string returnUrl = null)
    {
        var form = new Dictionary<string, string>();
        if (returnUrl != null) form["ReturnUrl"] = returnUrl;
        return PostAsync("/Account/Logout", form, "/Account/Logout");
    }

    public Task<HttpResponseMessage> VerifyAsync(int type, int way, string code = null, string password = null)
    {
        // The same form serves both ways; whichever of code and password is not given is posted as
        // well.
        return PostAsync($"/Manage/Credential?type={type}", new() { ["Type"] = type.ToString(), ["Way"] = way.ToString(), ["Code"] = code, ["Password"] = password });
    }

    /// <summary>
    /// Starts at a page that challenges the provider, fills in the provider's form and returns its callback's redirect.
    /// </summary>
    public async Task<HttpResponseMessage> ExternalSignInAsync(string challengePath, string id, string name = "", string email = "")
    {
        // The challenge page is expected to return the provider's HTML form. The first action
        // attribute and the state field are taken from it.
        var form = await Client.GetStringAsync(challengePath);
        var action = Regex.Match(form, "action=\"([^\"]*)\"").Groups[1].Value;
        var state = Regex.Match(form, "name=\"state\" value=\"([^\"]*)\"").Groups[1].Value;
        // The callback's response is returned unfollowed, so callers decide whether to follow its
        // redirect.
        return await Client.PostAsync(action, new FormUrlEncodedContent(new Dictionary<string, string> { ["state"] = state, ["id"] = id, ["name"] = name, ["email"] = email }));
    }

    /// <summary>
    /// Returns the script's text, in which tests look for fragments such as "UserName" and
    /// "IsAuthenticated".
    /// </summary>
    public async Task<string> JsAccountAsync() => await Client.GetStringAsync("/js/account");
}
