using System;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace PelroTro.Diagnostics.Diagnostics;

/// <summary>
/// Writes the steps of one operation as structured log entries. Each entry has its own event id
/// and carries the operation, the current user action and the session, so every entry that one
/// click caused can be found together, across async calls.
/// </summary>
public sealed class OperationTrace : IDisposable
{
    private sealed record UserAction(string Id, string Origin);

    private sealed class ActionRestore(UserAction? previous) : IDisposable
    {
        public void Dispose() => CurrentAction.Value = previous;
    }

    // AsyncLocal so the action flows into awaited calls and never leaks into unrelated work.
    private static readonly AsyncLocal<UserAction?> CurrentAction = new();

    private readonly ILogger _logger;
    private readonly string _operation;
    private readonly string? _sessionId;

    public OperationTrace(ILogger logger, string operation, string? sessionId = null)
    {
        _logger = logger;
        _operation = operation;
        _sessionId = sessionId;
    }

    /// <summary>The event id of the first failure, for later events that refer to it.</summary>
    public string? FirstFailureEventId { get; private set; }

    /// <summary>Makes the given action current until the returned scope is disposed, then restores the one before.</summary>
    public static IDisposable BeginAction(string actionId, string origin)
    {
        var restore = new ActionRestore(CurrentAction.Value);
        CurrentAction.Value = new UserAction(actionId, origin);
        return restore;
    }

    public void Event(string name, object? data) => Write(LogLevel.Information, name, data, null);

    public void Stage(string stage) => Write(LogLevel.Information, "stage.started", new { stage }, null);

    public void Succeeded(string stage) => Write(LogLevel.Information, "stage.succeeded", new { stage }, null);

    public void Fail(Exception exception)
    {
        var eventId = Write(LogLevel.Error, "operation.failed", new { exceptionType = exception.GetType().FullName }, exception);
        FirstFailureEventId ??= eventId;
    }

    public void Dispose() => Write(LogLevel.Debug, "operation.ended", new { failed = FirstFailureEventId is not null }, null);

    private string Write(LogLevel level, string name, object? data, Exception? exception)
    {
        var eventId = Guid.NewGuid().ToString("N");
        var action = CurrentAction.Value;
        _logger.Log(
            level,
            exception,
            "{TraceEvent} operation={Operation} event={TraceEventId} action={ActionId} origin={ActionOrigin} session={SessionId} {TraceData}",
            name, _operation, eventId, action?.Id, action?.Origin, _sessionId, data);
        return eventId;
    }
}
