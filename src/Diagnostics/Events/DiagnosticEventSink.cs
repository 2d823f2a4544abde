using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using PelroTro.Diagnostics.Runtime;

namespace PelroTro.Diagnostics.Events;

/// <summary>One run of the program: every event of the run carries its id and start time.</summary>
public sealed class DiagnosticAppRun
{
    public Guid RunId { get; } = Guid.NewGuid();
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
}

public sealed record DiagnosticEventRecord(
    Guid EventId,
    DateTimeOffset OccurredAt,
    Guid RunId,
    DateTimeOffset RunStartedAt,
    string App,
    string EventType,
    string Message,
    string Severity,
    string Role,
    string? ErrorType,
    IReadOnlyDictionary<string, object?>? Technical);

public interface ILocalDiagnosticQueue
{
    void Enqueue(DiagnosticEventRecord diagnosticEvent);
}

/// <summary>
/// Keeps events on disk, one JSON line each, in the role's diagnostics folder, so they survive a
/// crash or a missing network; sending them on is the upload worker's part.
/// </summary>
public sealed class LocalDiagnosticQueue : ILocalDiagnosticQueue
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly string _path;

    public LocalDiagnosticQueue(RuntimePathBuilder paths, IOptions<RuntimePathsOptions> options)
    {
        var directory = paths.Build(options.Value).DiagnosticsDirectory;
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "events.jsonl");
    }

    public void Enqueue(DiagnosticEventRecord diagnosticEvent)
    {
        var line = JsonSerializer.Serialize(diagnosticEvent, Json) + Environment.NewLine;
        lock (_gate)
        {
            File.AppendAllText(_path, line);
        }
    }
}

public interface IDiagnosticEventSink
{
    void Track(
        string eventType,
        string message,
        string severity,
        string role,
        string? errorType = null,
        IReadOnlyDictionary<string, object?>? technical = null);
}

/// <summary>Stamps each event with the run and the program that recorded it, then queues it.</summary>
public sealed class DiagnosticEventSink(ILocalDiagnosticQueue queue, DiagnosticAppRun run, string app) : IDiagnosticEventSink
{
    public void Track(
        string eventType,
        string message,
        string severity,
        string role,
        string? errorType = null,
        IReadOnlyDictionary<string, object?>? technical = null) =>
        queue.Enqueue(new DiagnosticEventRecord(
            Guid.NewGuid(), DateTimeOffset.UtcNow, run.RunId, run.StartedAt, app, eventType, message, severity, role, errorType, technical));
}

public static class SessionDiagnosticsServiceCollectionExtensions
{
    /// <summary>Registers the event sink of the program named by <paramref name="app"/>; the run and the queue are registered by the start.</summary>
    public static IServiceCollection AddSessionDiagnostics(this IServiceCollection services, string app) =>
        services.AddSingleton<IDiagnosticEventSink>(provider => new DiagnosticEventSink(
            provider.GetRequiredService<ILocalDiagnosticQueue>(), provider.GetRequiredService<DiagnosticAppRun>(), app));
}
