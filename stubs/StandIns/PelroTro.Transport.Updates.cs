// Stand-in for downloading, checking and installing updates: no update is ever prepared.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using PelroTro.Privileged;

namespace PelroTro.Transport.Updates;

public interface IUpdateStatusStore
{
    string? PreparedVersion { get; }
}

public sealed class UpdateStatusStore : IUpdateStatusStore
{
    public string? PreparedVersion => null;
}

public interface IUpdatePackageService;

public sealed class UpdatePackageService : IUpdatePackageService;

public interface IUpdateRestartContext;

public interface IUpdateInstallerService;

public sealed class UpdateInstallerService : IUpdateInstallerService;

public interface ITestUpdateInstallationAuthorizer;

public sealed class TestUpdateInstallationAuthorizer : ITestUpdateInstallationAuthorizer;

public interface IUpdateApplicationLifetime;

public interface IApplicationRestartService;

public interface IDesktopServiceUpdate;

public sealed record DesktopServiceUpdate(PrivilegedRole Role) : IDesktopServiceUpdate;

public sealed class UpdateArtifactMaintenanceWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }

public sealed class UpdateCheckWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }

public sealed class AutomaticUpdateInstallWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }
