// Stand-in for the SFTP tunnel through the server. The worker keeps only the capability switch
// that the main window's permission sets.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Transport.Sftp;

public sealed class SftpTunnelApi;

public interface ISftpHostLauncher;

public sealed class GatewaySftpWorker : BackgroundService
{
    public bool Allowed { get; set; }
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
