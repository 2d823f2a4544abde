// Stand-in for Windows interface, NAT and L3 packet configuration (PowerShell, WinDivert) and ICMP.
using PelroTro.Transport.Overlay;

namespace PelroTro.Windows.Networking;

public interface IWindowsInterfaceConfigurator;

public sealed class PowerShellWindowsInterfaceConfigurator : IWindowsInterfaceConfigurator;

public interface IWindowsNatConfigurator;

public sealed class PowerShellWindowsNatConfigurator : IWindowsNatConfigurator;

public sealed class WindowsL3PacketAdapter : IL3PacketAdapter;

public interface IIcmpPingSender;

public sealed class SystemIcmpPingSender : IIcmpPingSender;
