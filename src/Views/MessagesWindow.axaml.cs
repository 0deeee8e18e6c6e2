using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Waypoint.ViewModels;

namespace Waypoint.Views;

/// <summary>
/// Direct messages: a tab per conversation, a scrolling log, a box to type into.
/// </summary>
public partial class MessagesWindow : Window
{
    private readonly HashSet<ConversationViewModel> _watched = new();

    public MessagesWindow()
    {
        InitializeComponent();

        // The draft box swallows Enter on its own, so the shortcut has to be caught in the
        // tunnel rather than waiting on the send button being clicked.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);

        Opened += (_, _) => FocusDraft();
        DataContextChanged += (_, _) => WatchConversations();
    }

    private bool _reallyClosing;

    private void WatchConversations()
    {
        if (Model is not { } model) return;
        foreach (var conversation in model.Conversations)
        {
            Watch(conversation);
        }
        // This subscription is added on every DataContext change and is never removed.
        model.Conversations.CollectionChanged += (_, e) =>
        {
            foreach (var conversation in e.NewItems?.OfType<ConversationViewModel>() ?? Array.Empty<ConversationViewModel>())
            {
                Watch(conversation);
            }
        };
    }

    /// <summary>
    /// A message that arrives while that conversation is the one showing has to carry the log
    /// down with it — otherwise the newest line sits just below the bottom edge.
    /// </summary>
    private void Watch(ConversationViewModel conversation)
    {
        // Add returns false for a conversation already watched, which keeps the handler from being
        // attached twice when a conversation is both in the initial list and reported again by
        // CollectionChanged.
        if (!_watched.Add(conversation)) return;
        conversation.MessageAppended += () =>
        {
            if (!conversation.IsActive) return;
            // Posted at background priority so the new line has been laid out before scrolling;
            // scrolling straight away would stop short of the last line.
            Avalonia.Threading.Dispatcher.UIThread.Post(ScrollToEnd, Avalonia.Threading.DispatcherPriority.Background);
        };
    }

    private void ScrollToEnd()
    {
        foreach (var visual in this.GetVisualDescendants())
        {
            if (visual is ScrollViewer scroll && visual.Name == "MessageScroll")
            {
                scroll.ScrollToEnd();
                return;
            }
        }
    }

    private MessagesViewModel? Model => DataContext as MessagesViewModel;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (Model?.Selected is not { } conversation) return;
        // Only key presses that come from a text box send, so Enter pressed while a tab header or
        // button has focus is left alone. The send targets the selected conversation, and the
        // draft box shown is the selected one's.
        if (e.Source is not TextBox) return;
        conversation.SendCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// Leaves the caret where the next line is typed, rather than on whatever tab was last
    /// clicked. Posted at background priority so it lands after the tab switch has actually
    /// realised the conversation's control; a tab that has never been shown has no draft box
    /// to focus yet.
    /// </summary>
    private void FocusDraft()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            foreach (var visual in this.GetVisualDescendants())
            {
                // Only the visible draft box is focused, so an inactive tab's box is skipped.
                if (visual is TextBox box && visual.Name == "DraftBox" && visual.IsVisible)
                {
                    box.Focus();
                    return;
                }
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Brings the window up onto a conversation with the given account selected.
    /// </summary>
    public void ShowConversation(string account)
    {
        // Not awaited, so the window shows before the selection may have changed; FocusDraft's
        // background post gives the switch time to land.
        Model?.ShowAsync(account);
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        FocusDraft();
    }

    /// <summary>
    /// The window's own close button only hides it, so it can be shown again later.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Without CloseForGood having set the flag, every close is cancelled and the window is
        // hidden instead.
        if (!_reallyClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Closes the window for good instead of hiding it.
    /// </summary>
    public void CloseForGood()
    {
        _reallyClosing = true;
        Close();
    }
}
