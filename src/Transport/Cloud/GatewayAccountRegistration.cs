using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelroTro.Transport.Cloud;

public sealed record GatewayAccountRegistrationResult(GatewayOwnerStatus Owner, string? DisplayName, string Login);

public static class GatewayAccountRegistration
{
    /// <summary>
    /// Signs in (by password or through the site), reads who signed in, then binds this device with
    /// the token that sign-in stored. <paramref name="onRegistering"/> runs between the two, once
    /// the person's part is over.
    /// </summary>
    public static async Task<GatewayAccountRegistrationResult> AuthenticateAndBindAsync(
        GatewayOwnershipClient ownership,
        EngineerCloudService account,
        TransientEngineerAccountTokenStore tokens,
        Func<CancellationToken, Task> authenticate,
        Action onRegistering,
        CancellationToken cancellationToken)
    {
        await authenticate(cancellationToken);
        var profile = await account.GetProfileAsync(cancellationToken);
        onRegistering();
        var owner = await ownership.BindAsync(tokens.AccessToken!, cancellationToken);
        return new GatewayAccountRegistrationResult(owner, profile.DisplayName, profile.Login);
    }
}
