// Stand-in for the gateway's saved local settings, runtime configuration, keep-awake and
// transport health: saved settings change nothing here.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;

namespace PelroTro.Transport.Runtime;

public interface IGatewayLocalSettingsStore;

public sealed class GatewayLocalSettingsStore : IGatewayLocalSettingsStore, IPostConfigureOptions<GatewayOptions>
{
    public void PostConfigure(string? name, GatewayOptions options) { }
}

public interface IGatewayRuntimeConfiguration;

public sealed class GatewayRuntimeConfiguration : IGatewayRuntimeConfiguration;

public interface IGatewayKeepAwakeService;

public sealed class GatewayKeepAwakeService : BackgroundService, IGatewayKeepAwakeService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }

public interface INetworkTransportHealthStore;

public sealed class NetworkTransportHealthStore : INetworkTransportHealthStore;
