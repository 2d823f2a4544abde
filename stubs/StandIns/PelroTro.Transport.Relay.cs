// Stand-in for the relay transport.
namespace PelroTro.Transport.Relay;

public interface IRelayTransport;

public sealed class StubRelayTransport : IRelayTransport;
