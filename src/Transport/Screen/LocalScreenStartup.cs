using System;
using System.Linq;

namespace PelroTro.Transport.Screen;

public static class LocalScreenStartup
{
    /// <summary>Asks the program to open a local screen view instead of its main window.</summary>
    public const string LaunchArgument = "--local-screen";

    public static bool IsRequested(string[] args) =>
        args.Contains(LaunchArgument, StringComparer.OrdinalIgnoreCase);
}
