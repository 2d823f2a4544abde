// Stand-in for probing the Windows RDP host.
using PelroTro.Transport.Rdp;

namespace PelroTro.Windows.Rdp;

public sealed class WindowsRdpHostProbe : IRdpHostProbe;
