// Stand-in for the UDP data plane of the overlay network.
using PelroTro.Transport.Overlay;

namespace PelroTro.Transport.DataPlane;

public interface IUdpSessionCredentialStore;

public sealed class UdpSessionCredentialStore : IUdpSessionCredentialStore;

public sealed class UdpDataPlaneTransport;

public sealed class UdpPacketTunnelTransport : IPacketTunnelTransport;
