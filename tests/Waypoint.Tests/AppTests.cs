/*
 * Drives the real App start-up on the headless desktop lifetime and checks each path a user can
 * take from launch: the first-run welcome, resuming or losing a remembered session, signing out
 * from settings, the tray menu, a second start and the uninstall window. Each test first starts
 * its own TestHub, which points WAYPOINT_HOME at a fresh folder, so session, settings and game
 * files never carry over between tests. Ui.StartApp reruns OnFrameworkInitializationCompleted on
 * the one shared TestDesktop after clearing MainWindow and ShutdownCode, so assertions read that
 * object after each start. The tray is reached by reflection, and its private event delegates are
 * invoked directly.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Waypoint.Services;
using Waypoint.ViewModels;
using Waypoint.Views;

namespace Waypoint.Tests;

/// <summary>The launcher as App starts it: first run, resume, sign-out, tray, uninstall.</summary>
public class AppTests
{
    [AvaloniaFact]
    public async Task First_run_asks_where_to_install_and_Not_now_goes_on_to_sign_in()
    {
        await using var hub = await TestHub.StartAsync();
        var desktop = Ui.StartApp();

        var welcome = Assert.IsType<WelcomeWindow>(desktop.MainWindow);
        Assert.Contains("Waypoint will be copied to " + hub.Home, Ui.Texts(welcome));
        Ui.Click(Ui.Button(welcome, "NOT NOW"));

        var signIn = Assert.IsType<SignInWindow>(desktop.MainWindow);
        Assert.Contains("Sign in to your Waypoint account.", Ui.Texts(signIn));
        // Declining with Not now must leave Accepted false, so nothing was copied to the home
        // folder named above.
        Assert.False(welcome.Accepted);

        // Closing the form before signing in quits.
        signIn.Close();
        // Open is kept by the window-closed class handler, so a closed form drops out of it.
        Assert.DoesNotContain(signIn, TestApp.Desktop.Open);
        // TestDesktop records the exit code instead of stopping the dispatcher, so 0 here means
        // App asked for a normal shutdown.
        Assert.Equal(0, desktop.ShutdownCode);
    }

    [AvaloniaFact]
    public async Task A_remembered_session_resumes_behind_the_splash_and_an_expired_one_falls_back_to_sign_in()
    {
        await using var hub = await TestHub.StartAsync();
        // Ui.SignedIn goes through the sign-in command, which leaves a session file on disk for
        // the next start to pick up.
        var first = await Ui.SignedIn();
        Assert.True(MainViewModel.HasRememberedSession);

        var desktop = Ui.StartApp();
        Ui.Click(Ui.Button((Window)desktop.MainWindow!, "NOT NOW"));
        var splash = Assert.IsType<SplashWindow>(desktop.MainWindow);
        // Either splash text is accepted because the resume may already have moved past signing in
        // by the time the texts are read.
        Assert.Contains(Ui.Texts(splash), t => t is "Signing in…" or "Starting…");
        await Ui.Until(() => desktop.MainWindow is MainWindow, "the resumed session");
        Assert.Equal("alice", ((MainViewModel)desktop.MainWindow!.DataContext!).SignedInAccount);

        // Overwrites the file with a token the hub never issued, so the next start's resume is
        // refused.
        RememberedSession.Save("alice", "no-such-session");
        desktop = Ui.StartApp();
        Ui.Click(Ui.Button((Window)desktop.MainWindow!, "NOT NOW"));
        await Ui.Until(() => desktop.MainWindow is SignInWindow, "the sign-in form");
        Assert.Contains("Your session has expired.", Ui.Texts(desktop.MainWindow!));
        Assert.Contains("alice", Ui.Texts(desktop.MainWindow!));
        Assert.False(MainViewModel.HasRememberedSession);
    }

    [AvaloniaFact]
    public async Task Signing_out_from_settings_ends_the_session_and_goes_back_to_sign_in()
    {
        await using var hub = await TestHub.StartAsync();
        var desktop = Ui.StartApp();
        var launcher = await Ui.SignInThroughApp(desktop);
        var model = (MainViewModel)launcher.DataContext!;
        var token = RememberedSession.Load()!.Value.Token;

        // The settings button has no text label, only the gear glyph as its content, so it is
        // found by that.
        Ui.Click(Ui.Find<Button>(launcher, b => b.Content as string == "⚙"));
        await Ui.Until(() => TestApp.Desktop.Open.OfType<SettingsWindow>().Any(), "the settings window");
        var settings = TestApp.Desktop.Open.OfType<SettingsWindow>().Last();
        Assert.Contains("alice", Ui.Texts(settings));
        ((SettingsViewModel)settings.DataContext!).CloseToTray = false;
        Ui.Button(settings, "SIGN OUT").Command!.Execute(null);

        // Both conditions are needed: MainWindow switches to the form before the old launcher
        // window has finished closing.
        await Ui.Until(() => desktop.MainWindow is SignInWindow && !TestApp.Desktop.Open.Contains(launcher), "the sign-in form");
        Assert.False(model.IsSignedIn);
        Assert.Empty(model.ChatMessages);
        Assert.Empty(model.PlayerGroups);
        Assert.False(MainViewModel.HasRememberedSession);
        Assert.DoesNotContain(settings, TestApp.Desktop.Open);
        Assert.Equal("exit", WaypointSettings.Load().CloseBehaviour);
        var api = new WaypointApi(WaypointSettings.Load());
        Assert.Equal("Your session has expired.", (await api.ResumeAsync(token)).Error);
    }

    [AvaloniaFact]
    public async Task The_tray_opens_the_launcher_and_settings_and_exits()
    {
        await using var hub = await TestHub.StartAsync();
        var desktop = Ui.StartApp("--tray");
        var launcher = await Ui.SignInThroughApp(desktop);
        Assert.False(launcher.IsVisible);

        var tray = TrayOf((MainViewModel)launcher.DataContext!);
        // The icon shows only when the application holds it, with the menu that reaches the launcher.
        var icon = Assert.Single(TrayIcon.GetIcons(Avalonia.Application.Current!) ?? []);
        // Separators are filtered out so that only the three labelled entries and their order are
        // compared.
        Assert.Equal(["Open Waypoint", "Settings", "Exit Waypoint"], icon.Menu!.Items.OfType<NativeMenuItem>().Where(i => i is not NativeMenuItemSeparator).Select(i => i.Header));
        Raise(tray, nameof(TrayPresence.OpenRequested));
        await Ui.Until(() => launcher.IsVisible, "the launcher");

        Raise(tray, nameof(TrayPresence.SettingsRequested));
        await Ui.Until(() => TestApp.Desktop.Open.OfType<SettingsWindow>().Any(), "the settings window");
        TestApp.Desktop.Open.OfType<SettingsWindow>().Last().Close();

        Raise(tray, nameof(TrayPresence.ExitRequested));
        await Ui.Until(() => !TestApp.Desktop.Open.Contains(launcher), "the launcher closing");
        // IsQuitting marks a close that exits instead of hiding to the tray, so the launcher
        // really left Open.
        Assert.True(launcher.IsQuitting);
        Assert.Equal(0, desktop.ShutdownCode);
    }

    /// <summary>The tray icon App made for this model, from the start-up closure that holds both.</summary>
    private static TrayPresence TrayOf(MainViewModel model)
    {
        // Finds the TrayPresence by reading ObservableObject's private PropertyChanged delegate on
        // the model, then looking through each handler's target object for a public field named
        // tray; Single requires exactly one handler target to carry it.
        var handlers = (Delegate)typeof(CommunityToolkit.Mvvm.ComponentModel.ObservableObject)
            .GetField("PropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(model)!;
        return handlers.GetInvocationList().Select(h => h.Target!)
            .Select(t => t.GetType().GetField("tray")?.GetValue(t)).OfType<TrayPresence>().Single();
    }

    /// <summary>
    /// A field-like event keeps its delegate in a private field of the same name, so invoking that
    /// Action fires the event as the tray menu would.
    /// </summary>
    private static void Raise(TrayPresence tray, string name)
        => ((Action)typeof(TrayPresence).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!)();

    [AvaloniaFact]
    public async Task A_second_start_runs_beside_the_first_here()
    {
        await using var hub = await TestHub.StartAsync();
        var desktop = Ui.StartApp();
        var firstWelcome = desktop.MainWindow;
        // The second start reuses the same TestDesktop, so MainWindow is replaced while the first
        // welcome window stays open and visible.
        Ui.StartApp();
        Assert.IsType<WelcomeWindow>(desktop.MainWindow);
        Assert.NotSame(firstWelcome, desktop.MainWindow);
        Assert.True(firstWelcome!.IsVisible);
    }

    [AvaloniaFact]
    public async Task Request_one_opens_the_register_page()
    {
        await using var hub = await TestHub.StartAsync();
        // Process.Start with the shell hands a page to xdg-open; this one writes down what it was given.
        var bin = Path.Combine(hub.Folder, "bin");
        Directory.CreateDirectory(bin);
        var opened = Path.Combine(hub.Folder, "opened");
        // The script writes its first argument, the page to open, into the opened file.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the folder first on PATH makes the script win over any real xdg-open.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var form = new SignInWindow { DataContext = new MainViewModel() };
            form.Show();
            Ui.Click(Ui.Button(form, "Request one"));
            // The script runs in its own process, so the test waits until the file exists and has
            // content.
            await Ui.Until(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, "the browser");
            Assert.Equal("https://accounts.example/register", File.ReadAllText(opened).Trim());
        }
        finally
        {
            // PATH is restored even on failure, because the process environment is shared by every
            // later test.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public async Task Uninstalling_keeps_the_games_when_asked_and_removes_the_settings()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        // Installing first gives the uninstall window a games folder to report and keep.
        await model.InstallCommand.ExecuteAsync(null);
        // The settings path is taken before uninstalling so the test checks the same file
        // afterwards.
        var settings = LauncherPaths.Settings;

        var desktop = Ui.StartApp("--uninstall");
        var window = Assert.IsType<UninstallWindow>(desktop.MainWindow);
        Assert.Contains(Ui.Texts(window), t => t.StartsWith("Installed games (", StringComparison.Ordinal));
        // Selecting the keep-games option means REMOVE must delete the settings and session but
        // leave the game files.
        Ui.Find<RadioButton>(window, r => r.Name == "KeepGamesOption").IsChecked = true;
        Ui.Click(Ui.Button(window, "REMOVE"));

        Assert.Equal(0, desktop.ShutdownCode);
        Assert.False(File.Exists(settings));
        Assert.False(File.Exists(LauncherPaths.Session));
        Assert.True(File.Exists(Path.Combine(LauncherPaths.DefaultGamesRoot, "SplatterballPlus", "game.sh")));
    }
}
