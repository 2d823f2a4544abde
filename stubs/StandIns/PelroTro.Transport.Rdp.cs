// Stand-in for the RDP tunnel through the server. The worker keeps only the capability switch
// that the main window's permission sets.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Transport.Rdp;

public sealed class RdpTunnelApi;

public interface IRdpHostProbe;

public sealed class GatewayRdpWorker : BackgroundService
{
    public bool Allowed { get; set; }
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
