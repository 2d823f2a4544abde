// Stand-in for the peer-to-peer transport.
namespace PelroTro.Transport.PeerToPeer;

public interface IPeerToPeerTransport;

public sealed class StubPeerToPeerTransport : IPeerToPeerTransport;
