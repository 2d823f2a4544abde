#pragma warning disable CA1416 // reads the Windows service registry

using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Windows.Controls;
using PelroTro.Privileged.Installation;
using Microsoft.Win32;

namespace PelroTro.Shared.Updates;

/// <summary>Shows the locally installed security-kernel version; no network read.</summary>
public partial class AboutVersions : UserControl
{
    /// <summary>
    /// Set while a read is in flight, so showing the control again before that read finishes does
    /// not start a second one.
    /// </summary>
    private bool _reading;

    public AboutVersions()
    {
        InitializeComponent();
    }

    // Runs each time the control becomes visible. The registry and file reads run off the UI thread; any read failure is shown as
    // "cannot determine".
    private async void VisibilityChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible || _reading) return; // opening only
        _reading = true;
        KernelVersion.Text = "Версия ядра: определяем…";
        try
        {
            // Registry and file errors thrown inside the task come back through the await and land
            // in the catch below.
            string kernel = await System.Threading.Tasks.Task.Run(() =>
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\PelroTro.Privileged");
                // A missing service key means the service is not installed, which is shown apart
                // from a failed read.
                if (key == null) return "не установлено";
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                return ReadFileVersion(key.GetValue("ImagePath") as string, programFiles);
            });
            KernelVersion.Text = "Версия ядра: " + kernel;
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception
            or SecurityException or UnauthorizedAccessException or ArgumentException)
        {
            KernelVersion.Text = "Версия ядра: не удалось определить";
        }
        finally { _reading = false; }
    }

    // Only a registration that resolves to the protected per-payload path is identified; any other registration is reported indeterminate.
    internal static string ReadFileVersion(string? imagePath, string programFiles)
    {
        // A service command line is "<image path>" followed by arguments; only a quoted image path is accepted.
        string[]? parts = imagePath?.Split('"', 3);
        string? path;
        // For "\"C:\\a\\b.exe\" -x", splitting gives ["", "C:\\a\\b.exe", " -x"]. An opening quote
        // with no closing quote yields only two parts and is rejected.
        if (parts is ["", _, _]) path = parts[1];
        else return "не удалось определить";              // unquoted or no command line at all

        // Accept only "<payload-id>\PelroTro.PrivilegedService.exe" under the protected root, compared case-insensitively; the version resource is
        // queried only then.
        string? folder = Path.GetFileName(Path.GetDirectoryName(path));
        // The path is rebuilt from Program Files and then compared, so a registration elsewhere
        // with the same folder and file names does not match.
        if (folder == null || !ProtectedPayloadIdentity.IsPayloadId(folder)) return "не удалось определить";
        string expected = Path.Combine(programFiles, "PelroTro", "Privileged", folder,
            "PelroTro.PrivilegedService.exe");
        if (!expected.Equals(path, StringComparison.OrdinalIgnoreCase)) return "не удалось определить";

        string? fileVersion = FileVersionInfo.GetVersionInfo(expected).FileVersion;
        return Version.TryParse(fileVersion, out var parsed) && parsed.Revision >= 0
            ? fileVersion!
            : "не удалось определить";
    }
}
