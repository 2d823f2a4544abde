// Stand-in for the command agent that runs the server's commands on this computer.
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace PelroTro.Transport.Commands;

public interface ICommandAgentClient;

public sealed class HttpCommandAgentClient : ICommandAgentClient;

public sealed class CommandAgentWorker : BackgroundService { protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask; }

public interface ICommandApprovalService;

public sealed class AllowCommandApprovalService : ICommandApprovalService;
