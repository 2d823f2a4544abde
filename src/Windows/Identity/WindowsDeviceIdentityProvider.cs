using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PelroTro.Core.Identity;

namespace PelroTro.Windows.Identity;

/// <summary>
/// The device id is made once and kept for the whole computer, so every user and every restart
/// presents the same device to the server.
/// </summary>
public sealed class WindowsDeviceIdentityProvider : IDeviceIdentityProvider
{
    private static readonly string IdPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelroTro", "device-id");

    public DeviceIdentity GetIdentity()
    {
        if (!File.Exists(IdPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IdPath)!);
            File.WriteAllText(IdPath, Guid.NewGuid().ToString("N"));
        }
        var deviceId = File.ReadAllText(IdPath).Trim();
        // Nine digits that a person can read out over the phone; derived, so it never needs storing.
        var number = BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId))) % 1_000_000_000;
        return new DeviceIdentity(deviceId, number.ToString("000 000 000"));
    }
}
