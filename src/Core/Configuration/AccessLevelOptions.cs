namespace PelroTro.Core.Configuration;

/// <summary>Bound from the AccessLevels section.</summary>
public sealed class AccessLevelOptions
{
    // On: this gateway is bound to an owner's account. Off: the program acts as a Client that is
    // registered in an account's computers instead.
    public bool Enabled { get; set; }
}
