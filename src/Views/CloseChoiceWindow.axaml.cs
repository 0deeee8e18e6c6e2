using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Waypoint.Views;

/// <summary>
/// The dialog shown when the X is pressed. It asks whether Waypoint should keep running
/// in the notification area, so messages still arrive, or close completely.
/// </summary>
public partial class CloseChoiceWindow : Window
{
    /// <summary>"tray" or "exit", or null when cancelled.</summary>
    public string? Choice { get; private set; }

    public CloseChoiceWindow()
    {
        InitializeComponent();
        TryShowHint();
    }

    private void TryShowHint()
    {
        try
        {
            var uri = new Uri("avares://Waypoint/Assets/tray-hint.png");
            // A missing asset leaves the hint frame hidden instead of throwing.
            if (!AssetLoader.Exists(uri))
            {
                return;
            }
            using var stream = AssetLoader.Open(uri);
            HintImage.Source = new Bitmap(stream);
            HintFrame.IsVisible = true;
        }
        catch (Exception)
        {
            // The dialog works fine without the picture.
        }
    }

    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        // Only the tray radio is read, so any other state, including neither checked, counts as
        // exit.
        Choice = TrayOption.IsChecked == true ? "tray" : "exit";
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Null tells the caller the close was cancelled, not chosen.
        Choice = null;
        Close();
    }
}
