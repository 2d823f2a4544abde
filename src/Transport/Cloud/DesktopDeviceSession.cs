using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelroTro.Transport.Cloud;

/// <summary>
/// Sends this device's requests to the server, with its id and secret in headers. The secret is
/// read through <c>getSecret</c> on each request so it is never kept here.
/// </summary>
public sealed class DesktopDeviceSession
{
    private readonly IReadOnlyList<Uri> _baseAddresses;
    private readonly IReadOnlyList<string> _roles;
    private readonly Func<string> _getSecret;
    private readonly string? _insecureHttpOrigin;

    public DesktopDeviceSession(
        Uri baseAddress,
        string deviceId,
        IReadOnlyList<string> roles,
        Func<string> getSecret,
        string? insecureHttpOrigin = null,
        IEnumerable<Uri>? fallbackBaseAddresses = null)
    {
        _baseAddresses = [baseAddress, .. fallbackBaseAddresses ?? []];
        DeviceId = deviceId;
        _roles = roles;
        _getSecret = getSecret;
        _insecureHttpOrigin = insecureHttpOrigin?.TrimEnd('/');
    }

    public string DeviceId { get; }

    /// <summary>
    /// Tries the base address, then each fallback in order, but only when the server could not be
    /// reached: an HTTP error status is an answer and is handed back as it is.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(
        HttpClient http,
        HttpMethod method,
        string relativePath,
        object? body,
        string? engineerAccessToken,
        CancellationToken cancellationToken)
    {
        HttpRequestException? unreachable = null;
        foreach (var baseAddress in _baseAddresses)
        {
            var address = new Uri(baseAddress, relativePath);
            EnsureCredentialsMayGoTo(address);
            var request = new HttpRequestMessage(method, address) { Content = body is null ? null : JsonContent.Create(body) };
            request.Headers.Add("X-Device-Id", DeviceId);
            request.Headers.Add("X-Device-Secret", _getSecret());
            request.Headers.Add("X-Device-Roles", string.Join(',', _roles));
            if (engineerAccessToken is not null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", engineerAccessToken);
            }
            try
            {
                return await http.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException exception)
            {
                unreachable = exception;
            }
        }
        throw unreachable!;
    }

    // The secret identifies the device for good, so plain http is allowed only to the one origin
    // that the settings name (a local or test server), never to whatever a fallback list holds.
    private void EnsureCredentialsMayGoTo(Uri address)
    {
        if (address.Scheme == Uri.UriSchemeHttps) return;
        if (address.Scheme == Uri.UriSchemeHttp &&
            string.Equals(address.GetLeftPart(UriPartial.Authority), _insecureHttpOrigin, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        throw new InvalidOperationException(
            $"Данные устройства не отправляются по незащищённому адресу {address.GetLeftPart(UriPartial.Authority)}.");
    }
}
