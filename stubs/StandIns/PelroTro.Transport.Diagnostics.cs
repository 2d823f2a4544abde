// Stand-in for the server's diagnostic clients and the overlay's performance tracking.
using PelroTro.Diagnostics.Diagnostics;

namespace PelroTro.Transport.Diagnostics;

public interface IDiagnosticEventClient;

public sealed class HttpDiagnosticEventClient : IDiagnosticEventClient;

public interface IDiagnosticBundleClient;

public sealed class HttpDiagnosticBundleClient : IDiagnosticBundleClient;

public interface IOverlayDiagnostics;

public sealed class OverlayDiagnostics : IOverlayDiagnostics;

public sealed class OverlayDiagnosticsSnapshotProvider : IDiagnosticsSnapshotProvider;

public interface ISessionPerformanceTracker;

public sealed class SessionPerformanceTracker : ISessionPerformanceTracker, IDiagnosticsSnapshotProvider;
