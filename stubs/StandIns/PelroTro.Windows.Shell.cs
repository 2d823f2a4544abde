// Stand-in for the WPF side of update restarts.
using PelroTro.Transport.Updates;

namespace PelroTro.Windows.Shell;

public sealed class WpfUpdateRestartContext : IUpdateRestartContext;

public sealed class WpfUpdateApplicationLifetime : IUpdateApplicationLifetime;
