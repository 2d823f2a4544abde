// Stand-in for the server's WebSocket connector and the gateway access permits it carries.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Transport.Cloud;

public sealed class DesktopDeviceWebSocketConnector;

public sealed class GatewayAccessPermitStore;

public sealed class GatewayAccessPermitWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }
