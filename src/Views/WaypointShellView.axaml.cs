using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Waypoint.Business.Models;
using Waypoint.Services;
using Waypoint.ViewModels;
using Waypoint.Windows;
using System.Diagnostics.CodeAnalysis;

namespace Waypoint.Views;

[SuppressMessage("Architecture", "CA1515:Consider making public types internal", Justification = "Required for Avalonia XAML compiled bindings (x:DataType)")]
public partial class WaypointShellView : UserControl
{
    private Point _dragStart;

    public WaypointShellView()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as Window)?.Close();

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window w)
            w.WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// A second press while a drag is pending is ignored so the original anchor point is kept.
    /// </summary>
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The default point marks "no drag pending", so a press exactly at (0,0) never starts a
        // drag.
        if (_dragStart != default) return;
        _dragStart = e.GetPosition(this);
        e.Pointer.Capture((Control)sender!);
    }

    /// <summary>
    /// The window only starts moving once the pointer travels more than 5 pixels on either axis, so
    /// a plain click on the title bar still reaches its buttons.
    /// </summary>
    private void OnTitleBarPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragStart == default) return;
        var pos = e.GetPosition(this);
        if (Math.Abs(pos.X - _dragStart.X) > 5 || Math.Abs(pos.Y - _dragStart.Y) > 5)
        {
            // Clear the anchor before handing off so later move events during the system drag do
            // nothing.
            _dragStart = default;
            if (TopLevel.GetTopLevel(this) is Window w)
                w.BeginMoveDrag(e);
        }
    }

    /// <summary>
    /// Double-clicking a game card launches its server directly when an installed executable is
    /// found, otherwise it offers to open that game's page.
    /// </summary>
    private async void OnCardDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control { Tag: string gameName })
            return;
        if (this.FindLogicalAncestorOfType<Window>() is not MainWindow mainWin)
            return;
        var vm = mainWin.DataContext as MainWindowViewModel;
        var game = WaypointGameRegistry.ById(gameName);
        if (game is null || vm?.ServerManager is not { } sm)
            return;
        if (!TryFindReadyVersion(game, out var exePath) || exePath is null)
        {
            await new MessageBoxWindow
            {
                Title = "Waypoint",
                Message = BuildAcquireMessage(game),
                ButtonMode = MessageBoxButtonMode.YesNo,
                NoLabel = "Cancel",
                OnYes = _ => mainWin.Shell.SelectGame(game),
            }.ShowDialog(mainWin);
            return;
        }
        // Only one server runs at a time, so a running one is stopped before switching games.
        if (sm.IsServerRunning)
            await sm.StopServerAsync();
        vm.ActiveGame = game.Name;
        vm.SelectedTab = Business.ManagerTabs.Server;
        await sm.LaunchSelectedAsync(exePath);
    }

    /// <summary>
    /// Returns false when no versions are indexed or the chosen version's executable is missing.
    /// </summary>
    private static bool TryFindReadyVersion(WaypointGame game, out string? path)
    {
        var root = WaypointPaths.Root(game);
        var index = WaypointPaths.LoadInstalledVersionsIndex(game);
        if (index is not { Entries.Count: > 0 })
        {
            path = null;
            return false;
        }

        // Prefer a verified version; fall back to any if none verified.
        var candidate = index.Entries.FirstOrDefault(v => v.HashMatched) ?? index.Entries[0];
        var extractedRoot = InstalledVersionScanner.ComputeExtractedRoot(root, candidate);
        var exe = RootStampScanner.FindExecutable(extractedRoot, game.Executable);
        if (exe is not null)
        {
            path = exe;
            return true;
        }
        path = null;
        return false;
    }

    private static string BuildAcquireMessage(WaypointGame game)
    {
        var path = WaypointPaths.Root(game);
        return $"No {game.GameName} files were found at:\n\n{path}\n\n" +
            "Select the server version in the Versions tab and click Acquire to download it.";
    }
}
