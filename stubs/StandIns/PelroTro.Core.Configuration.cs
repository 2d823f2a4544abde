// Stand-in for the option sections of the subsystems that the start only registers (gateway,
// RDP, SFTP, product mode, server catalog, command agent, L3 interface): none of them is read here.
namespace PelroTro.Core.Configuration;

public sealed class GatewayOptions;

public sealed class RdpOptions;

public sealed class SftpOptions;

public sealed class ProductModeOptions;

public sealed class ServerCatalogOptions;

public sealed class CommandAgentOptions;

public sealed class L3InterfaceOptions;
