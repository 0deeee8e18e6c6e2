using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Waypoint.Services;

namespace Waypoint.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly WaypointSettings _settings;
    private readonly MainViewModel? _owner;

    /// <summary>True while the saved values are being loaded, so the change handlers below
    /// can tell the constructor setting them from a user flipping a switch.</summary>
    private readonly bool _loading = true;

    public ObservableCollection<WaypointLiveClient.OwnedCharacter> Characters { get; } = new();
    public bool HasCharacters => Characters.Count > 0;

    /// <summary>Whether Waypoint is running from its installed copy, which decides what
    /// "Start with Windows" means right now.</summary>
    public bool IsInstalled => FirstRun.IsInstalled;

    public SettingsViewModel() : this(null) { }

    public SettingsViewModel(MainViewModel? owner)
    {
        // Loaded before any property is set, because the change handlers save through this object.
        // The launcher's own copy, so neither saves old values over the other's choices.
        _settings = owner?.Settings ?? WaypointSettings.Load();
        _owner = owner;
        if (owner is not null)
        {
            foreach (var c in owner.MyCharacters)
            {
                Characters.Add(c);
            }
        }

        // No match, including an empty saved name, leaves no character selected.
        SelectedCharacter = Characters.FirstOrDefault(c =>
            string.Equals(c.Name, _settings.ChatCharacter, System.StringComparison.OrdinalIgnoreCase));
        CloseToTray = _settings.CloseToTray;
        // Read from the Registry and the Desktop rather than from settings, so the switches show
        // the real state.
        StartWithWindows = FirstRun.StartsWithWindows;
        DesktopShortcut = FirstRun.HasDesktopShortcut;
        // An empty saved root means the default folder is shown, while the settings keep the empty
        // value.
        GamesRoot = _settings.GamesRoot.Length > 0 ? _settings.GamesRoot : LauncherPaths.DefaultGamesRoot;

        // From here on every property change is a user action and gets persisted.
        _loading = false;
    }

    /// <summary>The character chat speaks as, across restarts.</summary>
    [ObservableProperty] private WaypointLiveClient.OwnedCharacter? selectedCharacter;

    /// <summary>Closing the window keeps Waypoint running in the tray rather than exiting.</summary>
    [ObservableProperty] private bool closeToTray;

    [ObservableProperty] private bool startWithWindows;

    /// <summary>An optional shortcut for people who would rather launch from the Desktop
    /// than the Start menu.</summary>
    [ObservableProperty] private bool desktopShortcut;

    /// <summary>The folder downloaded games are installed into.</summary>
    [ObservableProperty] private string gamesRoot = "";

    public bool IsSignedIn => _owner?.IsSignedIn ?? false;
    public string SignedInAccount => _owner?.SignedInAccount ?? "";

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (_owner is null)
        {
            return;
        }
        // Property notifications follow the await so they read the signed-out state of the owner.
        await _owner.SignOutCommand.ExecuteAsync(null);
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(SignedInAccount));
        SignedOut?.Invoke();
    }

    /// <summary>Raised once signing out has finished, so the window can update right away.</summary>
    public event System.Action? SignedOut;

    public void SetGamesRoot(string folder)
    {
        GamesRoot = folder;
        // The launcher is told as well, so it reads the selected game's state again.
        _owner?.SetGamesRoot(folder);
        // Saved directly because GamesRoot has no change handler of its own.
        _settings.GamesRoot = folder;
        _settings.Save();
    }

    partial void OnSelectedCharacterChanged(WaypointLiveClient.OwnedCharacter? value)
    {
        // Clearing the selection never erases the saved character.
        if (_loading || value is not { Name.Length: > 0 })
        {
            return;
        }
        _settings.ChatCharacter = value.Name;
        _settings.Save();
    }

    partial void OnCloseToTrayChanged(bool value)
    {
        if (_loading)
        {
            return;
        }
        // Stored as a string value, not the bool.
        _settings.CloseBehaviour = value ? "tray" : "exit";
        _settings.Save();
    }

    /// <summary>The setting and the Registry entry are the same thing, so they cannot
    /// disagree.</summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        if (!_loading)
        {
            FirstRun.SetStartWithWindows(value);
        }
    }

    /// <summary>Unlike the Start-menu entry this is not forced on by first run — a shortcut
    /// on the Desktop is clutter by default, where a Start-menu entry is expected of a
    /// Windows program.</summary>
    partial void OnDesktopShortcutChanged(bool value)
    {
        if (!_loading)
        {
            FirstRun.SetDesktopShortcut(value);
        }
    }
}
