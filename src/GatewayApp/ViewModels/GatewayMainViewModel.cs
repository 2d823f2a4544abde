/*
 * Presents the gateway's state to the main window: the bound account, the prepared update version
 * and the connected engineers, which are read from stores. It also has three permission switches
 * that read and write the RDP, SFTP and screen workers directly. A switch change goes through
 * GatewayPermissionCommandDiagnostics.Apply, which receives the capability name, whether the
 * worker exists, delegates to read and set its flag, a callback that puts the error message into
 * PermissionFailure, and one that raises the property change. Refresh re-announces the
 * store-backed properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using PelroTro.Diagnostics.Events;
using PelroTro.Transport.Rdp;
using PelroTro.Transport.Sessions;
using PelroTro.Transport.Sftp;
using PelroTro.Transport.Updates;
using PelroTro.Windows.Screen;

namespace PelroTro.GatewayApp.ViewModels;

public sealed partial class GatewayMainViewModel : ObservableObject
{
    private readonly ILogger<GatewayMainViewModel> _logger;
    private readonly IIncomingEngineerActivityStore _engineers;
    private readonly IUpdateStatusStore _updates;
    private readonly IDiagnosticEventSink _diagnostics;
    private readonly GatewayRdpWorker _rdp;
    private readonly GatewaySftpWorker _sftp;
    private readonly GatewayScreenWorker? _screen;

    [ObservableProperty]
    private string _accountName = "…";

    /// <summary>
    /// Holds the message of the last failed switch change; SetPermission clears it before each
    /// attempt, so an old error does not stay next to a later try.
    /// </summary>
    [ObservableProperty]
    private string? _permissionFailure;

    // The screen worker is registered only with the screen capability, so it may be missing; its
    // permission is then rejected as worker-unavailable instead of failing the window.
    public GatewayMainViewModel(
        ILogger<GatewayMainViewModel> logger,
        IIncomingEngineerActivityStore engineers,
        IUpdateStatusStore updates,
        IDiagnosticEventSink diagnostics,
        GatewayRdpWorker rdp,
        GatewaySftpWorker sftp,
        GatewayScreenWorker? screen = null)
    {
        (_logger, _engineers, _updates, _diagnostics) = (logger, engineers, updates, diagnostics);
        (_rdp, _sftp, _screen) = (rdp, sftp, screen);
    }

    public string? PreparedVersion => _updates.PreparedVersion;

    /// <summary>
    /// Built afresh on each read from the store's current engineers; for device id ABC the identity
    /// suffix becomes " · устройство ABC".
    /// </summary>
    public IReadOnlyList<ConnectedEngineerPresentation> ConnectedEngineers => _engineers.Current
        .Select(engineer => new ConnectedEngineerPresentation(
            engineer.SessionId,
            engineer.DeviceId,
            engineer.Name,
            engineer.Level,
            SummarySuffix: " подключён",
            IdentityPrefix: "Инженер ",
            IdentitySuffix: $" · устройство {engineer.DeviceId}"))
        .ToList();

    public bool RdpAllowed
    {
        get => _rdp.Allowed;
        set => SetPermission("rdp", value, true, () => _rdp.Allowed, () => _rdp.Allowed = value, nameof(RdpAllowed));
    }

    public bool SftpAllowed
    {
        get => _sftp.Allowed;
        set => SetPermission("sftp", value, true, () => _sftp.Allowed, () => _sftp.Allowed = value, nameof(SftpAllowed));
    }

    public bool ScreenAllowed
    {
        get => _screen?.Allowed ?? false;
        // Without a screen worker the switch reads false, Apply is told the worker is unavailable,
        // and the read delegate yields null.
        set => SetPermission("screen", value, _screen is not null, () => _screen?.Allowed, () => _screen!.Allowed = value, nameof(ScreenAllowed));
    }

    /// <summary>The stores have no change events, so the window asks again each time it is shown.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(PreparedVersion));
        OnPropertyChanged(nameof(ConnectedEngineers));
    }

    /// <summary>Records who is still connected when the program closes.</summary>
    public void QueueActiveSessionDiagnostics()
    {
        // Queues one event per engineer still listed; with nobody connected, nothing is queued.
        foreach (var engineer in _engineers.Current)
        {
            _diagnostics.Track(
                "session.active-at-exit",
                "Engineer session active when GatewayApp closed",
                "info",
                "gateway",
                technical: new Dictionary<string, object?>
                {
                    ["sessionId"] = engineer.SessionId,
                    ["deviceId"] = engineer.DeviceId,
                    ["level"] = engineer.Level
                });
        }
    }

    /// <summary>
    /// The property name passed on is what notifyProperties raises, so the binding reads the getter
    /// again, and the getter returns the flag the worker holds.
    /// </summary>
    private void SetPermission(string capability, bool requestedAllowed, bool workerAvailable, Func<bool?> readAllowed, Action apply, string propertyName)
    {
        PermissionFailure = null;
        GatewayPermissionCommandDiagnostics.Apply(
            _logger,
            capability,
            requestedAllowed,
            userCommand: true,
            workerAvailable,
            readAllowed,
            apply,
            showFailure: exception => PermissionFailure = exception.Message,
            notifyProperties: () => OnPropertyChanged(propertyName));
    }
}
