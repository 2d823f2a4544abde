using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelroTro.Diagnostics.Events;
using PelroTro.Diagnostics.Logging;
using PelroTro.Diagnostics.Runtime;
using PelroTro.Windows.Diagnostics;
using Xunit;

namespace PelroTro.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("pelrotro-tests-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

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
        var pastRetention = OldFile("client-20000101.log", 10, daysAgo: 30);
        var oldest = OldFile("client-20000102.log", 600, daysAgo: 2);
        var newer = OldFile("client-20000103.log", 600, daysAgo: 1);

        using (var factory = LoggerFactory.Create(logging => logging.AddPelroTroFile(
            "client", _root, LogLevel.Warning, "123 456 789", retentionDays: 7, maxFileSizeBytes: 200, maxTotalSizeBytes: 1000, maintenanceIntervalMinutes: 60)))
        {
            var logger = factory.CreateLogger("Test");
            logger.LogInformation("below the level");
            for (var index = 0; index < 6; index++) logger.LogWarning("entry {Index}", index);
        }

        Assert.False(File.Exists(pastRetention));
        Assert.False(File.Exists(oldest));
        Assert.True(File.Exists(newer));
        var today = Directory.GetFiles(_root, $"client-{DateTime.Now:yyyyMMdd}*.log");
        Assert.True(today.Length > 1);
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

        Assert.Equal(Path.Combine(_root, "gateway", "logs"), Build(null).LogDirectory);
        Assert.Equal(Path.Combine(_root, "gateway", "mine"), Build("mine").LogDirectory);
        Assert.Equal(elsewhere, Build(elsewhere).LogDirectory);
    }

    [Fact]
    public void TrackedEventIsQueuedAsOneLineWithItsRun()
    {
        // Registered as the start registers them.
        var services = new ServiceCollection();
        services.Configure<RuntimePathsOptions>(options => (options.RootDirectory, options.DiagnosticRole) = (_root, "gateway"));
        services.AddSingleton<RuntimePathBuilder>();
        services.AddSingleton<DiagnosticAppRun>();
        services.AddSingleton<ILocalDiagnosticQueue, LocalDiagnosticQueue>();
        services.AddSessionDiagnostics("gateway");
        using var provider = services.BuildServiceProvider();

        provider.GetRequiredService<IDiagnosticEventSink>().Track(
            "app.started", "GatewayApp opened", "info", "gateway", technical: new Dictionary<string, object?> { ["appVersion"] = "1.2.3" });

        var line = Assert.Single(File.ReadAllLines(Path.Combine(_root, "gateway", "diagnostics", "events.jsonl")));
        var json = JsonDocument.Parse(line).RootElement;
        Assert.Equal("app.started", json.GetProperty("eventType").GetString());
        Assert.Equal("gateway", json.GetProperty("role").GetString());
        Assert.Equal(provider.GetRequiredService<DiagnosticAppRun>().RunId, json.GetProperty("runId").GetGuid());
        Assert.Equal("1.2.3", json.GetProperty("technical").GetProperty("appVersion").GetString());
    }

    [Fact]
    public void CrashReportHoldsTheException()
    {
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
