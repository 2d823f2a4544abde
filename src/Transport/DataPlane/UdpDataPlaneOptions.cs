namespace PelroTro.Transport.DataPlane;

/// <summary>Bound from the UdpDataPlane section; when on, the UDP tunnel wins over the overlay's choice.</summary>
public sealed class UdpDataPlaneOptions
{
    public bool Enabled { get; set; }
}
