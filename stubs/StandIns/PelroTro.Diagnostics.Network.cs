// Stand-in for the start-up network checks and LAN probing.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Diagnostics.Network;

public sealed class StartupNetworkDiagnosticsWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }

public interface ILanProbeService;

public sealed class LanProbeService : ILanProbeService;
