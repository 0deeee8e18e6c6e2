/*
 * Checks the game side of the launcher against a TestHub: the game list and its button text,
 * installing with hash check and MAIN.DAT rewrite, updating when the hub's version moves on,
 * playing with user.dat and the game's log, repair, uninstall from the context menu and the online
 * counts. Most tests sign in a MainViewModel with Ui.SignedIn and either drive its commands
 * directly or show a MainWindow bound to it and read texts back with Ui.Texts. Install state is
 * read from the games folder under WAYPOINT_HOME, which each TestHub makes fresh.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Waypoint.Services;
using Waypoint.ViewModels;
using Waypoint.Views;

namespace Waypoint.Tests;

/// <summary>Browsing, installing, updating, playing, repairing and removing games.</summary>
public class GameTests
{
    /// <summary>
    /// The first game's folder; the tests install that game because it is the one selected after
    /// sign-in.
    /// </summary>
    private static string Folder => Path.Combine(LauncherPaths.DefaultGamesRoot, "SplatterballPlus");

    [AvaloniaFact]
    public async Task The_main_window_lists_the_games_and_shows_what_the_selected_ones_button_will_do()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        var window = new MainWindow { DataContext = model };
        window.Show();

        var texts = Ui.Texts(window);
        Assert.Contains("alice", texts);
        Assert.Contains("Connected", texts);
        Assert.Contains("Classic multiplayer paintball", texts);
        Assert.Contains("ONLINE", texts);
        Assert.Contains("INSTALL", texts);
        // One nav button per game the hub lists; the test data yields four.
        Assert.Equal(4, window.GetVisualDescendants().OfType<Button>().Count(b => b.Classes.Contains("game-nav")));

        // Press uses the button's command when it has one, so selection runs as it would from a
        // click.
        Ui.Press(Ui.Button(window, "Magestorm"));
        Assert.Contains("Classic multiplayer arena combat", Ui.Texts(window));
        Assert.True(Ui.Button(window, "Magestorm").Classes.Contains("selected"));

        Ui.Press(Ui.Button(window, "Spellbinder: The Nexus Conflict"));
        Assert.Contains("UNAVAILABLE", Ui.Texts(window));
        Assert.False(Ui.Button(window, "UNAVAILABLE").IsEffectivelyEnabled);
        // The disabled button and this reason come together: the view model explains why the
        // button is off.
        Assert.Equal("This game has not been unlocked for your account yet.", model.PlayBlockedReason);

        Ui.Press(Ui.Button(window, "NewAlpha"));
        Assert.Contains("COMING SOON", Ui.Texts(window));
        Assert.Contains("NEWALPHA", Ui.Texts(window));
        Assert.Equal("This game is not ready yet.", model.PlayBlockedReason);
        // BindingErrors gathers warnings from Avalonia's binding log area, so an empty list means
        // the window bound no wrong names.
        Assert.Empty(BindingErrors.Instance.Seen);
    }

    [AvaloniaFact]
    public async Task Installing_fetches_checks_and_extracts_the_game_and_points_MAIN_DAT_at_the_hub()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        var stages = new List<string>();
        model.PropertyChanged += (_, e) =>
        {
            // Only non-empty stages are kept, so the reset to empty after the install does not
            // clutter the list.
            if (e.PropertyName == nameof(MainViewModel.InstallStage) && model.InstallStage.Length > 0) stages.Add(model.InstallStage);
        };

        // With the game not installed, the primary action is to install it.
        await model.PrimaryCommand.ExecuteAsync(null);

        Assert.Contains(stages, s => s.StartsWith("Downloading", StringComparison.Ordinal));
        Assert.Equal("PLAY", model.PlayButtonText);
        // A new GameInstaller reads the version from the marker on disk, not from the model's
        // memory.
        Assert.Equal("1.0.0", new GameInstaller(new WaypointApi(WaypointSettings.Load()), WaypointSettings.Load()).InstalledVersion("SplatterballPlus"));
        Assert.Equal(["game stand-in settings", "address=127.0.0.1", $"port={hub.Data["gamePort"]}"], File.ReadAllLines(Path.Combine(Folder, "MAIN.DAT")));
        // The launch script must be executable after extraction, or starting the game would fail.
        Assert.True(File.GetUnixFileMode(Path.Combine(Folder, "game.sh")).HasFlag(UnixFileMode.UserExecute));
    }

    [AvaloniaFact]
    public async Task A_newer_version_on_the_hub_turns_the_button_to_UPDATE_and_updating_installs_it()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        await model.PrimaryCommand.ExecuteAsync(null);

        // Raising the first game's version and saving the file is enough, because the hub reads
        // its data afresh for each request.
        hub.Data["games"]![0]!["version"] = "1.1.0";
        hub.Save();
        await model.RefreshGamesAsync();
        Assert.Equal("UPDATE", model.PlayButtonText);

        await model.PrimaryCommand.ExecuteAsync(null);
        Assert.Equal("PLAY", model.PlayButtonText);
        // The install marker must now carry the new version.
        Assert.Contains("\"1.1.0\"", File.ReadAllText(Path.Combine(Folder, "waypoint.installed.json")));
    }

    [AvaloniaFact]
    public async Task Playing_prepares_user_dat_starts_the_game_with_its_token_and_reads_RUNNING_until_it_exits()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        var window = new MainWindow { DataContext = model };
        window.Show();
        var game = Ui.Button(window, "Splatterball Plus");
        // Raising ContextRequested builds and opens the menu; it is closed again so it does not
        // stay open while the game starts.
        game.RaiseEvent(new ContextRequestedEventArgs());
        game.ContextMenu!.Close();
        // Playing returns the running play task once the hub counts the account in a game, so the
        // assertions below happen mid-game.
        var play = await Ui.Playing(model, hub);

        Assert.Equal("RUNNING", model.PlayButtonText);
        // A running game cannot be repaired or removed.
        game.RaiseEvent(new ContextRequestedEventArgs());
        Assert.All(game.ContextMenu.Items.OfType<MenuItem>().Where(i => i.Header is "Repair" or "Uninstall"), item => Assert.False(item.IsEffectivelyEnabled));
        Assert.Contains("account=bmjdf", File.ReadAllLines(Path.Combine(Folder, "user.dat")));
        Assert.Contains("password=xbzqpjou", File.ReadAllLines(Path.Combine(Folder, "user.dat")));
        await play;
        Assert.Equal("PLAY", model.PlayButtonText);
        Assert.Equal("", model.LaunchError);
        // The game process writes what it received to the file named by WAYPOINT_GAME_LOG, which
        // TestHub set.
        var log = File.ReadAllLines(hub.GameLog);
        Assert.Contains("account: alice", log);
        Assert.Contains("address: 127.0.0.1", log);
        Assert.Contains("user.dat: account=bmjdf", log);
        Assert.Contains("hub: OK", log);
    }

    [AvaloniaFact]
    public async Task Repair_puts_back_what_went_missing()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        await model.PrimaryCommand.ExecuteAsync(null);
        // Removes a file the archive has and adds one it lacks, so repair must both restore and
        // clear.
        File.Delete(Path.Combine(Folder, "game.sh"));
        File.WriteAllText(Path.Combine(Folder, "stray.txt"), "left by hand");

        await model.RepairCommand.ExecuteAsync(null);

        Assert.True(File.Exists(Path.Combine(Folder, "game.sh")));
        Assert.False(File.Exists(Path.Combine(Folder, "stray.txt")));
        Assert.Equal("PLAY", model.PlayButtonText);
    }

    [AvaloniaFact]
    public async Task Uninstalling_from_the_games_menu_asks_first_then_removes_the_folder()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        await model.PrimaryCommand.ExecuteAsync(null);
        var window = new MainWindow { DataContext = model };
        window.Show();

        // The context menu exists without being opened, so its items can be reached directly.
        var menu = Ui.Button(window, "Splatterball Plus").ContextMenu!;
        var uninstall = menu.Items.OfType<MenuItem>().Single(i => i.Header as string == "Uninstall");
        // Raising the click event runs the menu item's handler, which must ask before touching the
        // folder.
        uninstall.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Ui.Until(() => TestApp.Desktop.Open.OfType<ConfirmWindow>().Any(), "the confirmation");
        var confirm = TestApp.Desktop.Open.OfType<ConfirmWindow>().Last();
        Assert.Contains("Remove Splatterball Plus?", Ui.Texts(confirm));
        // Nothing is removed until the confirmation is answered.
        Assert.True(Directory.Exists(Folder));

        Ui.Click(Ui.Button(confirm, "REMOVE GAME"));
        await Ui.Until(() => !Directory.Exists(Folder), "the folder going");
        Assert.Equal("INSTALL", model.PlayButtonText);
    }

    [AvaloniaFact]
    public async Task Status_shows_the_hub_and_how_many_play_each_game()
    {
        await using var hub = await TestHub.StartAsync();
        // Three seconds keeps bob's game running long enough for alice's refresh to count it; each
        // new TestHub sets it back to one.
        Environment.SetEnvironmentVariable("WAYPOINT_GAME_SECONDS", "3");
        var alice = await Ui.SignedIn();
        var bob = await Ui.SignedIn("bob");
        var window = new MainWindow { DataContext = alice };
        window.Show();
        var play = await Ui.Playing(bob, hub);

        await alice.RefreshStatusAsync();
        Assert.Equal(1, alice.SelectedGame.PlayersOnline);
        Assert.Equal(1, alice.Games[0].Game.PlayersOnline);
        Assert.Contains("1", Ui.Texts(window));
        await play;

        // Stopping the hub early makes the next status refresh fail, which must read as offline.
        await hub.DisposeAsync();
        await alice.RefreshStatusAsync();
        Assert.False(alice.IsServerOnline);
        Assert.Contains("OFFLINE", Ui.Texts(window));
    }
}
