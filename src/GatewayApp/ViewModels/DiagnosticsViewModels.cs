/*
 * Holds a presentation record for a connected engineer, plus a helper that runs a
 * permission-change command with optional tracing. When userCommand is false, no action scope or
 * trace is created, and every trace?. call is skipped. The apply, showFailure and notifyProperties
 * delegates still run as usual. The flow logs the intent with the current value, rejects the
 * command if no worker is available, and otherwise applies it and logs the result. A thrown
 * exception is logged and passed to showFailure. notifyProperties and a final state observation
 * run on every path.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelroTro.Diagnostics.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PelroTro.GatewayApp.ViewModels;

public sealed record ConnectedEngineerPresentation(
    Guid SessionId,
    string DeviceId,
    string Name,
    string Level,
    string SummarySuffix,
    string IdentityPrefix,
    string IdentitySuffix
);

internal static class GatewayPermissionCommandDiagnostics {
    public static void Apply(
        ILogger logger,
        string capability,
        bool requestedAllowed,
        bool userCommand,
        bool workerAvailable,
        Func<bool?> readAllowed,
        Action apply,
        Action<Exception> showFailure,
        Action notifyProperties,
        string? sessionId = null
    ) {
        using IDisposable? action = userCommand
            ? OperationTrace.BeginAction(Guid.NewGuid().ToString("N"), "user")
            : null;
        using OperationTrace? trace = userCommand
            ? new OperationTrace(logger, "gateway.permission", sessionId: sessionId)
            : null;
        // ReadPropertySafely can be called here before its declaration, because C# local functions
        // are visible throughout the enclosing method.
        trace?.Event(
            "command.intent",
            new { command = "permission.set", capability, requestedAllowed, propertyBefore = ReadPropertySafely() }
        );
        // Any exception from readAllowed is logged and becomes null, so a failing read never
        // interrupts the command or its logging.
        bool? ReadPropertySafely() {
            try { return readAllowed(); } catch (Exception exception) {
                trace?.Event("permission.observation-unavailable", new { exceptionType = exception.GetType().FullName });
                return null;
            }
        }
        try {
            // Returning inside the try still runs the finally, so a rejected command still
            // notifies properties and records the observed UI state.
            if (!workerAvailable) {
                trace?.Event("command.rejected", new { command = "permission.set", capability, reason = "worker-unavailable" });
                return;
            }
            trace?.Event("command.accepted", new { command = "permission.set", capability });
            trace?.Stage("permission.apply");
            apply();
            trace?.Succeeded("permission.apply");
            // workerObserved stays null because only the return of apply is known here, not what
            // the worker did.
            trace?.Event(
                "command.result",
                new { command = "permission.set", capability, outcome = "handler-returned", propertyAfter = ReadPropertySafely(), workerObserved = (bool?)null }
            );
        }
        catch (Exception exception) {
            trace?.Fail(exception);
            // With ?., the argument list is evaluated only when trace is non-null, so
            // trace.FirstFailureEventId is read only when a trace exists.
            trace?.Event(
                "command.result",
                new
                {
                    command = "permission.set",
                    capability,
                    outcome = "failed",
                    propertyAfter = ReadPropertySafely(),
                    firstFailureEventId = trace.FirstFailureEventId,
                }
            );
            // If showFailure itself throws, that exception propagates once the finally block has
            // run.
            showFailure(exception);
        }
        finally {
            // The nested finally records ui.state-observed even when notifyProperties throws. That
            // exception then leaves the method.
            try { notifyProperties(); }
            finally {
                trace?.Event(
                    "ui.state-observed",
                    new { command = "permission.set", capability, requestedAllowed, propertyObserved = ReadPropertySafely(), workerStateObserved = workerAvailable }
                );
            }
        }
    }
}
