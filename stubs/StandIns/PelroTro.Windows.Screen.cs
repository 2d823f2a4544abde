// Stand-in for the screen sharing worker. It keeps only the capability switch that the main
// window's permission sets.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Windows.Screen;

public sealed class GatewayScreenWorker : BackgroundService
{
    public bool Allowed { get; set; }
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
