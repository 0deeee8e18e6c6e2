/*
 * Drives two or three signed-in accounts against one test hub and checks the social features
 * through their view models and headless views. The features covered are lobby chat, the players
 * tab, friend requests and direct messages. Each test starts its own hub with await using, so it
 * is disposed when the test ends. Most cross-account effects arrive asynchronously, so assertions
 * on the other account are preceded by Ui.Until with a condition and a label naming what is
 * awaited. The Show and Friend helpers are shared by the tests below it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Waypoint.Models;
using Waypoint.ViewModels;
using Waypoint.Views;

namespace Waypoint.Tests;

/// <summary>The lobby chat, the players roster, friends and direct messages between two accounts.</summary>
public class SocialTests
{
    /// <summary>
    /// Hosts a control in a shown 1000 by 700 window, so the text, button and menu lookups have a
    /// realised visual tree to search.
    /// </summary>
    private static Window Show(Control view)
    {
        var window = new Window { Content = view, Width = 1000, Height = 700 };
        window.Show();
        return window;
    }

    /// <summary>
    /// Waits until the named entry reaches the given state ("outgoing", "incoming" or "friend" in
    /// these tests), then returns it. Single throws if the name is listed more than once.
    /// </summary>
    private static async Task<WaypointFriend> Friend(MainViewModel model, string name, string state)
    {
        await Ui.Until(() => model.Friends.Any(f => f.Name == name && f.State == state), $"{name} as {state}");
        return model.Friends.Single(f => f.Name == name);
    }

    [AvaloniaFact]
    public async Task Lobby_chat_sends_receives_keeps_history_says_notices_collapses_and_copies()
    {
        await using var hub = await TestHub.StartAsync();
        var alice = await Ui.SignedIn();
        var bob = await Ui.SignedIn("bob");
        var view = new GlobalChatView { DataContext = bob };
        var window = Show(view);

        // Alice sends and bob's copy is checked, so this proves delivery through the hub rather
        // than a local echo.
        alice.DraftMessage = "hello lobby";
        await alice.SendMessageCommand.ExecuteAsync(null);
        await Ui.Until(() => bob.ChatMessages.Any(m => m.Text == "hello lobby"), "the line");
        // The sender appears under the character name "Ace", not the account name, and the line
        // must be the newest one.
        Assert.Equal(new ChatMessage("Ace", "hello lobby"), bob.ChatMessages.Last());
        Assert.Contains("hello lobby", Ui.Texts(window));
        Assert.Contains("Blaze", Ui.Texts(window));

        // Carol signs in after the line was sent, so finding it in her messages shows history is
        // replayed on join.
        var carol = await Ui.SignedIn("carol");
        await Ui.Until(() => carol.ChatMessages.Contains(new ChatMessage("Ace", "hello lobby")), "the history");
        Assert.Equal("Create a character in a game to chat here", carol.ChatPlaceholder);

        // Adding a friend that does not exist produces a notice in bob's lobby chat, sent as
        // "Waypoint", instead of an entry in the friend list.
        bob.AddFriendName = "nobody";
        await bob.AddFriendCommand.ExecuteAsync(null);
        await Ui.Until(() => bob.ChatMessages.Contains(new ChatMessage("Waypoint", "There is no account named nobody.")), "the notice");

        var scroll = Ui.Find<ScrollViewer>(view, s => s.Name == "ChatScroll");
        var clipboard = TopLevel.GetTopLevel(view)!.Clipboard!;
        // The first menu item copies the whole chat as "Name: text" lines. Reading the clipboard
        // with .Result blocks inside the Until condition.
        scroll.ContextMenu!.Items.OfType<MenuItem>().First().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Ui.Until(() => clipboard.TryGetTextAsync().Result?.Contains("Ace: hello lobby") == true, "copy all");
        // The last menu item copies only the newest line, which is the notice because it arrived
        // after "hello lobby".
        scroll.ContextMenu!.Items.OfType<MenuItem>().Last().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Ui.Until(() => clipboard.TryGetTextAsync().Result == "Waypoint: There is no account named nobody.", "copy last");

        // The collapse button shrinks the first Border to 48 high and removes the chat lines from
        // the window's text.
        Ui.Press(Ui.Button(view, "—"));
        Assert.Equal(48, Ui.Find<Border>(view).Height);
        Assert.DoesNotContain("hello lobby", Ui.Texts(window));
    }

    [AvaloniaFact]
    public async Task The_players_tab_counts_who_is_online_and_lists_who_is_in_a_game()
    {
        await using var hub = await TestHub.StartAsync();
        // The variable is set in the process before the game starts. The test later awaits play
        // and expects bob to leave the game.
        Environment.SetEnvironmentVariable("WAYPOINT_GAME_SECONDS", "3");
        var alice = await Ui.SignedIn();
        var bob = await Ui.SignedIn("bob");
        var window = Show(new SocialPanelView { DataContext = alice });

        // Ui.Playing returns a task that is awaited later, so the in-game checks run while bob is
        // still playing.
        var play = await Ui.Playing(bob, hub);
        await Ui.Until(() => alice.InGameCount == 1, "bob in game");
        Assert.Equal(2, alice.OnlineCount);
        var texts = Ui.Texts(window);
        Assert.Contains("SPLATTERBALL PLUS", texts);
        Assert.Contains("Blaze", texts);
        // The two spaces in "2  ONLINE" and "1  IN GAME" must match the panel's text exactly.
        Assert.Contains("2  ONLINE", texts);
        Assert.Contains("1  IN GAME", texts);
        Assert.Equal("Waypoint chat disabled whilst in-game", bob.ChatPlaceholder);

        // Once the game task finishes, the in-game count falls back to zero and the player groups
        // list becomes empty.
        await play;
        await Ui.Until(() => alice.InGameCount == 0, "bob leaving");
        Assert.Empty(alice.PlayerGroups);
    }

    [AvaloniaFact]
    public async Task Friends_are_asked_declined_cancelled_accepted_and_removed_with_their_states_and_alerts()
    {
        await using var hub = await TestHub.StartAsync();
        var alice = await Ui.SignedIn();
        var bob = await Ui.SignedIn("bob");
        // The panel shows bob's side, so the DECLINE and ACCEPT presses below act as bob on
        // alice's requests.
        var window = Show(new SocialPanelView { DataContext = bob });
        Ui.Press(Ui.Button(window, "FRIENDS"));

        alice.AddFriendName = "bob";
        await alice.AddFriendCommand.ExecuteAsync(null);
        Assert.Equal("Request sent", (await Friend(alice, "bob", "outgoing")).StatusText);
        Assert.Equal("Wants to be friends", (await Friend(bob, "alice", "incoming")).StatusText);
        // Only the receiving side counts a request as pending.
        Assert.True(bob.AnyPending);
        Assert.False(alice.AnyPending);
        Assert.Contains("Wants to be friends", Ui.Texts(window));

        // Declining clears the request on both accounts, not just on bob's.
        Ui.Press(Ui.Button(window, "DECLINE"));
        await Ui.Until(() => alice.HasNoFriends && bob.HasNoFriends, "the decline");

        alice.AddFriendName = "bob";
        await alice.AddFriendCommand.ExecuteAsync(null);
        // Removing an outgoing request cancels it, and the request also disappears from bob's
        // list.
        await alice.RemoveFriendCommand.ExecuteAsync(await Friend(alice, "bob", "outgoing"));
        await Ui.Until(() => alice.HasNoFriends && bob.HasNoFriends, "the cancel");

        alice.AddFriendName = "bob";
        await alice.AddFriendCommand.ExecuteAsync(null);
        await Friend(bob, "alice", "incoming");
        Ui.Press(Ui.Button(window, "ACCEPT"));
        Assert.Equal("Online", (await Friend(alice, "bob", "friend")).StatusText);
        Assert.True((await Friend(bob, "alice", "friend")).Online);
        Assert.Equal(1, bob.OnlineFriendCount);

        await bob.Messages.SendDirectAsync("alice", "psst");
        await Ui.Until(() => alice.Friends.Single().UnreadCount == 1, "the unread count");
        Assert.True(alice.AnyUnread);
        // The test expects AnyPending to be true for alice once she has an unread message, even
        // with no open request.
        Assert.True(alice.AnyPending);

        // Removing from one side ends the friendship on both accounts.
        await bob.RemoveFriendCommand.ExecuteAsync(bob.Friends.Single());
        await Ui.Until(() => alice.HasNoFriends && bob.HasNoFriends, "the removal");
    }

    [AvaloniaFact]
    public async Task Direct_messages_open_from_a_friend_arrive_in_a_window_and_keep_their_history()
    {
        await using var hub = await TestHub.StartAsync();
        var alice = await Ui.SignedIn();
        var bob = await Ui.SignedIn("bob");
        alice.AddFriendName = "bob";
        await alice.AddFriendCommand.ExecuteAsync(null);
        // The friendship is made through commands, not the panel, so both main windows start with
        // bob already a friend.
        await bob.AcceptFriendCommand.ExecuteAsync(await Friend(bob, "alice", "incoming"));
        var friend = await Friend(alice, "bob", "friend");
        new MainWindow { DataContext = alice }.Show();
        new MainWindow { DataContext = bob }.Show();

        // Messaging a friend opens a MessagesWindow whose DataContext is alice's Messages model,
        // with bob's conversation selected.
        alice.MessageFriendCommand.Execute(friend);
        var mine = TestApp.Desktop.Open.OfType<MessagesWindow>().Last();
        Assert.Same(alice.Messages, mine.DataContext);
        var talk = alice.Messages.Selected!;
        Assert.Equal("bob", talk.Account);
        talk.Draft = "hi bob";
        await talk.SendCommand.ExecuteAsync(null);
        // The sent line returns marked Mine, and the Until waits for it before the window's text
        // is checked.
        await Ui.Until(() => talk.Lines.Any(l => l.Text == "hi bob" && l.Mine), "the echo");
        Assert.Contains("hi bob", Ui.Texts(mine));

        // Bob never opens anything himself: the incoming message opens his window and selects
        // alice's conversation.
        await Ui.Until(() => TestApp.Desktop.Open.OfType<MessagesWindow>().Any(w => w.DataContext == bob.Messages), "bob's window");
        var theirs = TestApp.Desktop.Open.OfType<MessagesWindow>().Last(w => w.DataContext == bob.Messages);
        Assert.Equal("alice", bob.Messages.Selected!.Account);
        Assert.Contains("hi bob", Ui.Texts(theirs));
        // Showing the message in bob's open window brings his unread count for alice back to zero.
        await Ui.Until(() => bob.Friends.Single().UnreadCount == 0, "the read");

        // Closing the only tab empties Conversations. Reopening the friend then restores the
        // earlier line, so history outlives the tab.
        alice.Messages.CloseTabCommand.Execute(talk);
        Assert.Empty(alice.Messages.Conversations);
        alice.MessageFriendCommand.Execute(friend);
        await Ui.Until(() => alice.Messages.Selected?.Lines.Any(l => l.Text == "hi bob") == true, "the history");

        // Signing out closes alice's messages window.
        await alice.SignOutCommand.ExecuteAsync(null);
        Assert.DoesNotContain(mine, TestApp.Desktop.Open);
    }
}
