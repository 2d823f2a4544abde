using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace PelroTro.Diagnostics.Logging;

public static class PelroTroFileLoggingBuilderExtensions
{
    public static ILoggingBuilder AddPelroTroFile(
        this ILoggingBuilder builder,
        string prefix,
        string directory,
        LogLevel level,
        string deviceDisplayId,
        int retentionDays,
        long maxFileSizeBytes,
        long maxTotalSizeBytes,
        int maintenanceIntervalMinutes)
    {
        builder.AddProvider(new PelroTroFileLoggerProvider(
            prefix, directory, level, deviceDisplayId, retentionDays, maxFileSizeBytes, maxTotalSizeBytes, maintenanceIntervalMinutes));
        return builder;
    }
}

/// <summary>
/// Writes one file a day, <c>prefix-yyyyMMdd.log</c>, and numbered files <c>prefix-yyyyMMdd.N.log</c>
/// once the size limit is passed. Each new file starts with the device's display id, so a file sent
/// on its own still says which computer wrote it. Maintenance runs at start and every interval.
/// </summary>
public sealed class PelroTroFileLoggerProvider : ILoggerProvider
{
    private readonly object _gate = new();
    private readonly string _prefix;
    private readonly string _directory;
    private readonly LogLevel _level;
    private readonly string _deviceDisplayId;
    private readonly int _retentionDays;
    private readonly long _maxFileSizeBytes;
    private readonly long _maxTotalSizeBytes;
    private readonly Timer _maintenance;
    private StreamWriter? _writer;
    private string? _day;
    private int _part;

    public PelroTroFileLoggerProvider(
        string prefix,
        string directory,
        LogLevel level,
        string deviceDisplayId,
        int retentionDays,
        long maxFileSizeBytes,
        long maxTotalSizeBytes,
        int maintenanceIntervalMinutes)
    {
        (_prefix, _directory, _level, _deviceDisplayId) = (prefix, directory, level, deviceDisplayId);
        (_retentionDays, _maxFileSizeBytes, _maxTotalSizeBytes) = (retentionDays, maxFileSizeBytes, maxTotalSizeBytes);
        Directory.CreateDirectory(directory);
        var interval = TimeSpan.FromMinutes(Math.Max(1, maintenanceIntervalMinutes));
        RunMaintenance();
        _maintenance = new Timer(_ => RunMaintenance(), null, interval, interval);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>Deletes files past retention, then the oldest until the rest fit the total size.</summary>
    private void RunMaintenance()
    {
        lock (_gate)
        {
            var files = new DirectoryInfo(_directory).GetFiles(_prefix + "-*.log").OrderBy(file => file.LastWriteTimeUtc).ToList();
            var current = (_writer?.BaseStream as FileStream)?.Name;
            var cutoff = DateTime.UtcNow.AddDays(-_retentionDays);
            foreach (var old in files.Where(file => file.LastWriteTimeUtc < cutoff && file.FullName != current).ToList())
            {
                TryDelete(old);
                files.Remove(old);
            }
            var total = files.Sum(file => file.Length);
            foreach (var oldest in files.Where(file => file.FullName != current))
            {
                if (total <= _maxTotalSizeBytes) break;
                total -= oldest.Length;
                TryDelete(oldest);
            }
        }
    }

    // Maintenance runs on a timer thread, where an exception would end the program; a file that
    // another program holds open simply stays until the next run.
    private static void TryDelete(FileInfo file)
    {
        try { file.Delete(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        var now = DateTime.Now;
        lock (_gate)
        {
            var day = now.ToString("yyyyMMdd");
            if (_writer is null || _day != day || _writer.BaseStream.Length >= _maxFileSizeBytes)
            {
                Open(day);
            }
            _writer!.WriteLine($"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {category}: {message}");
            if (exception is not null) _writer.WriteLine(exception);
            _writer.Flush();
        }
    }

    // A new day starts again at part 0; within a day the next free number follows, so a restart
    // never appends to a file that has already reached the limit.
    private void Open(string day)
    {
        _writer?.Dispose();
        _part = _day == day ? _part + 1 : 0;
        _day = day;
        string path;
        while (true)
        {
            path = Path.Combine(_directory, _part == 0 ? $"{_prefix}-{day}.log" : $"{_prefix}-{day}.{_part}.log");
            if (!File.Exists(path) || new FileInfo(path).Length < _maxFileSizeBytes) break;
            _part++;
        }
        var isNew = !File.Exists(path);
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
        if (isNew) _writer.WriteLine($"# PelroTro device {_deviceDisplayId}");
    }

    public void Dispose()
    {
        _maintenance.Dispose();
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private sealed class FileLogger(PelroTroFileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= provider._level;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) provider.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
