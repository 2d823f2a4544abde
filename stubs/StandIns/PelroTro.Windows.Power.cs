// Stand-in for keeping Windows awake and watching the user's idle time.
namespace PelroTro.Windows.Power;

public interface IWindowsKeepAwakeManager;

public interface ISystemIdleMonitor;

public sealed class SystemIdleMonitor : ISystemIdleMonitor;
