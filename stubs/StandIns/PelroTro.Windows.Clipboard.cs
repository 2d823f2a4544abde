// Stand-in for the clipboard service of the connection details.
namespace PelroTro.Windows.Clipboard;

public interface IClipboardService;

public sealed class WpfClipboardService : IClipboardService;
