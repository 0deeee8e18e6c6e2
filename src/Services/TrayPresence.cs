using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Waypoint.Services;

/// <summary>
/// A notification-area icon, so a notice still reaches the person when the window is
/// not on screen.
/// </summary>
public sealed class TrayPresence : IDisposable
{
    /// <summary>
    /// Null means the platform gave no tray; every member checks for that and does nothing.
    /// </summary>
    private readonly TrayIcon? _icon;

    /// <summary>Whether the platform gave us a tray icon at all.</summary>
    public bool IsAvailable => _icon is not null;

    public event Action? OpenRequested;

    public event Action? SettingsRequested;

    public event Action? ExitRequested;

    public TrayPresence()
    {
        try
        {
            _icon = new TrayIcon
            {
                ToolTipText = "Waypoint",
                IsVisible = true,
            };

            try
            {
                // Loaded from the application's embedded assets, so a bad asset path fails here
                // and not at build.
                using var stream = AssetLoader.Open(new Uri("avares://Waypoint/Assets/waypoint.ico"));
                _icon.Icon = new WindowIcon(new Bitmap(stream));
            }
            catch (Exception)
            {
                // An icon without its picture still carries the menu.
            }

            var open = new NativeMenuItem("Open Waypoint");
            open.Click += (_, _) => OpenRequested?.Invoke();

            var settings = new NativeMenuItem("Settings");
            settings.Click += (_, _) => SettingsRequested?.Invoke();

            var exit = new NativeMenuItem("Exit Waypoint");
            exit.Click += (_, _) => ExitRequested?.Invoke();

            _icon.Menu = new NativeMenu
            {
                open,
                settings,
                new NativeMenuItemSeparator(),
                exit,
            };

            // A bare click on the icon means "open".
            _icon.Clicked += (_, _) => OpenRequested?.Invoke();

            // The platform makes the notification-area icon only for a TrayIcon the application
            // holds; one that is only constructed never shows.
            TrayIcon.SetIcons(Application.Current!, new TrayIcons { _icon });
        }
        catch (Exception)
        {
            // No tray on this platform. The launcher works without one.
            _icon = null;
        }
    }

    /// <summary>
    /// Shows a notice in the icon's tooltip, or clears it when the message is empty.
    /// </summary>
    /// <param name="message">What to say</param>
    public void Notify(string message)
    {
        if (_icon is null)
        {
            return;
        }

        // An empty message puts back the plain "Waypoint" tooltip set at construction.
        _icon.ToolTipText = message.Length > 0 ? "Waypoint - " + message : "Waypoint";
    }

    public void Dispose()
    {
        if (_icon is null)
        {
            return;
        }

        // Hidden before disposing so the icon leaves the notification area straight away.
        _icon.IsVisible = false;
        _icon.Dispose();
    }
}
