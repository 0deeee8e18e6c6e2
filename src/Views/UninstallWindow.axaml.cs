using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Waypoint.Views;

/// <summary>
/// The uninstall dialog. It offers a choice of what stays on disk: games and settings,
/// games only, or nothing.
/// </summary>
public partial class UninstallWindow : Window
{
    /// <summary>True if the person chose to remove Waypoint rather than cancel.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>True when the downloaded games on disk are to be kept.</summary>
    public bool KeepGames => KeepBothOption.IsChecked == true || KeepGamesOption.IsChecked == true;

    /// <summary>True when both the games and the settings are to be kept.</summary>
    public bool KeepSettings => KeepBothOption.IsChecked == true;

    public UninstallWindow()
    {
        InitializeComponent();

        // The size is read once here, so the texts show the size when the dialog opened. A size of
        // zero or less switches both texts to the wording that omits the games and their size.
        var sizeBytes = Waypoint.Services.Uninstaller.SizeOf(Waypoint.Services.Uninstaller.GamesFolder);
        KeepBothDetail.Text = sizeBytes > 0
            ? $"Installed games ({Waypoint.Services.Uninstaller.Describe(sizeBytes)}) and your settings stay on disk, ready for next time."
            : "Your settings stay on disk, ready for next time.";
        RemoveAllDetail.Text = sizeBytes > 0
            ? $"Deletes the installed games ({Waypoint.Services.Uninstaller.Describe(sizeBytes)}) as well. You will need to download them again in future."
            : "Nothing of Waypoint is left behind.";
    }

    /// <summary>
    /// Closing always comes after Confirmed is set, so the caller reads the choice once the window
    /// has closed.
    /// </summary>
    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    /// <summary>
    /// Escape also arrives here through IsCancel, which leaves Confirmed false.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }
}
