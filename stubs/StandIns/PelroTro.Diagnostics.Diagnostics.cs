// Stand-in for diagnostic bundles, the event journal and snapshot providers, which are not part of
// these sources.
namespace PelroTro.Diagnostics.Diagnostics;

public sealed class DiagnosticsOptions;

public interface IDiagnosticsBundleService;

public sealed class DiagnosticsBundleService : IDiagnosticsBundleService;

public interface IEventJournal;

public sealed class InMemoryEventJournal : IEventJournal;

public interface IDiagnosticsSnapshotProvider;
