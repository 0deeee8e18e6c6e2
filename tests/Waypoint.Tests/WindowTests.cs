/*
 * Checks how settings are saved, what closing the main window does, and how a newer launcher build
 * is staged. Each test starts its own hub, signs in, and then reads WaypointSettings back from
 * disk to confirm each change was saved at once, with no explicit save in between. The close test
 * relies on settings left by its own earlier steps.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Waypoint.Services;
using Waypoint.ViewModels;
using Waypoint.Views;

namespace Waypoint.Tests;

/// <summary>Settings, closing the main window, and the launcher's own update.</summary>
public class WindowTests
{
    [AvaloniaFact]
    public async Task Settings_save_the_chat_character_what_closing_does_and_the_games_folder_for_the_launcher()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        // The combo box below needs both characters loaded, because index 1 picks the second one.
        await Ui.Until(() => model.MyCharacters.Count == 2, "the characters");
        var window = new SettingsWindow { DataContext = new SettingsViewModel(model) };
        window.Show();
        Assert.Contains("alice", Ui.Texts(window));

        var settings = (SettingsViewModel)window.DataContext!;
        Ui.Find<ComboBox>(window).SelectedIndex = 1;
        // Unticking the tray option is stored as the close behaviour "exit".
        Ui.Find<CheckBox>(window, c => Ui.Texts(c).Contains("Keep it running in the notification area")).IsChecked = false;
        var elsewhere = Path.Combine(hub.Folder, "elsewhere");
        // The games folder is set under the hub's folder, so the install below lands in a place
        // the test owns.
        settings.SetGamesRoot(elsewhere);

        var saved = WaypointSettings.Load();
        Assert.Equal("Aldwyn", saved.ChatCharacter);
        Assert.Equal("exit", saved.CloseBehaviour);
        Assert.Equal(elsewhere, saved.GamesRoot);
        // Installing after the change puts the game under the new root, and the close behaviour
        // stays "exit".
        await model.InstallCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(elsewhere, "SplatterballPlus", "game.sh")));
        Assert.Equal("exit", WaypointSettings.Load().CloseBehaviour);
    }

    [AvaloniaFact]
    public async Task Closing_asks_then_hides_to_the_tray_with_a_notice_once_or_quits()
    {
        await using var hub = await TestHub.StartAsync();
        var settings = WaypointSettings.Load();
        // This is saved before signing in, so the first close shows the question instead of
        // acting.
        settings.CloseBehaviour = "ask";
        settings.Save();
        var model = await Ui.SignedIn();
        var window = new MainWindow { DataContext = model, CanHideToTray = true };
        int hidden = 0, quit = 0;
        window.HideToTrayRequested += () => hidden++;
        window.QuitRequested += () => quit++;
        window.Show();

        window.Close();
        await Ui.Until(() => TestApp.Desktop.Open.OfType<CloseChoiceWindow>().Any(), "the question");
        var choice = TestApp.Desktop.Open.OfType<CloseChoiceWindow>().Last();
        Assert.Contains("What should closing Waypoint do?", Ui.Texts(choice));
        // Continuing without changing the choice hides to the tray and saves "tray", so later
        // closes stop asking.
        Ui.Click(Ui.Button(choice, "CONTINUE"));
        await Ui.Until(() => hidden == 1, "hiding");
        Assert.Equal("tray", WaypointSettings.Load().CloseBehaviour);
        var notice = TestApp.Desktop.Open.OfType<TrayNoticeWindow>().Last();
        // Ticking the box saves the acknowledgement immediately, before the notice window is
        // closed.
        Ui.Find<CheckBox>(notice).IsChecked = true;
        Assert.True(WaypointSettings.Load().TrayNoticeAcknowledged);
        notice.Close();

        // With the notice acknowledged, the second close hides without opening another notice. The
        // test still expects IsVisible to read true on the window.
        window.Close();
        await Ui.Until(() => hidden == 2, "hiding again");
        Assert.Empty(TestApp.Desktop.Open.OfType<TrayNoticeWindow>());
        Assert.True(window.IsVisible);

        // A fresh SettingsViewModel writes the shared settings, so the already open window quits
        // on the next close.
        new SettingsViewModel(model).CloseToTray = false;
        window.Close();
        await Ui.Until(() => quit == 1, "quitting");
    }

    [AvaloniaFact]
    public async Task A_newer_launcher_on_the_feed_is_staged_checked_and_offered_with_a_restart()
    {
        // The hub's data is given an update entry whose file the hub can serve from its folder,
        // written on the next line.
        await using var hub = await TestHub.StartAsync(data =>
            data["update"] = new JsonObject { ["version"] = "99.0.0", ["file"] = "Waypoint-99", ["notes"] = "Faster lobby." });
        File.WriteAllText(Path.Combine(hub.Folder, "Waypoint-99"), "the new build");
        // The staged copy is expected next to the running executable's path with ".update"
        // appended.
        var staged = Environment.ProcessPath + ".update";
        var model = await Ui.SignedIn();
        var window = new MainWindow { DataContext = model };
        window.Show();

        model.StartUpdateChecks();
        await Ui.Until(() => model.UpdateReady, "the staged update");
        // The finally block deletes the staged file even when an assertion fails, so it does not
        // remain beside the test executable.
        try
        {
            Assert.Equal("the new build", File.ReadAllText(staged));
            // While an update is staged, play is blocked with a restart message.
            Assert.Equal("Restart Waypoint to finish updating first.", model.PlayBlockedReason);
            Assert.Contains("Faster lobby.", Ui.Texts(window));
            Assert.Contains("99.0.0", string.Join(" ", Ui.Texts(window)));
            Assert.True(Ui.Button(window, "RESTART").IsEffectivelyVisible);
        }
        finally
        {
            File.Delete(staged);
        }
    }
}
