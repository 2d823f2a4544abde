/*
 * A WPF user control that turns an engineer name and an access level into one read-only
 * Description string. It also shows or hides a marker element depending on whether the level is
 * recognised. Changes to either input property go through one shared callback into
 * UpdateDescription, which recomputes both outputs together.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace PelroTro.GatewayApp.Controls;

public partial class EngineerNameBadge : UserControl {
    public EngineerNameBadge() {
        InitializeComponent();
        // Property-changed callbacks fire only on a change, so this first call sets the marker and
        // the text for the default empty values. It comes after InitializeComponent because
        // UpdateDescription touches UnconfirmedLevelMarker.
        UpdateDescription();
    }

    public string Description => (string)GetValue(DescriptionProperty);

    public static readonly DependencyProperty EngineerNameProperty =
        DependencyProperty.Register(nameof(EngineerName), typeof(string), typeof(EngineerNameBadge), new PropertyMetadata(string.Empty, OnIdentityChanged));

    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(string), typeof(EngineerNameBadge), new PropertyMetadata(string.Empty, OnIdentityChanged));

    /// <summary>
    /// The default matches the unconfirmed text that UpdateDescription writes. Registering it as
    /// read-only lets only code holding the key set the value.
    /// </summary>
    private static readonly DependencyPropertyKey DescriptionPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Description), typeof(string), typeof(EngineerNameBadge), new PropertyMetadata("Уровень доступа не подтверждён"));
    public static readonly DependencyProperty DescriptionProperty =
        DescriptionPropertyKey.DependencyProperty;

    private static void OnIdentityChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) {
        ((EngineerNameBadge)sender).UpdateDescription();
    }

    private void UpdateDescription() {
        // The match is exact and case-sensitive, so "free", an empty string or null all count as
        // unconfirmed.
        var confirmed = Level is "Free" or "Plus" or "Full" or "Test";
        var levelDescription = confirmed
            ? $"Уровень доступа: {Level}"
            : "Уровень доступа не подтверждён";
        UnconfirmedLevelMarker.Visibility = confirmed ? Visibility.Collapsed : Visibility.Visible;
        // For example, name "N" with level "Full" gives "N", a newline, then the level line. A
        // blank or whitespace name gives only the level line.
        SetValue(DescriptionPropertyKey, string.IsNullOrWhiteSpace(EngineerName) ? levelDescription : $"{EngineerName}\n{levelDescription}");
    }

    public string EngineerName {
        get => (string)GetValue(EngineerNameProperty);
        set => SetValue(EngineerNameProperty, value);
    }

    public string Level {
        get => (string)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }
}
