using System;
using System.Windows;
using System.Windows.Controls;
using PelroTro.Privileged;

namespace PelroTro.Windows.Privileged;

/// <summary>
/// Shown when the start fails before anything else can be shown. Built in code, with nothing from
/// the host or XAML resources, so it opens even when those are what failed.
/// </summary>
public static class StartupRecoveryWindow
{
    public static void ShowFor(PrivilegedRole role, Exception exception)
    {
        var close = new Button { Content = "Закрыть", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 4, 16, 4), IsCancel = true, IsDefault = true };
        var heading = new TextBlock
        {
            Text = $"PelroTro ({role}) не удалось запустить.\n{exception.Message}",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(close, Dock.Bottom);
        DockPanel.SetDock(heading, Dock.Top);
        var panel = new DockPanel { Margin = new Thickness(16) };
        panel.Children.Add(close);
        panel.Children.Add(heading);
        panel.Children.Add(new TextBox
        {
            Text = exception.ToString(),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 8)
        });
        var window = new Window { Title = "Запуск PelroTro", Width = 560, Height = 380, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = panel };
        close.Click += (_, _) => window.Close();
        // Nothing else of the program is running, so closing this window ends it.
        window.Closed += (_, _) => Application.Current.Shutdown(-1);
        window.Show();
    }
}
