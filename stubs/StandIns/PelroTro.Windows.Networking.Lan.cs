// Stand-in for the LAN adapter management of the gateway.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Windows.Networking.Lan;

public interface ILanNetworkCommandRunner;

public sealed class LanNetworkCommandRunner : ILanNetworkCommandRunner;

public sealed class WindowsLanAdapterService;

public interface ILanAdapterService;

public interface IClientLanManagementService;

public sealed class ClientLanManagementService : IClientLanManagementService;

public sealed class LanAdapterLifecycleWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }
