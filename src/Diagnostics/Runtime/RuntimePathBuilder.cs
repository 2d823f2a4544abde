using System;
using System.IO;

namespace PelroTro.Diagnostics.Runtime;

/// <summary>Bound from the RuntimePaths section; the role is set by each program, not by configuration.</summary>
public sealed class RuntimePathsOptions
{
    public string? RootDirectory { get; set; }
    public string? LogDirectory { get; set; }
    public string DiagnosticRole { get; set; } = "client";
}

public sealed record RuntimePaths(string RootDirectory, string LogDirectory, string DiagnosticsDirectory, string CrashReportDirectory);

public sealed class RuntimePathBuilder
{
    public static RuntimePathsOptions CreateDefaultOptions() => new();

    /// <summary>
    /// Each role gets its own root, so the Client and the Gateway on one computer never share logs.
    /// An absolute log directory is kept as it is; a relative one lies under the role's root.
    /// </summary>
    public RuntimePaths Build(RuntimePathsOptions options)
    {
        var baseDirectory = string.IsNullOrWhiteSpace(options.RootDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelroTro")
            : options.RootDirectory;
        var root = Path.Combine(baseDirectory, options.DiagnosticRole);
        var logDirectory = string.IsNullOrWhiteSpace(options.LogDirectory)
            ? Path.Combine(root, "logs")
            : Path.Combine(root, options.LogDirectory); // Combine keeps an absolute second path as it is.
        return new RuntimePaths(root, logDirectory, Path.Combine(root, "diagnostics"), Path.Combine(root, "crash-reports"));
    }

    public RuntimePaths EnsureCreated(RuntimePathsOptions options)
    {
        var paths = Build(options);
        foreach (var directory in new[] { paths.RootDirectory, paths.LogDirectory, paths.DiagnosticsDirectory, paths.CrashReportDirectory })
        {
            Directory.CreateDirectory(directory);
        }
        return paths;
    }
}
