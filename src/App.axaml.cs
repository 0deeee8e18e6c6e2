using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Waypoint.Services;
using Waypoint.ViewModels;
using Waypoint.Views;

namespace Waypoint;

public class App : Application
{
    private static SingleInstance? _instance;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing a window must never end the app; the launcher lives on
            // hidden in the tray. Quitting stays an explicit Exit action.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Launched with --uninstall, run as the uninstaller.
            if (desktop.Args?.Contains("--uninstall") == true)
            {
                ShowUninstall(desktop);
                return;
            }

            // Kept in a static field so the first instance's handle lives as long as the app.
            _instance = new SingleInstance();
            if (!_instance.IsFirst)
            {
                // The game is already running — bring its window up rather than
                // starting a second, competing one.
                _instance.SignalFirst();
                // This copy hands off to the running one and exits at once; it registers no
                // handlers, so none of the usual startup happens.
                _instance.Dispose();
                desktop.Shutdown(0);
                return;
            }

            if (!FirstRun.IsInstalled)
            {
                ShowWelcome(desktop);
                return;
            }

            StartNormally(desktop);
        }

        // The uninstall, second-instance and first-run paths return early and skip the base call.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// First launch: ask where to install while nothing is set up yet, then
    /// (when convenient) relocate, register an uninstaller and start from the
    /// new home. Anything other than an explicit Install starts in place.
    /// </summary>
    private static void ShowWelcome(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var welcome = new WelcomeWindow();
        desktop.MainWindow = welcome;
        welcome.Closed += (_, _) =>
        {
            // Apply runs only on an explicit Install. When it didn't relocate, or the welcome was
            // dismissed, the app starts from where it is.
            if (welcome.Accepted &&
                FirstRun.Apply(welcome.DesktopShortcut, welcome.StartWithWindows).Relocated)
            {
                // Moved to the install folder: start the installed copy and
                // end this process. The single-instance handle is let go first, or the installed
                // copy finds it held, hands off to this one and exits. If the copy cannot be
                // started, this one starts from where it is.
                _instance?.Dispose();
                if (FirstRun.RestartFromInstall())
                {
                    desktop.Shutdown(0);
                    return;
                }
            }

            StartNormally(desktop);
        };
        welcome.Show();
    }

    /// <summary>
    /// Launched with <c>--uninstall</c>: show the removal dialog, then tear our
    /// own installation down.
    /// </summary>
    private static void ShowUninstall(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var window = new UninstallWindow();
        desktop.MainWindow = window;
        window.Closed += (_, _) =>
        {
            if (window.Confirmed)
            {
                Uninstaller.Remove(window.KeepGames, window.KeepSettings);
            }

            desktop.Shutdown(0);
        };
        window.Show();
    }

    /// <summary>
    /// Boots the game: establishes a session — resumed silently when one is
    /// remembered, otherwise through the sign-in form — then shows the
    /// launcher. Runs once installed.
    /// </summary>
    private static void StartNormally(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var model = new MainViewModel();
        var tray = new TrayPresence();

        // Update checks begin before any session exists.
        model.StartUpdateChecks();

        // `--tray` lets an autostarted copy — or anyone re-launching with the
        // flag — put the game away in the tray instead of taking the screen.
        bool startHidden = desktop.Args?.Contains("--tray") == true && tray.IsAvailable;

        // Decided once up front: exactly one of the splash and the sign-in form is created.
        bool willAttemptRestore = MainViewModel.HasRememberedSession;

        // --- Loading splash (shown only while a session is being restored).
        var splash = willAttemptRestore ? new SplashWindow { DataContext = model } : null;

        // --- Sign-in form (shown only if there's no session to restore).
        var signIn = !willAttemptRestore ? new SignInWindow { DataContext = model } : null;

        // The two can coexist briefly (sign-in behind the splash); the launcher
        // replaces both once a session is established.
        desktop.MainWindow = splash ?? (Avalonia.Controls.Window?)signIn;
        MainWindow? launcher = null;
        bool polling = false;
        // Set once quit begins, so the sign-in form's Closing handler lets quit's own close go ahead.
        bool quitting = false;

        // --- Tray commands.
        Action bringUpLauncher = () =>
        {
            // Before a session is established there is no launcher to bring up, so the request is
            // dropped.
            if (launcher == null)
            {
                return;
            }

            launcher.Show();
            if (launcher.WindowState == Avalonia.Controls.WindowState.Minimized)
            {
                launcher.WindowState = Avalonia.Controls.WindowState.Normal;
            }
            launcher.Activate();
        };
        // Tray and single-instance events may arrive off the UI thread, so window work is posted
        // to the dispatcher.
        Action showLauncher = () => Avalonia.Threading.Dispatcher.UIThread.Post(bringUpLauncher);
        Action openSettings = () => Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            bringUpLauncher();
            // Before sign-in, the settings dialog is owned by the splash or sign-in form instead.
            var owner = launcher ?? desktop.MainWindow;
            if (owner == null)
            {
                return;
            }

            var settings = new SettingsWindow { DataContext = new SettingsViewModel(model) };
            await settings.ShowDialog(owner);
        });
        Action quit = () =>
        {
            // Quitting removes the tray icon, closes every window and ends
            // the process.
            quitting = true;
            tray.Dispose();
            if (launcher != null)
            {
                // Flags the close as a real quit so the launcher doesn't treat it as hide-to-tray.
                launcher.IsQuitting = true;
                launcher.Close();
            }
            signIn?.Close();
            splash?.Close();
            desktop.Shutdown(0);
        };
        Action exitApp = () => Avalonia.Threading.Dispatcher.UIThread.Post(quit);

        if (_instance != null)
        {
            // A second launch hands off here: the running copy stands forward.
            _instance.ShowRequested += showLauncher;
        }
        tray.OpenRequested += showLauncher;
        tray.SettingsRequested += openSettings;
        tray.ExitRequested += exitApp;

        // Used when a restore fails or the player signs out. The new form is wired and made the
        // main window before the splash closes, so a window is always up while the swap happens.
        Action showSignIn = () =>
        {
            signIn = new SignInWindow { DataContext = model };
            Wire(signIn);
            desktop.MainWindow = signIn;
            signIn.Show();

            splash?.Close();
            splash = null;
        };

        // --- React once authenticated: open the launcher.
        model.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(MainViewModel.IsSignedIn))
            {
                return;
            }

            if (model.IsSignedIn)
            {
                launcher = new MainWindow { DataContext = model };
                launcher.CanHideToTray = tray.IsAvailable;
                // Hiding leaves the process alive, since ShutdownMode is OnExplicitShutdown.
                launcher.HideToTrayRequested += () => launcher?.Hide();
                launcher.QuitRequested += quit;
                desktop.MainWindow = launcher;
                // An autostarted session begins in the tray; the player
                // brings it up when they ask for it.
                if (!startHidden)
                {
                    launcher.Show();
                }
                // The tray start applies to the first sign-in only; after a sign-out and a fresh
                // sign-in the launcher shows normally.
                startHidden = false;

                // A sign-out followed by a sign-in raises IsSignedIn again; this flag keeps status
                // polling from being started twice.
                if (!polling)
                {
                    model.StartStatusPolling();
                    polling = true;
                }

                signIn?.Close();
                signIn = null;
                splash?.Close();
                splash = null;
            }
            else
            {
                // Signed out: back to the sign-in form.
                showSignIn();
                // The launcher closes only after the sign-in form is showing, so no gap appears
                // between the two windows.
                launcher?.Close();
                launcher = null;
            }
        };

        // --- Closing the sign-in form before a session is established quits
        // the application.
        void Wire(SignInWindow window) => window.Closing += (_, args) =>
        {
            // Once signed in, the form is being closed by the IsSignedIn handler, and once quitting,
            // by quit itself; either close must go ahead.
            if (model.IsSignedIn || quitting)
            {
                return; // the launcher has taken over by now, or the app is ending
            }
            // Cancelling and calling quit closes the form through quit's own path instead, which
            // also removes the tray icon and shuts down explicitly; under OnExplicitShutdown a
            // bare close would leave the process running.
            args.Cancel = true;
            quit();
        };

        if (signIn != null)
        {
            Wire(signIn);
        }
        splash?.Show();
        signIn?.Show();

        // --- Best-effort session restore (splash stays up while this runs).
        if (!willAttemptRestore)
        {
            return; // sign-in form is already on screen
        }

        // The continuation runs on the thread pool, so showing the sign-in form must be posted
        // back to the UI thread. Reading t.Result rethrows if the resume task faulted; only a
        // false result falls back to sign-in here.
        model.TryResumeAsync().ContinueWith(t =>
        {
            if (!t.Result)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(showSignIn);
            }
            // On success, the IsSignedIn handler above swaps in the launcher.
        }, System.Threading.Tasks.TaskScheduler.Default);
    }
}
