using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Options;
using PelroTro.Diagnostics.Events;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Privileged;

namespace PelroTro.Windows.Diagnostics;

/// <summary>
/// Start-up events for the diagnostic queue. No host exists yet when start-up fails, so the queue
/// is made here from the role's default paths.
/// </summary>
public static class StartupFailureReporter
{
    public static Task QueueAsync(PrivilegedRole role, Exception exception) =>
        Task.Run(() => CreateSink(role).Track(
            "startup.failed",
            exception.Message,
            "critical",
            Name(role),
            errorType: exception.GetType().Name,
            technical: new Dictionary<string, object?> { ["exception"] = exception.ToString() }));

    /// <summary>ContentRendered comes once, after the first frame: the moment the start is really over.</summary>
    public static void ObserveMainWindow(Window window, PrivilegedRole role) =>
        window.ContentRendered += (_, _) => CreateSink(role).Track("ui.main-window-rendered", "Main window rendered", "info", Name(role));

    private static string Name(PrivilegedRole role) => role.ToString().ToLowerInvariant();

    private static DiagnosticEventSink CreateSink(PrivilegedRole role) => new(
        new LocalDiagnosticQueue(new RuntimePathBuilder(), Options.Create(new RuntimePathsOptions { DiagnosticRole = Name(role) })),
        new DiagnosticAppRun(),
        Name(role));
}
