using System;
using System.Linq;

namespace PelroTro.Transport.Updates;

public static class UpdateStartupOptions
{
    /// <summary>Passed by the updater when it restarts the program, so the window does not pop up unasked.</summary>
    public const string StartHiddenArgument = "--start-hidden";

    public static bool ShouldStartHidden(string[] args) =>
        args.Contains(StartHiddenArgument, StringComparer.OrdinalIgnoreCase);
}
