namespace PelroTro.Core.RawL3;

/// <summary>Bound from the RawL3Forwarder section; the start turns these into the NAT table's limits.</summary>
public sealed class RawL3ForwarderOptions
{
    public int TranslatedPortStart { get; set; }
    public int TranslatedPortEnd { get; set; }
    public int MaxMappingsPerSession { get; set; }
    public int MaxMappingsTotal { get; set; }
    public int TcpEstablishedIdleMinutes { get; set; }
    public int TcpClosingTimeoutSeconds { get; set; }
    public int UdpIdleSeconds { get; set; }
    public int IcmpIdleSeconds { get; set; }
}
