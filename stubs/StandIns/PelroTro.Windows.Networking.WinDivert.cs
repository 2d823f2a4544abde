// Stand-in for the WinDivert driver's sessions.
namespace PelroTro.Windows.Networking.WinDivert;

public interface IWinDivertSessionFactory;

public sealed class WinDivertSessionFactory : IWinDivertSessionFactory;
