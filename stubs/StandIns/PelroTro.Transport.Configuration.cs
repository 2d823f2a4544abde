// Stand-in for the server catalog, health probing and endpoint failover: the configured server is
// the only one.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;

namespace PelroTro.Transport.Configuration;

public interface IServerCatalogResolver;

public sealed class ServerCatalogResolver : IServerCatalogResolver;

public sealed class ServerConnectionPostConfigure : IPostConfigureOptions<ServerConnectionOptions>
{
    public void PostConfigure(string? name, ServerConnectionOptions options) { }
}

public interface IServerHealthProbe;

public sealed class HttpServerHealthProbe : IServerHealthProbe;

public sealed class ServerEndpointRecoveryWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }
