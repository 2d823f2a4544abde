/*
 * Links this device to an account in two steps. InspectAsync sends the code and returns the
 * account name and device id it targets, then ApproveAsync sends the code with that device id.
 * Both go through the device session, so they carry the device headers and use its fallback
 * addresses. An error status becomes an InvalidOperationException carrying the server's or the
 * given message.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PelroTro.Transport.Cloud;

public sealed record AccountDeviceLinkTarget(string AccountName, string DeviceId);

/// <summary>Links this device to the account that issued a code on the site; owns its HttpClient.</summary>
public sealed class AccountDeviceLinkClient(HttpClient http, DesktopDeviceSession session) : IDisposable
{
    public async Task<AccountDeviceLinkTarget> InspectAsync(string code, CancellationToken cancellationToken) =>
        await CloudResponse.ReadAsync<AccountDeviceLinkTarget>(
            await session.SendAsync(http, HttpMethod.Post, "api/device-links/inspect", new { code }, null, cancellationToken),
            "Код привязки не принят.",
            cancellationToken);

    public async Task ApproveAsync(string code, AccountDeviceLinkTarget target, CancellationToken cancellationToken)
    {
        using var response = await session.SendAsync(
            http, HttpMethod.Post, "api/device-links/approve", new { code, target.DeviceId }, null, cancellationToken);
        await CloudResponse.EnsureSuccessAsync(response, "Сервер не подтвердил привязку.", cancellationToken);
    }

    public void Dispose() => http.Dispose();
}
