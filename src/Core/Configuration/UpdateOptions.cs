namespace PelroTro.Core.Configuration;

/// <summary>Bound from the Updates section.</summary>
public sealed class UpdateOptions
{
    public string CurrentVersion { get; set; } = "";
}
