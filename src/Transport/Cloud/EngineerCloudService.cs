using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Cloud;

public sealed record EngineerProfile(string Login, string? DisplayName);

/// <summary>Signs an engineer in to their PelroTro account; the token goes to the given store only.</summary>
public sealed class EngineerCloudService : IDisposable
{
    private sealed record AccessTokenResponse(string AccessToken);
    private sealed record BrowserLoginStart(string Id, string PagePath, int PollIntervalMs);
    private sealed record BrowserLoginState(string Status, string? AccessToken);

    private readonly Uri _baseAddress;
    private readonly TransientEngineerAccountTokenStore _tokens;
    private readonly string? _webSiteOrigin;
    private readonly IServerEndpointSelector? _endpoints;
    private readonly HttpClient _http = new();

    public EngineerCloudService(
        Uri baseAddress,
        TransientEngineerAccountTokenStore tokens,
        string? webSiteOrigin = null,
        IServerEndpointSelector? endpoints = null)
    {
        _baseAddress = baseAddress;
        _tokens = tokens;
        _webSiteOrigin = webSiteOrigin;
        _endpoints = endpoints;
    }

    // The selector follows the server that is in use now, so it wins over the address given at creation.
    private Uri BaseAddress => _endpoints?.Current ?? _baseAddress;

    public async Task LoginAsync(string login, string password, CancellationToken cancellationToken)
    {
        var response = await _http.PostAsJsonAsync(new Uri(BaseAddress, "api/engineer/login"), new { login, password }, cancellationToken);
        var token = await CloudResponse.ReadAsync<AccessTokenResponse>(response, "Не удалось войти в аккаунт.", cancellationToken);
        _tokens.Set(token.AccessToken);
    }

    /// <summary>
    /// The person signs in on the account site, not in this program; the program only polls the
    /// server until that sign-in is approved or the server lets it expire.
    /// </summary>
    public async Task LoginWithBrowserAsync(Func<Uri, CancellationToken, Task> openBrowser, string purpose, CancellationToken cancellationToken)
    {
        var response = await _http.PostAsJsonAsync(new Uri(BaseAddress, "api/engineer/browser-logins"), new { purpose }, cancellationToken);
        var start = await CloudResponse.ReadAsync<BrowserLoginStart>(response, "Сервер не начал вход через сайт.", cancellationToken);
        await openBrowser(new Uri(GetAccountWebsiteUri(), start.PagePath), cancellationToken);
        while (true)
        {
            await Task.Delay(start.PollIntervalMs, cancellationToken);
            var state = await CloudResponse.ReadAsync<BrowserLoginState>(
                await _http.GetAsync(new Uri(BaseAddress, $"api/engineer/browser-logins/{start.Id}"), cancellationToken),
                "Сервер не сообщил состояние входа.",
                cancellationToken);
            if (state.AccessToken is not null)
            {
                _tokens.Set(state.AccessToken);
                return;
            }
            if (state.Status == "expired")
            {
                throw new TimeoutException("Время ожидания входа через сайт истекло.");
            }
        }
    }

    public async Task<EngineerProfile> GetProfileAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress, "api/engineer/profile"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _tokens.AccessToken);
        return await CloudResponse.ReadAsync<EngineerProfile>(
            await _http.SendAsync(request, cancellationToken), "Не удалось прочитать профиль аккаунта.", cancellationToken);
    }

    /// <summary>The account site: its own origin where one is set, else the server's.</summary>
    public Uri GetAccountWebsiteUri(bool forgotPassword = false) =>
        new(new Uri((_webSiteOrigin ?? BaseAddress.GetLeftPart(UriPartial.Authority)).TrimEnd('/') + "/"),
            forgotPassword ? "forgot-password" : "");

    public void Dispose() => _http.Dispose();
}
