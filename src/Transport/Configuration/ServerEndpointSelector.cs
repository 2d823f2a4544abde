using System;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;

namespace PelroTro.Transport.Configuration;

public interface IServerEndpointSelector
{
    Uri Current { get; }
}

public sealed class ServerEndpointSelector(IOptions<ServerConnectionOptions> options) : IServerEndpointSelector
{
    // One trailing slash, so relative request paths append to the base address instead of
    // replacing its last segment.
    public Uri Current => new(options.Value.ServerBaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
}
