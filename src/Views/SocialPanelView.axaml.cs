/*
 * Code-behind whose click handlers take the friend bound to the clicked control and pass it to the
 * matching command on the MainViewModel that serves as this view's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Waypoint.Models;
using Waypoint.ViewModels;

namespace Waypoint.Views;

/// <summary>
/// The right-hand social column: friends, the group roster, and pending requests.
/// </summary>
public partial class SocialPanelView : UserControl
{
    public SocialPanelView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is not a MainViewModel, and then every handler does nothing.
    /// </summary>
    private MainViewModel? Model => DataContext as MainViewModel;

    /// <summary>
    /// Controls inside item templates inherit the list item as DataContext, so this returns that
    /// row's friend. It returns null when the sender isn't a Control or the row isn't a
    /// WaypointFriend.
    /// </summary>
    private static WaypointFriend? FriendOf(object? sender)
        => (sender as Control)?.DataContext as WaypointFriend;

    private void OnSendMessage(object? sender, RoutedEventArgs e)
    {
        if (FriendOf(sender) is { } friend) Model?.MessageFriendCommand.Execute(friend);
    }

    private void OnForget(object? sender, RoutedEventArgs e)
    {
        if (FriendOf(sender) is { } friend) Model?.RemoveFriendCommand.Execute(friend);
    }

    private void OnAccept(object? sender, RoutedEventArgs e)
    {
        if (FriendOf(sender) is { } friend) Model?.AcceptFriendCommand.Execute(friend);
    }

    private void OnDecline(object? sender, RoutedEventArgs e)
    {
        if (FriendOf(sender) is { } friend) Model?.DeclineFriendCommand.Execute(friend);
    }
}
