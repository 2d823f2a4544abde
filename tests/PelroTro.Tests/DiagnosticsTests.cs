/*
 * Tests the gateway's diagnostics: tracing of permission commands, the main view model's
 * permission switches, the rolling file logger, runtime path placement, the queued event file and
 * crash reports. RecordingLogger keeps each log entry's structured key/value pairs, so the tests
 * can check the order of trace events and read their data. xUnit creates a new DiagnosticsTests
 * instance for every test, so each test writes into its own temporary directory, which Dispose
 * deletes afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PelroTro.Diagnostics.Events;
using PelroTro.Diagnostics.Logging;
using PelroTro.Diagnostics.Runtime;
using PelroTro.GatewayApp.ViewModels;
using PelroTro.Transport.Rdp;
using PelroTro.Transport.Sessions;
using PelroTro.Transport.Sftp;
using PelroTro.Transport.Updates;
using PelroTro.Windows.Diagnostics;
using Xunit;

namespace PelroTro.Tests;

/// <summary>Keeps every entry's structured values, as a log store would.</summary>
internal sealed class RecordingLogger : ILogger
{
    /// <summary>
    /// One dictionary per Log call, in call order.
    /// </summary>
    public List<IReadOnlyDictionary<string, object?>> Entries { get; } = [];

    /// <summary>
    /// Assumes every entry carries a "TraceEvent" key; an entry without one makes the dictionary
    /// lookup throw KeyNotFoundException.
    /// </summary>
    public IEnumerable<string> TraceEvents => Entries.Select(entry => (string)entry["TraceEvent"]!);

    /// <summary>
    /// Takes the last entry with that trace event, reads its "TraceData" object and returns the
    /// named public property by reflection. For example, Data("command.result", "outcome") gives
    /// "handler-returned" in the first test. With no matching entry, Last throws
    /// InvalidOperationException; a property that does not exist ends in NullReferenceException.
    /// </summary>
    public object? Data(string traceEvent, string property)
    {
        var data = Entries.Last(entry => (string)entry["TraceEvent"]! == traceEvent)["TraceData"]!;
        return data.GetType().GetProperty(property)!.GetValue(data);
    }

    /// <summary>
    /// Scopes are neither recorded nor given a handle.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level counts as enabled, so nothing is filtered before Log.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    /// <summary>
    /// Keeps only the state's key/value pairs; the message formatter, the exception and the event
    /// id are dropped. State that is not a sequence of such pairs fails the cast with
    /// InvalidCastException.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Entries.Add(((IEnumerable<KeyValuePair<string, object?>>)state!).ToDictionary(pair => pair.Key, pair => pair.Value));
}

public sealed class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// Runs once per test instance, giving each test a fresh directory under the system temp
    /// folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("pelrotro-tests-").FullName;

    /// <summary>
    /// Deletes the directory and everything the test wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Fixes the permission name "rdp", the requested value true and a delegate that returns false;
    /// each test varies only whether the command came from the user, whether the worker is
    /// available, and the three callbacks.
    /// </summary>
    private static void Apply(RecordingLogger logger, bool userCommand, bool workerAvailable, Action apply, Action<Exception> showFailure, Action notify) =>
        GatewayPermissionCommandDiagnostics.Apply(logger, "rdp", true, userCommand, workerAvailable, () => false, apply, showFailure, notify);

    [Fact]
    public void UserPermissionCommandIsTracedUnderOneAction()
    {
        var logger = new RecordingLogger();
        var (applied, notified) = (false, 0);

        Apply(logger, userCommand: true, workerAvailable: true, () => applied = true, exception => throw exception, () => notified++);

        Assert.True(applied);
        Assert.Equal(1, notified);
        // A successful user command logs exactly these seven events, in this order.
        Assert.Equal(
            ["command.intent", "command.accepted", "stage.started", "stage.succeeded", "command.result", "ui.state-observed", "operation.ended"],
            logger.TraceEvents);
        // Every entry carries the same non-null ActionId, which ties the seven events to one
        // action.
        Assert.NotNull(Assert.Single(logger.Entries.Select(entry => entry["ActionId"]).Distinct()));
        // The outcome comes from the TraceData of the last "command.result" entry.
        Assert.Equal("handler-returned", logger.Data("command.result", "outcome"));
    }

    [Fact]
    public void UnavailableWorkerIsRejectedWithoutApplyingButStillNotifies()
    {
        var logger = new RecordingLogger();
        var (applied, notified) = (false, 0);

        // With no worker the apply callback is never run, yet notify is still called once.
        Apply(logger, userCommand: true, workerAvailable: false, () => applied = true, exception => throw exception, () => notified++);

        Assert.False(applied);
        Assert.Equal(1, notified);
        Assert.Equal(["command.intent", "command.rejected", "ui.state-observed", "operation.ended"], logger.TraceEvents);
        // The rejection reason is stored as the "reason" property of that entry's TraceData.
        Assert.Equal("worker-unavailable", logger.Data("command.rejected", "reason"));
    }

    [Fact]
    public void FailedApplyIsShownAndItsResultNamesTheFirstFailure()
    {
        var logger = new RecordingLogger();
        var failure = new InvalidOperationException("worker refused");
        Exception? shown = null;

        // The apply callback throws; the showFailure callback records what it receives instead of
        // rethrowing.
        Apply(logger, userCommand: true, workerAvailable: true, () => throw failure, exception => shown = exception, () => { });

        // The exact instance thrown by apply reaches showFailure, not a wrapper.
        Assert.Same(failure, shown);
        // Single also asserts that exactly one "operation.failed" entry was logged.
        var failedEventId = logger.Entries.Single(entry => (string)entry["TraceEvent"]! == "operation.failed")["TraceEventId"];
        // The result entry points back to that failure through the failure entry's own
        // TraceEventId.
        Assert.Equal(failedEventId, logger.Data("command.result", "firstFailureEventId"));
    }

    [Fact]
    public void ProgramCommandAppliesWithoutTracing()
    {
        var logger = new RecordingLogger();
        var (applied, notified) = (false, 0);

        Apply(logger, userCommand: false, workerAvailable: true, () => applied = true, exception => throw exception, () => notified++);

        Assert.True(applied);
        Assert.Equal(1, notified);
        // A command that did not come from the user still applies and notifies, but logs no entry
        // at all.
        Assert.Empty(logger.Entries);
    }

    [Fact]
    public void MainViewModelSetsPermissionsOnItsWorkersAndRejectsAMissingScreenWorker()
    {
        var rdp = new GatewayRdpWorker();
        // The sink's queue is rooted in this test's directory, so anything it writes stays under
        // _root.
        var sink = new DiagnosticEventSink(new LocalDiagnosticQueue(new RuntimePathBuilder(), Microsoft.Extensions.Options.Options.Create(new RuntimePathsOptions { RootDirectory = _root })), new DiagnosticAppRun(), "gateway");
        // The view model gets RDP and SFTP workers but no screen worker.
        var viewModel = new GatewayMainViewModel(
            NullLogger<GatewayMainViewModel>.Instance, new IncomingEngineerActivityStore(), new UpdateStatusStore(), sink, rdp, new GatewaySftpWorker());
        var changed = new List<string?>();
        viewModel.PropertyChanged += (_, args) => changed.Add(args.PropertyName);

        viewModel.RdpAllowed = true;
        viewModel.ScreenAllowed = true;

        // Setting RdpAllowed on the view model reaches the worker's Allowed switch.
        Assert.True(rdp.Allowed);
        // With no screen worker the request is refused: the property reads false again and
        // PropertyChanged is still raised for it.
        Assert.False(viewModel.ScreenAllowed);
        Assert.Contains(nameof(GatewayMainViewModel.ScreenAllowed), changed);
    }

    [Fact]
    public void FileLoggerKeepsItsLevelRollsOverAndTrimsOldFiles()
    {
        string OldFile(string name, int bytes, int daysAgo)
        {
            var path = Path.Combine(_root, name);
            File.WriteAllText(path, new string('x', bytes));
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
            return path;
        }
        // Thirty days old, past the seven-day retention, so maintenance deletes it.
        var pastRetention = OldFile("client-20000101.log", 10, daysAgo: 30);
        // The two 600-byte files together exceed the 1000-byte total cap, so the older of them is
        // removed and the newer one kept.
        var oldest = OldFile("client-20000102.log", 600, daysAgo: 2);
        var newer = OldFile("client-20000103.log", 600, daysAgo: 1);

        // Level Warning drops information entries; the 200-byte file limit forces rollover; the
        // "123 456 789" argument becomes each file's header line. Leaving the using block closes
        // the logger before the asserts read its files.
        using (var factory = LoggerFactory.Create(logging => logging.AddPelroTroFile(
            "client", _root, LogLevel.Warning, "123 456 789", retentionDays: 7, maxFileSizeBytes: 200, maxTotalSizeBytes: 1000, maintenanceIntervalMinutes: 60)))
        {
            var logger = factory.CreateLogger("Test");
            logger.LogInformation("below the level");
            // Six warnings of this size cannot fit in one 200-byte file, so today's log rolls over
            // into more files.
            for (var index = 0; index < 6; index++) logger.LogWarning("entry {Index}", index);
        }

        Assert.False(File.Exists(pastRetention));
        Assert.False(File.Exists(oldest));
        Assert.True(File.Exists(newer));
        // The wildcard after the local date matches both today's first file and the files rolled
        // over from it.
        var today = Directory.GetFiles(_root, $"client-{DateTime.Now:yyyyMMdd}*.log");
        Assert.True(today.Length > 1);
        // The header line starts every file, rolled-over ones included.
        Assert.All(today, path => Assert.Equal("# PelroTro device 123 456 789", File.ReadLines(path).First()));
        var written = string.Concat(today.Select(File.ReadAllText));
        Assert.DoesNotContain("below the level", written);
        Assert.Contains("entry 5", written);
    }

    [Fact]
    public void RuntimePathsPlaceTheLogDirectoryByItsKind()
    {
        var builder = new RuntimePathBuilder();
        RuntimePaths Build(string? logDirectory) =>
            builder.Build(new RuntimePathsOptions { RootDirectory = _root, DiagnosticRole = "gateway", LogDirectory = logDirectory });
        var elsewhere = Path.Combine(_root, "elsewhere");

        // With no LogDirectory the logs go to "logs" under the role's folder in the root.
        Assert.Equal(Path.Combine(_root, "gateway", "logs"), Build(null).LogDirectory);
        // A relative LogDirectory is placed under the role's folder.
        Assert.Equal(Path.Combine(_root, "gateway", "mine"), Build("mine").LogDirectory);
        // A rooted path is used as given.
        Assert.Equal(elsewhere, Build(elsewhere).LogDirectory);
    }

    [Fact]
    public void TrackedEventIsQueuedAsOneLineWithItsRun()
    {
        // Registered as the start registers them.
        var services = new ServiceCollection();
        // Root and role set as a tuple: events land under _root/gateway.
        services.Configure<RuntimePathsOptions>(options => (options.RootDirectory, options.DiagnosticRole) = (_root, "gateway"));
        services.AddSingleton<RuntimePathBuilder>();
        services.AddSingleton<DiagnosticAppRun>();
        services.AddSingleton<ILocalDiagnosticQueue, LocalDiagnosticQueue>();
        // Supplies the IDiagnosticEventSink resolved below, built on the queue and app run
        // registered above.
        services.AddSessionDiagnostics("gateway");
        using var provider = services.BuildServiceProvider();

        provider.GetRequiredService<IDiagnosticEventSink>().Track(
            "app.started", "GatewayApp opened", "info", "gateway", technical: new Dictionary<string, object?> { ["appVersion"] = "1.2.3" });

        // Track has already written the event, as exactly one JSON line, to
        // gateway/diagnostics/events.jsonl under the root.
        var line = Assert.Single(File.ReadAllLines(Path.Combine(_root, "gateway", "diagnostics", "events.jsonl")));
        var json = JsonDocument.Parse(line).RootElement;
        Assert.Equal("app.started", json.GetProperty("eventType").GetString());
        Assert.Equal("gateway", json.GetProperty("role").GetString());
        // DiagnosticAppRun is a singleton, so the runId in the line equals the RunId of the
        // instance the container hands out.
        Assert.Equal(provider.GetRequiredService<DiagnosticAppRun>().RunId, json.GetProperty("runId").GetGuid());
        Assert.Equal("1.2.3", json.GetProperty("technical").GetProperty("appVersion").GetString());
    }

    [Fact]
    public void CrashReportHoldsTheException()
    {
        // Write is given no directory, so the report lands outside this test's temporary folder;
        // the finally block deletes it by the returned path.
        var path = CrashReportWriter.Write("gateway", "test-crash", new InvalidOperationException("broken on purpose"));
        try
        {
            Assert.Contains("broken on purpose", File.ReadAllText(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
