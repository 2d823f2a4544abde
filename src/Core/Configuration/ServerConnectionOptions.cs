using System.Collections.Generic;

namespace PelroTro.Core.Configuration;

/// <summary>Where the PelroTro server is, bound from the ServerConnection section.</summary>
public sealed class ServerConnectionOptions
{
    public string ServerBaseUrl { get; set; } = "";
    // The one http origin that may still receive device credentials; every other origin needs https.
    public string? InsecureHttpCompatibilityOrigin { get; set; }
    public bool AutoFailoverEnabled { get; set; }
    public List<string> FallbackBaseUrls { get; set; } = [];
    public int HttpTimeoutMs { get; set; } = 15000;
}
