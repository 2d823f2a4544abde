// Stand-in for the client of the privileged PelroTro Windows service, which is not part of these
// sources: the start only hands it on, so it does nothing.
namespace PelroTro.Privileged;

public interface IPrivilegedClient;

public sealed class StandInPrivilegedClient : IPrivilegedClient;
