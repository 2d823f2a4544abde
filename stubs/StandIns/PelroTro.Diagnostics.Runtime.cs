// Stand-in for the periodic runtime diagnostics (memory, threads) of the host.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Diagnostics.Runtime;

public sealed class RuntimeDiagnosticWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }
