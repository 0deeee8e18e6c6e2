using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Waypoint.Models;
using Waypoint.Services;

namespace Waypoint.ViewModels;

/// <summary>
/// Converts a message's "mine" flag into bubble alignment. Only a boxed true counts, so null or any
/// non-bool lands on the left.
/// </summary>
public sealed class MineAlignment : IValueConverter
{
    /// <summary>
    /// One shared instance for XAML to reference statically; the converter holds no state.
    /// </summary>
    public static readonly MineAlignment Instance = new();

    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is true ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    /// <summary>
    /// Bindings through this converter are one-way; a two-way binding would throw here.
    /// </summary>
    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException("Display only.");
}

/// <summary>
/// Picks the bubble colour from the same "mine" flag, with anything but true treated as the other
/// party's.
/// </summary>
public sealed class MineBackground : IValueConverter
{
    public static readonly MineBackground Instance = new();

    /// <summary>
    /// Brushes are built once and shared by every message rather than allocated per conversion.
    /// </summary>
    private static readonly IBrush Mine = new SolidColorBrush(Color.Parse("#25503C"));
    private static readonly IBrush Theirs = new SolidColorBrush(Color.Parse("#232830"));

    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is true ? Mine : Theirs;

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException("Display only.");
}

/// <summary>
/// Maps an online flag to a presence dot colour; null or false both read as offline.
/// </summary>
public sealed class PresenceBrush : IValueConverter
{
    public static readonly PresenceBrush Instance = new();

    private static readonly IBrush Online = new SolidColorBrush(Color.Parse("#63DF79"));
    private static readonly IBrush Offline = new SolidColorBrush(Color.Parse("#4A515C"));

    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is true ? Online : Offline;

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException("Display only.");
}

/// <summary>The multi-conversation panel's model. It sends through the shared live client
/// it is attached to, and forgets everything when the account signs out.</summary>
public partial class MessagesViewModel : ObservableObject
{
    /// <summary>
    /// Null while signed out or not yet attached, and the send and read calls then complete as
    /// no-ops.
    /// </summary>
    private WaypointLiveClient? _live;

    /// <summary>Which conversation is in front. Null is the panel's list view.</summary>
    [ObservableProperty] private ConversationViewModel? selected;

    public ObservableCollection<ConversationViewModel> Conversations { get; } = new();

    public bool HasConversations => Conversations.Count > 0;

    /// <summary>Raised for an incoming message on a conversation the user is not looking
    /// at.</summary>
    public event System.Action<ConversationViewModel>? Alerted;

    public MessagesViewModel()
    {
        // HasConversations is computed, so it has to be re-raised on every add, remove or clear.
        Conversations.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasConversations));
    }

    /// <summary>Forget an account's conversations. Nothing here is sent until asked for,
    /// so there is no protocol to tell the server, but holding a signed-out account's mail
    /// on screen is its own privacy question.</summary>
    public void SignedOut()
    {
        // Dropped before clearing, so nothing opened after sign-out requests history through the
        // old client.
        _live = null;
        // Cleared before the list so OnSelectedChanged runs while the conversations still exist.
        Selected = null;
        Conversations.Clear();
    }

    /// <summary>Wire conversations to the server and fetch the history of those already
    /// open.</summary>
    public void Attach(WaypointLiveClient live)
    {
        // Handlers are added on every call and never removed, so attaching the same client twice
        // delivers each event twice.
        _live = live;
        live.DirectReceived += OnDirect;
        live.DirectHistoryReceived += OnHistory;
        live.FriendsReceived += OnFriends;
        foreach (var c in Conversations)
        {
            // Fire-and-forget; the reply arrives through OnHistory, which replaces each thread's
            // lines.
            _ = live.RequestHistoryAsync(c.Account);
        }
    }

    public Task SendDirectAsync(string account, string text)
        => _live?.SendDirectAsync(account, text) ?? Task.CompletedTask;

    public Task MarkReadAsync(string account) => _live?.MarkReadAsync(account) ?? Task.CompletedTask;

    /// <summary>The conversation with an account, creating it the first time it is asked
    /// for. Creation also fetches the stored history, so opening a friend lands on the
    /// earlier messages rather than an empty thread.</summary>
    public ConversationViewModel Open(string account)
    {
        // Accounts match case-insensitively, so "Bob" and "bob" share one conversation.
        var existing = Conversations.FirstOrDefault(c =>
            string.Equals(c.Account, account, System.StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }
        var c = new ConversationViewModel(account, this);
        Conversations.Add(c);
        // Skipped while detached; Attach requests history for every open conversation once a
        // client arrives.
        _ = _live?.RequestHistoryAsync(account);
        return c;
    }

    public async Task ShowAsync(string account)
    {
        var conversation = Open(account);
        Selected = conversation;
        // Setting Selected already marks it read through OnSelectedChanged, so this sends a second
        // read for the same thread.
        await conversation.MarkReadAsync();
    }

    public void Close(ConversationViewModel conversation)
    {
        Conversations.Remove(conversation);
        if (Selected == conversation)
        {
            // Falls to the first remaining conversation, or null (the list view) when none are
            // left.
            Selected = Conversations.FirstOrDefault();
        }
    }

    [RelayCommand]
    private void CloseTab(ConversationViewModel? conversation)
    {
        if (conversation is not null)
        {
            Close(conversation);
        }
    }

    private static DirectMessageLine ToLine(WaypointLiveClient.DirectLine line)
        => new(line.From, line.Text, line.At, line.Mine);

    /// <summary>
    /// Client events can arrive off the UI thread, and the collection and properties are bound, so
    /// all work is posted.
    /// </summary>
    private void OnDirect(WaypointLiveClient.DirectLine line) => Dispatcher.UIThread.Post(() =>
    {
        // Our own sends are echoed back by the server, so this is one code path for both —
        // the conversation is filed under whoever it is with, which for a send to a friend
        // and that friend's reply are the same string.
        var conversation = Open(line.With);
        conversation.Append(ToLine(line));
        // No alert for our own echoed sends or for the thread already in front.
        if (line.Mine || conversation.IsActive)
        {
            return;
        }
        Alerted?.Invoke(conversation);
    });

    private void OnHistory(string account, List<WaypointLiveClient.DirectLine> lines) =>
        Dispatcher.UIThread.Post(() =>
        {
            // An empty account name would open a nameless conversation, so such replies are
            // dropped.
            if (account.Length == 0)
            {
                return;
            }
            // Opening here means history for a thread closed meanwhile reopens it.
            Open(account).Replace(lines.Select(ToLine));
        });

    private void OnFriends(List<WaypointLiveClient.FriendLine> friends) => Dispatcher.UIThread.Post(() =>
    {
        // Status flows in too, because "is my friend online" is the thread's most useful
        // fact and the friends list already computes it.
        foreach (var friend in friends)
        {
            // Only friends with an open conversation are updated; no thread is created here.
            var c = Conversations.FirstOrDefault(c =>
                string.Equals(c.Account, friend.Name, System.StringComparison.OrdinalIgnoreCase));
            if (c is null)
            {
                continue;
            }
            c.Online = friend.Online;
            c.Location = friend.Location;
            // Never clear what the thread has just displayed: a read receipt and a
            // notification can race, and the server's count catches up rather than down.
            c.Unread = c.IsActive ? 0 : friend.Unread;
        }
    });

    /// <summary>Keeps <see cref="ConversationViewModel.IsActive"/> true only on the
    /// conversation in front.</summary>
    partial void OnSelectedChanged(ConversationViewModel? value)
    {
        foreach (var c in Conversations)
        {
            // Exactly one conversation is active, or none when value is null.
            c.IsActive = c == value;
        }
        // Opening a conversation is reading it.
        _ = value?.MarkReadAsync();
    }
}
