using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelroTro.Windows.Security;

/// <summary>
/// The device's secret, made on first use and kept DPAPI-protected for this Windows user, with the
/// device id as entropy, so the file is useless on another account, computer or device id.
/// </summary>
public sealed class WindowsDesktopDeviceSecretStore(string directory, string deviceId)
{
    public string GetSecret()
    {
        var path = Path.Combine(directory, deviceId + ".secret");
        var entropy = Encoding.UTF8.GetBytes(deviceId);
        if (File.Exists(path))
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser));
        }
        var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), entropy, DataProtectionScope.CurrentUser));
        return secret;
    }
}
