// Stand-in for the Wintun driver's runtime probe.
namespace PelroTro.Windows.Networking.Wintun;

public interface IWintunRuntimeProbe;
