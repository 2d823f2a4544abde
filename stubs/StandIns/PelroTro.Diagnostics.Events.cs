// Stand-in for uploading diagnostic events and bundles to the PelroTro server: events stay in the
// local queue, nothing is sent.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Diagnostics.Events;

public interface IDiagnosticUploadPolicy;

public sealed class DiagnosticUploadPolicy : IDiagnosticUploadPolicy;

public sealed class DiagnosticUploadWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }

public interface IApplicationActivityState;

public sealed class ApplicationActivityState : IApplicationActivityState;

public interface IDiagnosticTransferStatusStore;

public sealed class DiagnosticTransferStatusStore : IDiagnosticTransferStatusStore;

public interface IDiagnosticBundleUploadQueue;

public sealed class PersistentDiagnosticBundleUploadQueue : IDiagnosticBundleUploadQueue;

public sealed class DiagnosticBundleUploadWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }
