using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Waypoint.ViewModels;

namespace Waypoint.Views;

/// <summary>
/// Where Waypoint keeps its settings: lobby character, what closing the window
/// does, where games install to, and the signed-in account.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        // Signing out ends the session, so this window has nothing left to configure
        // and closes with it. Hooked when the view model arrives as the data context.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not SettingsViewModel model) return;
            // Removing before adding keeps exactly one Close handler when the same view model is
            // set as the data context again, so signing out never calls Close twice.
            model.SignedOut -= Close;
            model.SignedOut += Close;
        };
    }

    private async void OnChangeFolder(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel model) return;
        // The storage provider hangs off the top level, so without one no picker can be shown.
        if (GetTopLevel(this) is not { } top) return;

        var folders = await top.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Where should games be installed?", AllowMultiple = false });

        // The picker returns an empty list when cancelled, and a folder with no local path yields
        // null; either way the games root stays as it was.
        var path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (!string.IsNullOrEmpty(path))
            model.SetGamesRoot(path);
    }

    private void OnDone(object sender, RoutedEventArgs e) => Close();
}
