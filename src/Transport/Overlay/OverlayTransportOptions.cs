namespace PelroTro.Transport.Overlay;

public enum OverlayProtocolMode
{
    Http,
    HttpWebSocket
}

/// <summary>Bound from the OverlayTransport section; chooses the packet tunnel when the UDP data plane is off.</summary>
public sealed class OverlayTransportOptions
{
    public OverlayProtocolMode ProtocolMode { get; set; } = OverlayProtocolMode.Http;
}
