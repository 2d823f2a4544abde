namespace PelroTro.Transport.Cloud;

/// <summary>
/// The engineer's account token lives only in memory and only while a binding runs: the gateway
/// must not keep a way into its owner's account.
/// </summary>
public sealed class TransientEngineerAccountTokenStore
{
    public string? AccessToken { get; private set; }

    public void Set(string accessToken) => AccessToken = accessToken;

    public void Clear() => AccessToken = null;
}
