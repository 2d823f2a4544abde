namespace PelroTro.Core.Identity;

/// <summary>DeviceId is the stable id sent to the server; DisplayId is the short form shown to people.</summary>
public sealed record DeviceIdentity(string DeviceId, string DisplayId);

public interface IDeviceIdentityProvider
{
    DeviceIdentity GetIdentity();
}
