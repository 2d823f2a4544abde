// Stand-in for route policy and the route manager of the overlay network.
namespace PelroTro.Core.Routing;

public interface IRoutePolicyEvaluator;

public sealed class RoutePolicyEvaluator : IRoutePolicyEvaluator;

public interface IRouteManager;

public sealed class StubRouteManager : IRouteManager;
