// Stand-in for the privileged Windows service's desktop side and the installer's migration, which
// are not part of these sources: the start runs as a plain desktop program with nothing to migrate.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using PelroTro.Privileged;
using PelroTro.Transport.Overlay;
using PelroTro.Windows.Networking.Lan;
using PelroTro.Windows.Networking.Wintun;
using PelroTro.Windows.Power;

namespace PelroTro.Windows.Privileged;

public enum DesktopLaunch { Run, ShowUi, HandedOff }

public static class PrivilegedStartup
{
    public static Task<DesktopLaunch> PrepareDesktopAsync(PrivilegedRole role, string[] args) => Task.FromResult(DesktopLaunch.Run);
    public static IPrivilegedClient CreateDesktopClient(PrivilegedRole role, DesktopLaunch launch) => new StandInPrivilegedClient();
    public static bool ShouldShowStartupFailure(Exception exception) => true;
}

public static class LocalActionsWindow
{
    public static bool TryShow(PrivilegedRole role) => false;
}

public static class InstallerMigrationBootstrap
{
    public static Task MarkReadyAsync(PrivilegedRole role, string[] args, IPrivilegedClient client) => Task.CompletedTask;
}

public sealed record InstallerMigrationResult(bool Completed, string? Error);

public static class InstallerMigrationCompletion
{
    public static string? Capture(PrivilegedRole role) => null;
    public static Task<InstallerMigrationResult> CompleteAsync(PrivilegedRole role, IPrivilegedClient client) => Task.FromResult(new InstallerMigrationResult(true, null));
}

public sealed class PrivilegedKeepAwakeManager : IWindowsKeepAwakeManager;

public sealed class PrivilegedLanAdapterService : ILanAdapterService;

public sealed class PrivilegedWintunRuntimeProbe : IWintunRuntimeProbe;

public sealed class PrivilegedTunnelAdapter : ITunnelAdapter;
