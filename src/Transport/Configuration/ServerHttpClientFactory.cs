using System;
using System.Net.Http;

namespace PelroTro.Transport.Configuration;

public interface IServerHttpClientFactory
{
    HttpClient Create(TimeSpan timeout);
}

/// <summary>Each caller gets its own client, so each owns its timeout and its disposal.</summary>
public sealed class ServerHttpClientFactory : IServerHttpClientFactory
{
    public HttpClient Create(TimeSpan timeout) => new() { Timeout = timeout };
}
