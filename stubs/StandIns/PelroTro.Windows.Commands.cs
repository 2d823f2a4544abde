// Stand-in for the updater's restart of the program.
using PelroTro.Transport.Updates;

namespace PelroTro.Windows.Commands;

public sealed class UpdaterApplicationRestartService : IApplicationRestartService;
