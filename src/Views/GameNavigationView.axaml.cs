/*
 * Handles the game list's context menu and uninstall button: right-clicking selects that game, and
 * uninstalling asks for confirmation in a modal window before running the view model's command.
 * Both handlers need a MainViewModel as this control's DataContext.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Waypoint.ViewModels;

namespace Waypoint.Views;

public partial class GameNavigationView : UserControl
{
    public GameNavigationView()
    {
        InitializeComponent();
    }

    private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel
            || sender is not Control { DataContext: GameNavigationItemViewModel item })
        {
            return;
        }

        // Selection comes first so that IsSelectedGameEntitled describes the clicked item, not the
        // previous selection.
        viewModel.SelectGameCommand.Execute(item);
        if (!viewModel.IsSelectedGameEntitled)
        {
            // Handling the event stops the context menu from opening for games that are not
            // entitled.
            e.Handled = true;
        }
    }

    private async void OnUninstall(object? sender, RoutedEventArgs e)
    {
        // Bound to the parent UserControl's context, not the button's, so resolve it.
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // Clicks on items other than the selected game are ignored; a sender without an item
        // context acts on the current selection.
        if (sender is Control { DataContext: GameNavigationItemViewModel item }
            && item.Game.Id != viewModel.SelectedGame.Id)
        {
            return;
        }

        if (!viewModel.UninstallGameCommand.CanExecute(null))
        {
            return;
        }

        // ShowDialog needs an owning Window, so without one nothing is removed.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }

        string size = viewModel.SelectedGameSize;
        var confirm = new ConfirmWindow(
            $"Remove {viewModel.SelectedGame.Name}?",
            $"The game files ({size}) are deleted from this PC and would have to be downloaded again. Anything you have changed in the game - key bindings, volume - goes with them.\n\nYour account and characters are kept on the server and are not affected.",
            "REMOVE GAME");

        await confirm.ShowDialog(owner);
        if (confirm.Confirmed)
        {
            viewModel.UninstallGameCommand.Execute(null);
        }
    }
}
