// Stand-in for the formatter of the gateway's connection details, which is not part of these sources.
namespace PelroTro.Core.ConnectionInfo;

public interface IConnectionInfoFormatter;

public sealed class GatewayConnectionInfoFormatter : IConnectionInfoFormatter;
