using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Cloud;
using PelroTro.Transport.Configuration;
using Xunit;

namespace PelroTro.Tests;

/// <summary>The stand-in server on a free loopback port, with its own test account and a short browser sign-in.</summary>
public sealed class StandInServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Null until xUnit calls InitializeAsync, which it does before any test of the class runs.
    /// </summary>
    public WebApplication Server { get; private set; } = null!;
    public Uri BaseAddress { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. The three-second browser sign-in expiry with 50 ms
        // polling keeps the expiry case in the browser test to about three seconds. The Accounts
        // keys define the single account "tester" with its password, display name and level, which
        // the tests assert against.
        Server = StandInServer.StandInServer.Build([
            "--urls", "http://127.0.0.1:0",
            "--BrowserLogin:ExpirySeconds=3", "--BrowserLogin:PollIntervalMs=50",
            "--Accounts:tester:Password=tester-password", "--Accounts:tester:DisplayName=Анна Смирнова", "--Accounts:tester:Level=Full"]);
        await Server.StartAsync();
        // After StartAsync, Urls holds the address actually bound, so the OS-chosen port appears
        // here, and Single throws if more than one address is bound. The trailing slash makes
        // relative paths such as "api/gateway/owner" resolve under the base instead of replacing
        // its last segment.
        BaseAddress = new Uri(Server.Urls.Single() + "/");
    }

    /// <summary>
    /// Stops the server once every test in the class has finished.
    /// </summary>
    public async Task DisposeAsync() => await Server.DisposeAsync();
}

public sealed class AccountTests(StandInServerFixture server) : IClassFixture<StandInServerFixture>
{
    private string Origin => server.BaseAddress.GetLeftPart(UriPartial.Authority);

    // Built as the start builds them: one device session per device, handed to the ownership client.
    private GatewayOwnershipClient Ownership(bool enabled, string deviceId) => new(
        new ServerHttpClientFactory(),
        new ServerConnectionOptions { ServerBaseUrl = server.BaseAddress.ToString(), HttpTimeoutMs = 5000 },
        new AccessLevelOptions { Enabled = enabled },
        new DesktopDeviceSession(server.BaseAddress, deviceId, ["gateway"], () => "secret-of-" + deviceId, insecureHttpOrigin: Origin));

    // Built as GatewayOwnerWindow builds it.
    private EngineerCloudService Account(TransientEngineerAccountTokenStore tokens) => new(
        server.BaseAddress,
        tokens,
        webSiteOrigin: Origin,
        endpoints: new ServerEndpointSelector(Options.Create(new ServerConnectionOptions { ServerBaseUrl = server.BaseAddress.ToString() })));

    /// <summary>
    /// "N" formats the Guid as 32 hex digits without hyphens.
    /// </summary>
    private static string NewDeviceId() => Guid.NewGuid().ToString("N");

    [Fact]
    public async Task PasswordSignInBindsTheOwnerAndAWrongPasswordIsRefused()
    {
        var ownership = Ownership(enabled: true, NewDeviceId());
        var tokens = new TransientEngineerAccountTokenStore();
        using var account = Account(tokens);
        // A device that has never been bound has no owner, so the call gives null.
        Assert.Null(await ownership.GetOwnerAsync(CancellationToken.None));

        var registering = false;
        // The fourth argument is the sign-in step the registration runs; the fifth is a callback,
        // and the assert below checks that it ran.
        var result = await GatewayAccountRegistration.AuthenticateAndBindAsync(
            ownership, account, tokens, token => account.LoginAsync("tester", "tester-password", token), () => registering = true, CancellationToken.None);

        Assert.True(registering);
        Assert.Equal(("tester", "Анна Смирнова"), (result.Login, result.DisplayName));
        // The third field is a status text; with ownership enabled it differs from the one the
        // next test gets with ownership off.
        Assert.Equal(new GatewayOwnerStatus("Анна Смирнова", "Full", "Владелец подтверждён"), result.Owner);
        // Reading the owner again from the server gives the same status, so the binding was stored
        // by the server and not only returned.
        Assert.Equal(result.Owner, await ownership.GetOwnerAsync(CancellationToken.None));

        // The same flow with a wrong password surfaces as InvalidOperationException carrying the
        // user-facing message checked below.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => GatewayAccountRegistration.AuthenticateAndBindAsync(
            ownership, account, tokens, token => account.LoginAsync("tester", "wrong", token), () => { }, CancellationToken.None));
        Assert.Equal("Неверный логин или пароль.", refused.Message);
    }

    [Fact]
    public async Task WithoutOwnershipTheClientIsRegisteredInTheAccountsComputers()
    {
        var ownership = Ownership(enabled: false, NewDeviceId());
        var tokens = new TransientEngineerAccountTokenStore();
        using var account = Account(tokens);
        await account.LoginAsync("tester", "tester-password", CancellationToken.None);

        // LoginAsync has placed the access token in the store; BindAsync is then called directly,
        // without AuthenticateAndBindAsync.
        var status = await ownership.BindAsync(tokens.AccessToken!, CancellationToken.None);

        Assert.Equal(new GatewayOwnerStatus("Анна Смирнова", "Full", "Компьютер подключён к аккаунту"), status);
    }

    [Fact]
    public async Task BrowserSignInBindsOnceApprovedOnTheSiteAndExpiresOtherwise()
    {
        var ownership = Ownership(enabled: true, NewDeviceId());
        var tokens = new TransientEngineerAccountTokenStore();
        using var account = Account(tokens);
        // A separate HttpClient plays the browser, so it shares no state with the account
        // service's own client.
        using var browser = new HttpClient();

        // What a person does on the page that the program opens: signs in, which approves it.
        async Task SignInOnSite(Uri page, CancellationToken token)
        {
            Assert.Contains("<form", await browser.GetStringAsync(page, token));
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["login"] = "tester", ["password"] = "tester-password" });
            Assert.Contains("Вход подтверждён", await (await browser.PostAsync(page, form, token)).Content.ReadAsStringAsync(token));
        }
        // LoginWithBrowserAsync hands SignInOnSite the page to open and, after the form is posted,
        // finds the sign-in approved.
        var result = await GatewayAccountRegistration.AuthenticateAndBindAsync(
            ownership, account, tokens, token => account.LoginWithBrowserAsync(SignInOnSite, "gateway", token), () => { }, CancellationToken.None);
        Assert.Equal("Анна Смирнова", result.Owner.AccountName);

        // The delegate does nothing, so nobody approves the sign-in and, after the fixture's
        // three-second expiry, the login ends in TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() =>
            account.LoginWithBrowserAsync((_, _) => Task.CompletedTask, "gateway", CancellationToken.None));
    }

    [Fact]
    public async Task DeviceLinkCodeIsInspectedApprovedAndThenRefused()
    {
        var deviceId = NewDeviceId();
        var ownership = Ownership(enabled: false, deviceId);
        // With ownership enabled no link client is offered; only the client built with ownership
        // off, below, has one.
        Assert.Null(Ownership(enabled: true, deviceId).CreateDeviceLinkClient());
        using var link = ownership.CreateDeviceLinkClient()!;
        // The engineer asks the site for a code while signed in.
        var tokens = new TransientEngineerAccountTokenStore();
        // The service is disposed right after signing in, yet the token store it filled is still
        // read below for the bearer header.
        using (var account = Account(tokens))
        {
            await account.LoginAsync("tester", "tester-password", CancellationToken.None);
        }
        using var site = new HttpClient();
        using var issue = new HttpRequestMessage(HttpMethod.Post, new Uri(server.BaseAddress, "api/engineer/device-link-codes"));
        issue.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.AccessToken);
        // The endpoint answers with a JSON object; only its "code" member is used.
        var code = (await (await site.SendAsync(issue)).Content.ReadFromJsonAsync<Dictionary<string, string>>())!["code"];

        // Inspecting names the account the code belongs to and this device, before anything is
        // approved.
        var target = await link.InspectAsync(code, CancellationToken.None);
        Assert.Equal(new AccountDeviceLinkTarget("Анна Смирнова", deviceId), target);
        // Approving the code binds the device to that account, which GetOwnerAsync then shows.
        await link.ApproveAsync(code, target, CancellationToken.None);
        Assert.Equal("Анна Смирнова", (await ownership.GetOwnerAsync(CancellationToken.None))?.AccountName);

        // A code works once: after approval, inspecting it again throws with a message saying it
        // was already used.
        var used = await Assert.ThrowsAsync<InvalidOperationException>(() => link.InspectAsync(code, CancellationToken.None));
        Assert.Contains("уже использован", used.Message);
    }

    [Fact]
    public async Task DeviceSessionSendsCredentialsOnlyToTheAllowedHttpOriginAndFallsBackWhenRefused()
    {
        using var http = new HttpClient();
        // Same server, but not the exact origin that the settings allow over plain http.
        var otherOrigin = new DesktopDeviceSession(
            new Uri($"http://localhost:{server.BaseAddress.Port}/"), NewDeviceId(), ["gateway"], () => "secret", insecureHttpOrigin: Origin);
        // A plain-http base whose origin is not the allowed one makes SendAsync throw
        // InvalidOperationException instead of returning the server's response.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            otherOrigin.SendAsync(http, HttpMethod.Get, "api/gateway/owner", null, null, CancellationToken.None));

        // Binding port 0 and stopping the listener yields a loopback port with nothing listening,
        // so connecting to it is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The primary address points at the closed port, and the fixture's server is given as the
        // only fallback address.
        var failover = new DesktopDeviceSession(
            new Uri($"https://127.0.0.1:{closedPort}/"), NewDeviceId(), ["gateway"], () => "secret", insecureHttpOrigin: Origin, fallbackBaseAddresses: [server.BaseAddress]);
        using var response = await failover.SendAsync(http, HttpMethod.Get, "api/gateway/owner", null, null, CancellationToken.None);
        // NoContent is the owner endpoint's answer for a fresh device; getting it shows the
        // request reached the fallback server.
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
    }

    [Fact]
    public async Task ForgotPasswordOpensTheSitesRecoveryPage()
    {
        using var account = Account(new TransientEngineerAccountTokenStore());
        using var browser = new HttpClient();

        // With forgotPassword set, the account website address points at the site's recovery page.
        var page = account.GetAccountWebsiteUri(forgotPassword: true);

        Assert.Equal(new Uri(Origin + "/forgot-password"), page);
        Assert.Contains("Восстановление пароля", await browser.GetStringAsync(page));
    }
}
