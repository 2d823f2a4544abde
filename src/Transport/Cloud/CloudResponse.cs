using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PelroTro.Transport.Cloud;

/// <summary>
/// An HTTP error status is the server's answer, not a lost connection, so it becomes an
/// InvalidOperationException with the server's message for the user; HttpRequestException stays
/// reserved for an unreachable server, which the windows report differently.
/// </summary>
internal static class CloudResponse
{
    private sealed record ServerError(string? Error);

    public static async Task EnsureSuccessAsync(HttpResponseMessage response, string fallbackMessage, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        string? message = null;
        try { message = (await response.Content.ReadFromJsonAsync<ServerError>(cancellationToken))?.Error; }
        catch (JsonException) { }
        throw new InvalidOperationException(message ?? fallbackMessage);
    }

    public static async Task<T> ReadAsync<T>(HttpResponseMessage response, string fallbackMessage, CancellationToken cancellationToken)
    {
        using (response)
        {
            await EnsureSuccessAsync(response, fallbackMessage, cancellationToken);
            return (await response.Content.ReadFromJsonAsync<T>(cancellationToken))!;
        }
    }
}
