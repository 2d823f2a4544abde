using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Cloud;

/// <summary>The account this device is bound to, as the account window shows it.</summary>
public sealed record GatewayOwnerStatus(string? AccountName, string Level, string Status);

public sealed class GatewayOwnershipClient
{
    private readonly IServerHttpClientFactory _httpFactory;
    private readonly AccessLevelOptions _access;
    private readonly DesktopDeviceSession _session;
    private readonly TimeSpan _timeout;
    private readonly HttpClient _http;

    public GatewayOwnershipClient(
        IServerHttpClientFactory httpFactory,
        ServerConnectionOptions server,
        AccessLevelOptions access,
        DesktopDeviceSession session)
    {
        _httpFactory = httpFactory;
        _access = access;
        _session = session;
        // The same bounds as the start's shared HttpClient.
        _timeout = TimeSpan.FromMilliseconds(Math.Clamp(server.HttpTimeoutMs, 1000, 30000));
        _http = httpFactory.Create(_timeout);
    }

    /// <summary>Gateway ownership: on, this gateway gets an owner; off, it is a Client registered in an account.</summary>
    public bool Enabled => _access.Enabled;

    /// <summary>Null when this device is bound to no account.</summary>
    public async Task<GatewayOwnerStatus?> GetOwnerAsync(CancellationToken cancellationToken)
    {
        var response = await _session.SendAsync(_http, HttpMethod.Get, "api/gateway/owner", null, null, cancellationToken);
        return response.StatusCode == HttpStatusCode.NoContent
            ? null
            : await CloudResponse.ReadAsync<GatewayOwnerStatus>(response, "Сервер не сообщил владельца.", cancellationToken);
    }

    public async Task<GatewayOwnerStatus> BindAsync(string engineerAccessToken, CancellationToken cancellationToken)
    {
        var response = await _session.SendAsync(
            _http,
            HttpMethod.Post,
            Enabled ? "api/gateway/owner" : "api/account/computers",
            null,
            engineerAccessToken,
            cancellationToken);
        return await CloudResponse.ReadAsync<GatewayOwnerStatus>(response, "Сервер не подтвердил привязку к аккаунту.", cancellationToken);
    }

    /// <summary>
    /// Linking by code is the Client's way into an account; a gateway gets its owner through
    /// <see cref="BindAsync"/>, so it has no device-link client and the window hides pairing.
    /// </summary>
    public AccountDeviceLinkClient? CreateDeviceLinkClient() =>
        Enabled ? null : new AccountDeviceLinkClient(_httpFactory.Create(_timeout), _session);
}
