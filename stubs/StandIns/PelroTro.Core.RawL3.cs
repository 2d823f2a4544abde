// Stand-in for the raw L3 forwarder's NAT table and packet translator; only the limits the start
// passes are kept.
using System;

namespace PelroTro.Core.RawL3;

public sealed record NatTableOptions(
    ushort TranslatedPortStart,
    ushort TranslatedPortEnd,
    int MaxMappingsPerSession,
    int MaxMappingsTotal,
    TimeSpan TcpEstablishedIdle,
    TimeSpan TcpClosingTimeout,
    TimeSpan UdpIdle,
    TimeSpan IcmpIdle);

public sealed record NatTable(NatTableOptions Options);

public sealed class RawL3PacketTranslator;
