// Stand-in for the overlay network: packet tunnels to the server and the gateway's LAN packet
// handling, which are not part of these sources.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Transport.Overlay;

public interface IPacketTunnelTransport;

public sealed class HttpPacketTunnelTransport : IPacketTunnelTransport;

public sealed class WebSocketPacketTunnelTransport : IPacketTunnelTransport;

public interface ITunnelAdapter;

public interface IL3PacketAdapter;

public sealed class OverlayPacketOrchestrator;

public sealed class GatewayOverlayPacketPipeline;

public sealed class GatewayOverlayPacketHandler;

public sealed class GatewayOverlayWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }

public interface IGatewayLanPacketHandler;

public sealed class CompositeGatewayLanPacketHandler : IGatewayLanPacketHandler;

public sealed class IcmpGatewayLanPacketHandler;

public sealed class TcpGatewayLanPacketHandler;

public sealed class UdpGatewayLanPacketHandler;
