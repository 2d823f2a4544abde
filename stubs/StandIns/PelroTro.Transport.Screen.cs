// Stand-in for the screen tunnel through the server; it only keeps what the start passes.
using PelroTro.Transport.Cloud;
using PelroTro.Transport.Configuration;

namespace PelroTro.Transport.Screen;

public sealed record ScreenTunnelApi(
    IServerHttpClientFactory HttpClients,
    IServerEndpointSelector Endpoints,
    DesktopDeviceWebSocketConnector WebSockets,
    ScreenHttpCarrier? HttpCarrier);

public sealed class ScreenHttpCarrier
{
    // No screen carrier exists here, so there is never one to make.
    public static ScreenHttpCarrier? TryCreate(string? tlsOrigin, string? insecureHttpOrigin, DesktopDeviceSession session) => null;
}
