// Stand-in for the control-plane client of the overlay network.
namespace PelroTro.Transport.ControlPlane;

public interface IControlPlaneClient;

public sealed class HttpControlPlaneClient : IControlPlaneClient;
