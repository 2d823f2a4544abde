// Stand-in for the engineers' sessions through this gateway and their access policy. Nothing
// connects here, so no engineer is ever connected.
using System;
using System.Collections.Generic;

namespace PelroTro.Transport.Sessions;

public interface ISessionManager;

public sealed class StubSessionManager : ISessionManager;

public sealed record IncomingEngineerActivity(Guid SessionId, string DeviceId, string Name, string Level);

public interface IIncomingEngineerActivityStore
{
    IReadOnlyList<IncomingEngineerActivity> Current { get; }
}

public sealed class IncomingEngineerActivityStore : IIncomingEngineerActivityStore
{
    public IReadOnlyList<IncomingEngineerActivity> Current => [];
}

public interface IGatewaySessionConfigurationLeaseManager;

public sealed class GatewaySessionConfigurationLeaseManager : IGatewaySessionConfigurationLeaseManager;

public interface IGatewayAccessPolicyStore;

public sealed class GatewayAccessPolicyStore : IGatewayAccessPolicyStore;
