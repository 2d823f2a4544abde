using System;
using System.IO;
using System.Reflection;
using PelroTro.Diagnostics.Runtime;

namespace PelroTro.Windows.Diagnostics;

/// <summary>
/// Plain text reports that a person can open and send; written without a host or logger, since
/// they are needed exactly when those may be broken.
/// </summary>
public static class CrashReportWriter
{
    public static string Write(string role, string kind, Exception exception)
    {
        var directory = new RuntimePathBuilder().Build(new RuntimePathsOptions { DiagnosticRole = role }).CrashReportDirectory;
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{kind}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}.txt");
        File.WriteAllText(path,
            $"PelroTro crash report{Environment.NewLine}" +
            $"Role: {role}{Environment.NewLine}Kind: {kind}{Environment.NewLine}Time: {DateTimeOffset.Now:O}{Environment.NewLine}" +
            $"Version: {Assembly.GetEntryAssembly()?.GetName().Version}{Environment.NewLine}OS: {Environment.OSVersion}{Environment.NewLine}{Environment.NewLine}" +
            exception);
        return path;
    }

    public static string WriteStartupFailure(string role, Exception exception) => Write(role, "startup-failure", exception);
}
