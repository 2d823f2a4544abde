// Stand-in for launching the local SFTP host.
using PelroTro.Transport.Sftp;

namespace PelroTro.Windows.Sftp;

public sealed class WindowsSftpHostLauncher : ISftpHostLauncher;
