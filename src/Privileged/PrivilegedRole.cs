namespace PelroTro.Privileged;

/// <summary>Which desktop program a privileged request, a crash report or a diagnostic event belongs to.</summary>
public enum PrivilegedRole
{
    Client,
    Gateway
}
