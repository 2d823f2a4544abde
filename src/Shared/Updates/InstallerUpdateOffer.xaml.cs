using System.Windows;
using System.Windows.Controls;

namespace PelroTro.Shared.Updates;

/// <summary>
/// Notice for a prepared installer update. Its visibility is driven by <see cref="PreparedVersionProperty"/> and by a
/// window-local postponement.
/// </summary>
public partial class InstallerUpdateOffer : UserControl
{
    // Once the user postpones a specific prepared version, it stays hidden until the window is opened again; a different
    // version still shows.
    public static readonly DependencyProperty PreparedVersionProperty = DependencyProperty.Register(
        nameof(PreparedVersion), typeof(string), typeof(InstallerUpdateOffer),
        new PropertyMetadata(null, (sender, _) => ((InstallerUpdateOffer)sender).RefreshVisibility()));

    /// <summary>
    /// Null means nothing is postponed. Matching is by string equality, so postponing "2.0" still
    /// shows "2.1".
    /// </summary>
    private string? _postponedVersion;

    public InstallerUpdateOffer()
    {
        InitializeComponent();
    }

    public string? PreparedVersion
    {
        get => (string?)GetValue(PreparedVersionProperty);
        set => SetValue(PreparedVersionProperty, value);
    }

    /// <summary>
    /// Clears the window-local postponement so the current prepared version is shown afresh.
    /// </summary>
    public void OnWindowOpened()
    {
        // The property value is unchanged here, so no change callback fires and the refresh has to
        // be called explicitly.
        _postponedVersion = null;
        RefreshVisibility();
    }

    private void Postpone_Click(object sender, RoutedEventArgs e)
    {
        _postponedVersion = PreparedVersion;
        RefreshVisibility();
    }

    private void RefreshVisibility()
    {
        string? version = PreparedVersion;
        // A null or empty version is always hidden, so postponing while nothing is prepared has no
        // effect.
        Visibility = string.IsNullOrEmpty(version) || version == _postponedVersion
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
}
