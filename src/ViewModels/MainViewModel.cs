using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Waypoint.Models;
using Waypoint.Services;

namespace Waypoint.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    public MainViewModel()
    {
        var splatterballPlus = new GameDefinition(
            "splatterball-plus",
            "Splatterball Plus",
            "SPLATTERBALL PLUS",
            "Classic multiplayer paintball",
            true,
            0,
            true);

        Games = new ObservableCollection<GameNavigationItemViewModel>
        {
            new(splatterballPlus) { IsSelected = true },
            new(new GameDefinition("spellbinder", "Spellbinder: The Nexus Conflict", "SPELLBINDER", "The Nexus Conflict", true, 0, false)),
            new(new GameDefinition("magestorm", "Magestorm", "MAGESTORM", "Classic multiplayer arena combat", true, 0, false)),
            new(new GameDefinition("newalpha", "NewAlpha", "NEWALPHA", "A new world in development", false, 0, false))
        };

        SelectedGame = splatterballPlus;

        PlayerGroups = new ObservableCollection<PlayerGroup>
        {
            new("SPLATTERBALL PLUS", [new PlayerPresence("Rook", "Clubhouse"), new PlayerPresence("Wren", "Castle Splat")]),
            new("SPELLBINDER", [new PlayerPresence("Merlin", "Tavern")]),
            new("MAGESTORM", [new PlayerPresence("Sorcerer", "Lobby")]),
            new("NEWALPHA", [new PlayerPresence("Citizen 123", "Town Square")])
        };

        Friends = new ObservableCollection<WaypointFriend>();

        ChatMessages = new ObservableCollection<ChatMessage>
        {
            new("Rook", "Anyone joining Clubhouse?"),
            new("Merlin", "Tavern is open."),
            new("Alice", "Hello from Waypoint.")
        };
    }

    public ObservableCollection<GameNavigationItemViewModel> Games { get; }
    public ObservableCollection<PlayerGroup> PlayerGroups { get; }

    [ObservableProperty]
    private int onlineCount;

    [ObservableProperty]
    private int inGameCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSplatterballLettering))]
    [NotifyPropertyChangedFor(nameof(ShowSpellbinderLettering))]
    [NotifyPropertyChangedFor(nameof(ShowMagestormLettering))]
    [NotifyPropertyChangedFor(nameof(ShowGamePlaceholder))]
    private GameDefinition selectedGame = null!;

    public bool ShowSplatterballLettering => SelectedGame.Id == "splatterball-plus";
    public bool ShowSpellbinderLettering => SelectedGame.Id == "spellbinder";
    public bool ShowMagestormLettering => SelectedGame.Id == "magestorm";
    public bool ShowGamePlaceholder => !SelectedGame.UsesLettering;

    partial void OnSelectedGameChanged(GameDefinition value)
    {
        // These properties all read SelectedGame and have no attribute of their own, so they are
        // raised here whenever the game changes, and with them the new game's install state.
        OnPropertyChanged(nameof(IsSelectedGamePlayable));
        OnPropertyChanged(nameof(IsSelectedGameComingSoon));
        OnPropertyChanged(nameof(IsSelectedGameRunning));
        OnPropertyChanged(nameof(GameStatusText));
        OnPropertyChanged(nameof(PlayButtonText));
        OnPropertyChanged(nameof(IsSelectedGameEntitled));
        OnPropertyChanged(nameof(PlayBlockedReason));
        OnPropertyChanged(nameof(IsPlayBlocked));
        PlayCommand.NotifyCanExecuteChanged();
        NotifyGameState();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPlayersTabSelected))]
    [NotifyPropertyChangedFor(nameof(IsFriendsTabSelected))]
    private SocialSection selectedSocialSection = SocialSection.Players;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChatDockHeight))]
    [NotifyPropertyChangedFor(nameof(ChatCollapseGlyph))]
    private bool isChatExpanded = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendMessageCommand))]
    private string draftMessage = string.Empty;

    [RelayCommand]
    private void SelectGame(GameNavigationItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        foreach (var game in Games)
        {
            // Exactly one item is marked selected, compared by reference, so two items with equal
            // games are still told apart.
            game.IsSelected = ReferenceEquals(game, item);
        }

        SelectedGame = item.Game;
    }

    [RelayCommand]
    private void SelectSocialSection(string? sectionName)
    {
        // Matched case-insensitively; a name that is not a SocialSection leaves the tab as it was.
        if (!Enum.TryParse<SocialSection>(sectionName, true, out var section))
        {
            return;
        }

        SelectedSocialSection = section;
        OnPropertyChanged(nameof(IsPlayersTabSelected));
        OnPropertyChanged(nameof(IsFriendsTabSelected));
    }

    [RelayCommand]
    private void ToggleChat() => IsChatExpanded = !IsChatExpanded;

    public bool IsPlayersTabSelected => SelectedSocialSection == SocialSection.Players;

    public bool IsFriendsTabSelected => SelectedSocialSection == SocialSection.Friends;

    public bool AnyUnread => Friends.Any(f => f.HasUnread);
    public double ChatDockHeight => IsChatExpanded ? 220 : 48;
    public string ChatCollapseGlyph => IsChatExpanded ? "—" : "+";
    public ObservableCollection<ChatMessage> ChatMessages { get; }

    private bool CanSendMessage() => !string.IsNullOrWhiteSpace(DraftMessage) && CanTypeInChat;

    [RelayCommand(CanExecute = nameof(CanSendMessage))]
    private async Task SendMessageAsync()
    {
        var text = DraftMessage.Trim();
        // CanSendMessage checks the untrimmed draft, so the text is trimmed and checked again;
        // without a live connection the draft is kept.
        if (text.Length == 0 || _live is null)
        {
            return;
        }

        DraftMessage = string.Empty;
        await _live.SayAsync(text);
    }

    // -- games ---------------------------------------------------------------

    // The server's name for each game.
    private static string HubIdFor(string launcherId) => launcherId switch
    {
        "splatterball-plus" => "SplatterballPlus",
        "magestorm"         => "Magestorm",
        "spellbinder"       => "Spellbinder",
        _                   => ""
    };

    private readonly List<WaypointApi.GameManifest> _manifests = [];

    private WaypointApi.GameManifest? ManifestFor(GameDefinition game)
    {
        var hubId = HubIdFor(game.Id);
        // Games with no server name (HubIdFor returns "") never match a manifest, so they count as
        // not entitled and cannot be installed.
        return hubId.Length == 0
            ? null
            : _manifests.FirstOrDefault(m => string.Equals(m.Game, hubId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether the server's game list includes the game shown. Until that list
    /// has arrived, the game is not treated as locked.
    /// </summary>
    public bool IsSelectedGameEntitled => ManifestFor(SelectedGame) is not null;

    /// <summary>
    /// The reason the game button will not do anything, or "" when it will.
    /// One place decides it, so the button, its label, and what it says are
    /// about one verdict. An empty list reads as "cannot say yet", not as a
    /// list of games the player may not enter.
    /// </summary>
    public string PlayBlockedReason
    {
        get
        {
            if (!IsSignedIn)
            {
                return "Sign in first.";
            }

            // A staged launcher update blocks play before anything else about the game, because
            // the files are replaced on restart.
            if (UpdateReady)
            {
                return "Restart Waypoint to finish updating first.";
            }

            if (!SelectedGame.IsPlayable)
            {
                return "This game is not ready yet.";
            }

            // Entitlement is only judged once the list has arrived at least once; before that, an
            // empty list means "not known yet" and Play is not blocked for it.
            if (_manifestsLoaded && !IsSelectedGameEntitled)
            {
                return "This game has not been unlocked for your account yet.";
            }

            return "";
        }
    }

    /// <summary>Whether pressing the game button will do anything.</summary>
    public bool IsPlayBlocked => PlayBlockedReason.Length > 0;

    /// <summary>
    /// The game button, in one sentence. A button that can explain itself is
    /// easier to trust than one that goes still without saying why.
    /// </summary>
    public string PrimaryTooltip
    {
        get
        {
            if (IsPlayBlocked) return PlayBlockedReason;
            if (IsSelectedGameRunning) return $"{SelectedGame.Name} is already running.";
            if (IsWorking) return "Starting…";
            if (IsInstalling) return "Downloading and installing…";
            if (NeedsInstall) return $"Download and install {SelectedGame.Name}.";
            if (NeedsUpdate) return $"Download the latest {SelectedGame.Name}.";
            return $"Start {SelectedGame.Name}.";
        }
    }

    public string RepairTooltip => RunningGameId.Length > 0
        ? $"Close {SelectedGame.Name} first. It cannot be repaired while it is running."
        : IsInstalling
            ? "Wait for the download that is already running to finish."
            : IsSignedIn
                ? "Download the game again over the top, for an install that has gone wrong. Your account and characters are unaffected."
                : "Sign in first.";

    public string UninstallTooltip => RunningGameId.Length > 0
        ? $"Close {SelectedGame.Name} first. It cannot be removed while it is running."
        : IsInstalling
            ? "Wait for the download that is already running to finish."
            : IsSignedIn
                ? "Delete the game from this PC. Your account and characters are kept on the server."
                : "Sign in first.";

    // -- game installs -------------------------------------------------------

    private GameInstaller? _installer;
    private GameInstaller Installer => _installer ??= new GameInstaller(Api, Settings);

    public GameInstaller.State SelectedGameState
        => Installer.StateOf(ManifestFor(SelectedGame));

    public bool NeedsInstall => SelectedGameState == GameInstaller.State.NotInstalled;
    public bool NeedsUpdate => SelectedGameState == GameInstaller.State.UpdateAvailable;

    /// <summary>
    /// Which part of the install is going on, for the progress line. Empty when
    /// nothing is installing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInstalling))]
    [NotifyPropertyChangedFor(nameof(PrimaryTooltip))]
    [NotifyPropertyChangedFor(nameof(PlayButtonText))]
    private string installStage = "";

    [ObservableProperty]
    private double installFraction;

    public bool IsInstalling => InstallStage.Length > 0;

    // Install, Repair and Uninstall are refused while an install runs, so they are asked again.
    partial void OnInstallStageChanged(string value) => NotifyGameState();

    /// <summary>
    /// The executable to hand the launcher. Another game's build is not this
    /// game's to run, so this is the game on the button, not the game someone
    /// last pressed something in.
    /// </summary>
    public string ExecutableForSelectedGame()
    {
        var manifest = ManifestFor(SelectedGame);
        // Falls back to the Splatterball path from settings when the server does not list the game
        // or it is not installed in the games folder.
        return manifest is not null && Installer.InstalledVersion(manifest.Game).Length > 0
            ? Installer.ExecutablePath(manifest)
            : Settings.SplatterballExe;
    }

    /// <summary>
    /// Points the shared launcher at the server before the game starts, and at
    /// this game's own folder, so Play uses the game on the button rather than
    /// whichever one was installed most recently.
    /// </summary>
    public void PointSelectedGameAtServer()
    {
        var manifest = ManifestFor(SelectedGame);
        if (manifest is not null && Installer.InstalledVersion(manifest.Game).Length > 0)
        {
            Installer.PointAtServer(manifest);
        }
    }

    /// <summary>
    /// Puts the account into User.dat before the game starts reading it, so
    /// the character screen comes up for this account even if another account
    /// played first. Does nothing with the launch if it cannot be changed for
    /// a reason it can explain, which it says after the game starts.
    /// </summary>
    private string PrepareSelectedGameLogin(string account)
    {
        var manifest = ManifestFor(SelectedGame);
        if (manifest is null || Installer.InstalledVersion(manifest.Game).Length == 0)
        {
            return "";
        }

        var prepared = UserDat.Prepare(Installer.FolderFor(manifest.Game), account);
        return prepared.Error.Length == 0
            ? ""
            : $"{prepared.Error} You may have to type your account name in the game.";
    }

    /// <summary>Forgets every game's saved account when someone signs out.</summary>
    internal void ForgetGameLogins()
    {
        // Per game, because each keeps its own login in its own folder.
        foreach (var manifest in _manifests)
        {
            if (Installer.InstalledVersion(manifest.Game).Length > 0)
            {
                UserDat.Forget(Installer.FolderFor(manifest.Game));
            }
        }
    }

    // Installing is possible while nothing that could change the files is
    // taking place: no launch, no other install, no running game and no
    // update waiting for a restart.
    private bool CanInstall()
        => IsSignedIn && !IsWorking && !IsInstalling && RunningGameId.Length == 0 && !UpdateReady
           && (NeedsInstall || NeedsUpdate);

    /// <summary>The game button works out what it means, install or play.</summary>
    [RelayCommand(CanExecute = nameof(CanPrimary))]
    private async Task PrimaryAsync()
    {
        // The game list is fetched again first, so the choice between install, update and play is
        // made on the server's current versions rather than a list up to five minutes old.
        await RefreshGamesAsync();
        if (NeedsInstall || NeedsUpdate)
        {
            // Install or update is needed but not allowed right now (for example while an update
            // waits for a restart), so nothing happens; a game that needs files is never started.
            if (CanInstall()) await InstallAsync();
            return;
        }

        if (PlayCommand.CanExecute(null))
        {
            await PlayAsync();
        }
    }

    private bool CanPrimary() => CanInstall() || CanPlay();

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        var manifest = ManifestFor(SelectedGame);
        if (manifest is null)
        {
            return;
        }

        LaunchError = "";

        // Each install takes a number, and progress reported under an older
        // number is ignored.
        var generation = ++_installGeneration;
        // Progress<T> posts its callback to the context it was created on, so reports can still
        // arrive after the install has finished; the generation check drops those.
        var progress = new Progress<GameInstaller.Progress>(p =>
        {
            if (generation != _installGeneration) return;
            InstallStage = p.Caption;
            InstallFraction = p.Fraction;
        });

        try
        {
            var result = await Installer.InstallAsync(manifest, progress);
            if (!result.Ok)
            {
                LaunchError = result.Error;
            }
        }
        finally
        {
            // Progress still queued from this install is ignored from here on.
            ++_installGeneration;
            // An empty InstallStage is what IsInstalling reads as "not installing", so clearing it
            // re-enables Install, Repair and Play.
            InstallStage = "";
            InstallFraction = 0;
            NotifyGameState();
        }
    }

    private int _installGeneration;

    /// <summary>Whether the selected game is installed on this computer.</summary>
    public bool IsSelectedGameInstalled
        => ManifestFor(SelectedGame) is { } m && Installer.InstalledVersion(m.Game).Length > 0;

    /// <summary>The folder on this computer for the selected game.</summary>
    public string SelectedGameFolder
        => ManifestFor(SelectedGame) is { } m ? Installer.FolderFor(m.Game) : "";

    private bool CanRepair()
        => IsSignedIn && !IsWorking && !IsInstalling && RunningGameId.Length == 0 && IsSelectedGameInstalled;

    /// <summary>
    /// The button's job, in words. Play, Install or Update, so the button says
    /// what a press will do before it is pressed.
    /// </summary>
    public string PrimaryMenuLabel
    {
        get
        {
            if (IsSelectedGameRunning) return "Running";
            if (IsInstalling) return "Installing…";
            if (NeedsInstall) return "Install";
            if (NeedsUpdate) return "Update";
            return "Play";
        }
    }

    [RelayCommand(CanExecute = nameof(CanRepair))]
    private void UninstallGame()
    {
        var manifest = ManifestFor(SelectedGame);
        if (manifest is null) return;

        LaunchError = "";
        InstallStage = "Removing";

        var result = Installer.Remove(manifest.Game);
        InstallStage = "";

        if (!result.Ok) LaunchError = result.Error;
        NotifyGameState();
    }

    /// <summary>Whether the folder is there now to delete.</summary>
    public bool CanUninstallSelectedGame => CanRepair();
    public string SelectedGameSize
        => ManifestFor(SelectedGame) is { } manifest
            ? Uninstaller.Describe(Uninstaller.SizeOf(Installer.FolderFor(manifest.Game)))
            : "";

    [RelayCommand(CanExecute = nameof(CanRepair))]
    private async Task RepairAsync()
    {
        var manifest = ManifestFor(SelectedGame);
        if (manifest is null)
        {
            return;
        }

        LaunchError = "";
        InstallStage = "Removing";

        // Repair is remove, then install; if the removal fails the install is skipped, so new
        // files are never written over a half-deleted folder.
        var removed = Installer.Remove(manifest.Game);
        InstallStage = "";

        if (!removed.Ok)
        {
            LaunchError = removed.Error;
            NotifyGameState();
            return;
        }

        // NeedsInstall must be re-read after the folder is gone, otherwise CanInstall, which
        // InstallAsync's command checks, could still see the old installed state.
        NotifyGameState();
        await InstallAsync();
    }

    /// <summary>Used by the settings screen when its folder box changes.</summary>
    public void SetGamesRoot(string folder)
    {
        Settings.GamesRoot = folder;
        Settings.Save();
        OnPropertyChanged(nameof(SelectedGameFolder));
        OnPropertyChanged(nameof(IsSelectedGameInstalled));
        NotifyGameState();
    }

    private void NotifyGameState()
    {
        OnPropertyChanged(nameof(SelectedGameState));
        OnPropertyChanged(nameof(NeedsInstall));
        OnPropertyChanged(nameof(NeedsUpdate));
        OnPropertyChanged(nameof(PlayButtonText));
        OnPropertyChanged(nameof(IsSelectedGameEntitled));
        OnPropertyChanged(nameof(PrimaryTooltip));
        OnPropertyChanged(nameof(RepairTooltip));
        OnPropertyChanged(nameof(UninstallTooltip));
        OnPropertyChanged(nameof(PrimaryMenuLabel));
        OnPropertyChanged(nameof(SelectedGameSize));
        OnPropertyChanged(nameof(CanUninstallSelectedGame));
        UninstallGameCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PlayBlockedReason));
        OnPropertyChanged(nameof(IsPlayBlocked));
        OnPropertyChanged(nameof(IsSelectedGameInstalled));
        OnPropertyChanged(nameof(SelectedGameFolder));
        PlayCommand.NotifyCanExecuteChanged();
        InstallCommand.NotifyCanExecuteChanged();
        PrimaryCommand.NotifyCanExecuteChanged();
        RepairCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Whether enough has been heard from the server to say what a game is for.</summary>
    internal bool _manifestsLoaded;

    /// <summary>
    /// Asks the server for the games and replaces the list with its answer,
    /// on the UI thread.
    /// </summary>
    public async Task RefreshGamesAsync()
    {
        var manifests = await Api.GetGamesAsync();
        // _manifests and the notifications must be touched on the UI thread; when the await
        // resumes elsewhere, the update is sent to it and waited for.
        if (Dispatcher.UIThread.CheckAccess())
        {
            _manifests.Clear();
            _manifests.AddRange(manifests);
            // Set even when the server returns an empty list; from then on an unlisted game reads
            // as UNAVAILABLE.
            _manifestsLoaded = true;
            NotifyGameState();
        }
        else
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _manifests.Clear();
                _manifests.AddRange(manifests);
                _manifestsLoaded = true;
                NotifyGameState();
            });
        }
    }

    // Play state
    private WaypointSettings? _settings;
    private WaypointApi? _api;
    private WaypointLiveClient? _live;

    internal WaypointSettings Settings => _settings ??= WaypointSettings.Load();
    private WaypointApi Api => _api ??= new WaypointApi(Settings);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountLabel))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private bool isSignedIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccountLabel))]
    private string signedInAccount = "";

    [ObservableProperty]
    private bool isSignInOpen;

    [ObservableProperty]
    private bool rememberMe = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SplashStatus))]
    private bool isResuming;

    public string SplashStatus => IsResuming ? "Signing in…" : "Starting…";

    /// <summary>Whether a session from an earlier visit is saved, so start-up tries it first.</summary>
    public static bool HasRememberedSession => RememberedSession.Load() is not null;

    /// <summary>
    /// Tries the session saved from a previous visit. Every outcome except a
    /// confirmed rejection leaves that session in place.
    /// </summary>
    public async Task<bool> TryResumeAsync()
    {
        var saved = RememberedSession.Load();
        if (saved is null) return false;

        IsResuming = true;
        // Filled before the server answers, so the sign-in box already holds the account name if
        // resuming fails.
        SignInAccount = saved.Value.Account;
        try
        {
            var resumed = await Api.ResumeAsync(saved.Value.Token);
            if (!resumed.Ok)
            {
                // Only a definite answer discards the saved session.
                if (Api.SessionToken is null) RememberedSession.Forget();
                SignInError = resumed.Error;
                return false;
            }

            SignedInAccount = resumed.Account;
            IsSignedIn = true;
            StartLiveFeed();
            return true;
        }
        finally
        {
            IsResuming = false;
        }
    }
    [ObservableProperty]
    private string signInAccount = "";

    [ObservableProperty]
    private string signInPassword = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSignInError))]
    private string signInError = "";

    /// <summary>
    /// A sign-in or game launch is being prepared. Separate from the repeating
    /// status checks, so checking whether the server is up does not disable Play.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayButtonText))]
    [NotifyPropertyChangedFor(nameof(PrimaryTooltip))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private bool isWorking;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionLabel))]
    private bool isServerOnline;

    partial void OnIsServerOnlineChanged(bool value) => OnPropertyChanged(nameof(GameStatusText));

    // A launch being prepared refuses Install, Repair and Uninstall as well as Play.
    partial void OnIsWorkingChanged(bool value) => NotifyGameState();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLaunchError))]
    private string launchError = "";

    /// <summary>
    /// The game currently launched from here. Empty when none is running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayButtonText))]
    [NotifyPropertyChangedFor(nameof(PrimaryTooltip))]
    [NotifyPropertyChangedFor(nameof(RepairTooltip))]
    [NotifyPropertyChangedFor(nameof(UninstallTooltip))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private string runningGameId = "";

    partial void OnRunningGameIdChanged(string value)
    {
        OnPropertyChanged(nameof(IsSelectedGameRunning));
        // A running game's files cannot be installed over, repaired or removed.
        NotifyGameState();
    }

    /// <summary>
    /// Whether the server says this account is in a game. Chat here is closed
    /// while it is.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTypeInChat))]
    [NotifyPropertyChangedFor(nameof(ChatPlaceholder))]
    [NotifyCanExecuteChangedFor(nameof(SendMessageCommand))]
    private bool isInGame;

    /// <summary>
    /// The character the server says this account chats as, or "" when there
    /// is none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTypeInChat))]
    [NotifyPropertyChangedFor(nameof(ChatPlaceholder))]
    [NotifyPropertyChangedFor(nameof(SpeakingAsLabel))]
    [NotifyCanExecuteChangedFor(nameof(SendMessageCommand))]
    private string speakingAs = "";

    /// <summary>Chat is open outside a game, with a character to speak as.</summary>
    public bool CanTypeInChat => !IsInGame && SpeakingAs.Length > 0;

    /// <summary>
    /// What the chat box says about itself: whether this account is in a game,
    /// has any characters, and has one to speak as.
    /// </summary>
    public string ChatPlaceholder
    {
        get
        {
            if (IsInGame) return "Waypoint chat disabled whilst in-game";
            if (MyCharacters.Count == 0) return "Create a character in a game to chat here";
            return SpeakingAs.Length == 0 ? "Choose a character to chat as" : "Type to chat";
        }
    }

    public string SpeakingAsLabel
        => SpeakingAs.Length == 0 ? "No chat character" : $"Chatting as {SpeakingAs}";

    public string AccountLabel => IsSignedIn ? SignedInAccount : "Guest";
    public string ConnectionLabel => IsServerOnline ? "Connected" : "Offline";
    public bool HasSignInError => SignInError.Length > 0;
    public bool HasLaunchError => LaunchError.Length > 0;

    public bool IsSelectedGamePlayable => SelectedGame.IsPlayable;
    public bool IsSelectedGameComingSoon => !SelectedGame.IsPlayable;

    /// <summary>A player can have exactly one game running, so the button of the
    /// game on screen being one of several means "already running", not "play".</summary>
    public bool IsSelectedGameRunning => RunningGameId == SelectedGame.Id;

    public string GameStatusText => !SelectedGame.IsPlayable ? "COMING SOON"
        : IsServerOnline ? "ONLINE" : "OFFLINE";

    public string PlayButtonText
    {
        get
        {
            // Until the game list has arrived, the game is not shown as unavailable.
            if (IsSelectedGameRunning) return "RUNNING";
            if (IsWorking) return "LAUNCHING…";
            if (_manifestsLoaded && !IsSelectedGameEntitled) return "UNAVAILABLE";
            if (IsInstalling) return "INSTALLING…";
            if (NeedsInstall) return "INSTALL";
            if (NeedsUpdate) return "UPDATE";
            return "PLAY";
        }
    }

    [RelayCommand]
    private void OpenSignIn()
    {
        SignInAccount = SignedInAccount;
        SignInPassword = "";
        SignInError = "";
        IsSignInOpen = true;
    }

    [RelayCommand]
    private void CloseSignIn()
    {
        IsSignInOpen = false;
        SignInPassword = "";
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        // The live connection is closed before the session is ended on the server, so no chat or
        // roster event from the old account lands after the lists below are cleared.
        _live?.Dispose();
        _live = null;
        RememberedSession.Forget();
        await Api.SignOutAsync();
        IsSignedIn = false;
        SignedInAccount = "";
        IsServerOnline = false;
        ChatMessages.Clear();
        PlayerGroups.Clear();
        OnlineCount = 0;
        InGameCount = 0;
        Messages.SignedOut();
        Friends.Clear();
        OnFriendsChanged();
        MyCharacters.Clear();
        SpeakingAs = "";
        OnPropertyChanged(nameof(ChatPlaceholder));
        // Runs while _manifests still holds the list, because it only visits games the server
        // listed and that are installed.
        ForgetGameLogins();

        if (Settings.ChatCharacter.Length > 0)
        {
            // Belonged to the account that just signed out, not to this machine.
            Settings.ChatCharacter = "";
            Settings.Save();
        }
        SignInAccount = "";
        SignInPassword = "";
        SignInError = "";

        // Raised last, after every per-account list and setting has been cleared.
        SignedOutOfAccount?.Invoke();
    }

    /// <summary>Raised once an account has signed out.</summary>
    public event Action? SignedOutOfAccount;

    [RelayCommand]
    private async Task SubmitSignInAsync()
    {
        if (string.IsNullOrWhiteSpace(SignInAccount) || SignInPassword.Length == 0)
        {
            SignInError = "Enter your account name and password.";
            return;
        }

        IsWorking = true;
        SignInError = "";

        try
        {
            var result = await Api.SignInAsync(SignInAccount.Trim(), SignInPassword);
            if (!result.Ok)
            {
                SignInError = result.Error;
                return;
            }

            SignedInAccount = result.Account;
            IsSignedIn = true;
            IsSignInOpen = false;
            // Saved only when the server gave a non-empty token; a sign-in with Remember me off
            // never writes anything to disk.
            if (RememberMe && Api.SessionToken is { Length: > 0 } remembered)
            {
                // The session token is saved, never the password.
                RememberedSession.Save(result.Account, remembered);
            }
            StartLiveFeed();
        }
        finally
        {
            // The password is cleared on success and on failure alike, so it stays in memory only
            // for the length of the request.
            SignInPassword = "";
            IsWorking = false;
        }
    }

    /// <summary>
    /// Play needs a signed in account, a game that can be played, no launch
    /// already in progress, no game running, and nothing blocking the button.
    /// </summary>
    private bool CanPlay()
        => IsSignedIn && SelectedGame.IsPlayable && !IsWorking && RunningGameId.Length == 0 && !IsPlayBlocked;

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task PlayAsync()
    {
        LaunchError = "";
        IsWorking = true;

        try
        {
            var requestResult = await Api.RequestLaunchTokenAsync();
            if (!requestResult.Ok)
            {
                LaunchError = requestResult.Error;
                // A null session token after a failed request means the server refused the
                // session, so the account is signed out; any other failure keeps the session and
                // only shows the error.
                if (Api.SessionToken is null)
                {
                    await SignOutAsync();
                }

                return;
            }

            // Set before the launch so the button reads RUNNING, and CanPlay, CanInstall and
            // CanRepair refuse, for the whole time the game process is alive.
            RunningGameId = SelectedGame.Id;

            // Cleared before the game starts rather than in the finally, because
            // LaunchAndWaitAsync does not return until the game exits; from here RunningGameId
            // alone blocks a second launch.
            IsWorking = false;
            PointSelectedGameAtServer();
            // An empty result clears the error; a non-empty one is shown but does not stop the
            // launch, since the player can still type the account name in the game.
            LaunchError = PrepareSelectedGameLogin(requestResult.Account);

            var launchResult = await GameLauncher.LaunchAndWaitAsync(
                ExecutableForSelectedGame(),
                requestResult.Account,
                requestResult.Token);

            if (!launchResult.Started)
            {
                LaunchError = launchResult.Error;
            }
        }
        finally
        {
            // Runs on every exit path, including a failed token request, so the button never stays
            // stuck on RUNNING or LAUNCHING and the status is re-read once the game has closed.
            RunningGameId = "";
            IsWorking = false;
            await RefreshStatusAsync();
        }
    }

    /// <summary>Checks the server's status every ten seconds and its game list every five minutes.</summary>
    public void StartStatusPolling()
    {
        // These timers are never stopped, so this is meant to be called once; each call adds
        // another pair.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        timer.Tick += async (_, _) => await RefreshStatusAsync();
        timer.Start();

        var gamesTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        gamesTimer.Tick += async (_, _) => await RefreshGamesAsync();
        gamesTimer.Start();
    }

    /// <summary>Asks whether the server is up and how many are playing each game.</summary>
    public async Task RefreshStatusAsync()
    {
        var status = await Api.GetStatusAsync();
        // A null status, meaning no answer, counts as offline; the per-game player counts are then
        // left as they were.
        IsServerOnline = status is not null && status.Online;
        if (status is null)
        {
            return;
        }

        foreach (var item in Games)
        {
            var hubId = HubIdFor(item.Game.Id);
            if (hubId.Length != 0 && status.Games.TryGetValue(hubId, out var players))
            {
                // GameDefinition is a record, so a copy with the new count replaces the item's
                // game rather than changing it in place.
                item.Game = item.Game with { PlayersOnline = players };
                // SelectedGame holds its own reference, so it is swapped for the new copy too;
                // otherwise the header would keep showing the old count.
                if (item.Game.Id == SelectedGame.Id)
                {
                    SelectedGame = item.Game;
                }
            }
        }
    }

    /// <summary>Opens the live chat and presence connection. Call once the signed-in window is showing.</summary>
    public void StartLiveFeed()
    {
        // Without a session there is nothing to connect with, so the sample chat and player lists
        // filled in by the constructor stay.
        if (Api.SessionToken is null)
        {
            return;
        }

        ChatMessages.Clear();
        PlayerGroups.Clear();
        _live = new WaypointLiveClient(Settings, Api.SessionToken);
        // Every handler below is raised by the live client, possibly off the UI thread, so each
        // one posts its work to the UI thread before touching bound collections.
        _live.HistoryReceived += history => Dispatcher.UIThread.Post(() =>
        {
            ChatMessages.Clear();
            foreach (var line in history)
            {
                ChatMessages.Add(new ChatMessage(line.Sender, line.Text));
            }
        });
        _live.ChatReceived += line => Dispatcher.UIThread.Post(() =>
        {
            ChatMessages.Add(new ChatMessage(line.Sender, line.Text));

            // A session can stay open for a long time; cap it rather than grow without limit.
            while (ChatMessages.Count > 200)
            {
                ChatMessages.RemoveAt(0);
            }
        });
        _live.RosterReceived += (groups, online, inGame) => Dispatcher.UIThread.Post(() =>
        {
            OnlineCount = online;
            InGameCount = inGame;
            PlayerGroups.Clear();
            // Only Splatterball Plus players who are in a game are listed.
            foreach (var group in groups)
            {
                // Roster groups for every other game are skipped, so PlayerGroups ends up with at
                // most one heading per group sent for that game.
                if (group.Game != "SplatterballPlus") continue;
                var presence = group.Players
                    .Where(p => p.InGame)
                    .Select(p => new PlayerPresence(p.Name, p.Location))
                    .ToList();
                if (presence.Count > 0)
                    PlayerGroups.Add(new PlayerGroup("SPLATTERBALL PLUS", presence));
            }
        });
        _live.NoticeReceived += line => Dispatcher.UIThread.Post(() =>
        {
            ChatMessages.Add(new ChatMessage(line.Sender, line.Text));
        });
        _live.SelfStateReceived += (inGame, speakingAs, owned) => Dispatcher.UIThread.Post(() =>
        {
            IsInGame = inGame;
            SpeakingAs = speakingAs;

            // Only rebuild the list when it actually changed.
            if (owned.Count != MyCharacters.Count
                || owned.Where((c, i) => c.Name != MyCharacters[i].Name).Any())
            {
                MyCharacters.Clear();
                foreach (var c in owned) MyCharacters.Add(c);
            }
            // Raised once the characters are in, since the placeholder counts them.
            OnPropertyChanged(nameof(ChatPlaceholder));

            // No choice yet - look again now that there is a list to look at.
            SelectedChatCharacter ??= MyCharacters.FirstOrDefault(c =>
                string.Equals(c.Name, Settings.ChatCharacter, StringComparison.OrdinalIgnoreCase))
                ?? MyCharacters.FirstOrDefault(c => string.Equals(c.Name, SpeakingAs, StringComparison.OrdinalIgnoreCase));
        });
        _live.ConnectionChanged += connected => Dispatcher.UIThread.Post(() => IsServerOnline = connected);
        StartSocialFeed(_live);
        // Started without waiting, so the connection below opens at once; the game list arrives on
        // its own.
        _ = RefreshGamesAsync();
        _live.Start();
    }

    // Friends, pending requests and private conversations all arrive on the
    // same connection as chat, so the server can answer by return instead of
    // being asked again every few seconds.

    /// <summary>The characters this account owns, and which one chat speaks as.</summary>
    public ObservableCollection<WaypointLiveClient.OwnedCharacter> MyCharacters { get; } = [];

    /// <summary>Save the chat character for this computer only - never for the account.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRestartHint))]
    private WaypointLiveClient.OwnedCharacter? selectedChatCharacter;

    partial void OnSelectedChatCharacterChanged(WaypointLiveClient.OwnedCharacter? value)
    {
        if (value is null) return;

        // Choosing the character already saved needs no settings write.
        if (string.Equals(value.Name, Settings.ChatCharacter, StringComparison.OrdinalIgnoreCase)) return;

        Settings.ChatCharacter = value.Name;
        Settings.Save();

        // The hint shows only when the saved character differs from the one the server says chat
        // is using now.
        ShowRestartHint = !string.Equals(value.Name, SpeakingAs, StringComparison.OrdinalIgnoreCase);
    }

    [ObservableProperty]
    private bool showRestartHint;

    /// <summary>The conversation centre, and the private chat behind it.</summary>
    public MessagesViewModel Messages { get; } = new();

    /// <summary>Raised when something outside the Friends page asks for a conversation to be open.</summary>
    public event Action<string>? ConversationRequested;

    [ObservableProperty]
    private string addFriendName = "";

    /// <summary>
    /// An incoming request counts as pending as well as an unread message; an outgoing request does
    /// not.
    /// </summary>
    public bool AnyPending => Friends.Any(f => f.HasUnread || f.IsIncoming);

    // Friends and requests are different lists. The heading and the empty
    // message both ask which is being shown; a single count cannot answer that.
    public int OnlineFriendCount => Friends.Count(f => f.IsFriend && f.Online);
    public int OfflineFriendCount => Friends.Count(f => f.IsFriend && !f.Online);
    public int PendingCount => Friends.Count(f => f.IsIncoming || f.IsOutgoing);
    public bool HasOnline => OnlineFriendCount > 0;
    public bool HasOffline => OfflineFriendCount > 0;
    public bool HasPending => PendingCount > 0;
    public int IncomingCount => Friends.Count(f => f.IsIncoming);
    public bool HasIncoming => IncomingCount > 0;
    public bool HasNoFriends => Friends.Count == 0;
    public ObservableCollection<WaypointFriend> Friends { get; }

    private bool _alertsWired;

    private void StartSocialFeed(WaypointLiveClient live)
    {
        live.FriendsReceived += friends => Dispatcher.UIThread.Post(() => OnFriends(friends));
        Messages.Attach(live);

        // Messages lives as long as this view model, so its Alerted handler is hooked once only;
        // the friends handler belongs to each new live client and is hooked every time.
        if (_alertsWired) return;
        _alertsWired = true;

        Messages.Alerted += conversation => Dispatcher.UIThread.Post(() =>
        {
            ConversationRequested?.Invoke(conversation.Account);
        });
    }

    private void OnFriends(List<WaypointLiveClient.FriendLine> friends)
    {
        // What the line under a name may say. A request that has not been
        // answered yet is not a friendship and must not read as one, so the
        // state is looked at before presence is.
        var next = friends.Select(f =>
        {
            // The request state is checked first, so a pending request never shows as Online or In
            // Game.
            var state = f.State switch
            {
                "incoming" => "Wants to be friends",
                "outgoing" => "Request sent",
                _ => f.InGame ? "In Game" : f.Online ? "Online" : "Offline"
            };

            // Only a friend in a Splatterball game can be joined from here.
            var joinable = f.InGame && f.Location.StartsWith("Splatterball", StringComparison.Ordinal)
                ? "splatterball-plus"
                : string.Empty;

            return new WaypointFriend(f.Name, state, f.Location, joinable,
                f.Unread > 0, f.State, f.Unread, f.Online);
        }).ToList();

        // Relies on WaypointFriend's equality and the same order; when nothing differs the list is
        // left untouched, so the Friends view keeps its scroll and selection.
        if (next.SequenceEqual(Friends)) return;   // most responses change nothing

        Friends.Clear();
        foreach (var friend in next) Friends.Add(friend);
        OnFriendsChanged();
    }

    private void OnFriendsChanged()
    {
        OnPropertyChanged(nameof(AnyUnread));
        OnPropertyChanged(nameof(AnyPending));
        OnPropertyChanged(nameof(IncomingCount));
        OnPropertyChanged(nameof(HasIncoming));
        OnPropertyChanged(nameof(HasNoFriends));
        OnPropertyChanged(nameof(OnlineFriendCount));
        OnPropertyChanged(nameof(OfflineFriendCount));
        OnPropertyChanged(nameof(PendingCount));
        OnPropertyChanged(nameof(HasOnline));
        OnPropertyChanged(nameof(HasOffline));
        OnPropertyChanged(nameof(HasPending));
    }

    partial void OnAddFriendNameChanged(string value) => AddFriendCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Whitespace alone does not count as a name.
    /// </summary>
    private bool CanAddFriend() => AddFriendName.Trim().Length > 0;

    [RelayCommand(CanExecute = nameof(CanAddFriend))]
    private async Task AddFriendAsync()
    {
        var name = AddFriendName.Trim();
        if (name.Length == 0 || _live is null) return;

        AddFriendName = "";
        await _live.AddFriendAsync(name);
    }

    [RelayCommand]
    private async Task AcceptFriendAsync(WaypointFriend? friend)
    {
        if (friend is null || _live is null) return;
        await _live.AcceptFriendAsync(friend.Name);
    }

    [RelayCommand]
    private async Task DeclineFriendAsync(WaypointFriend? friend)
    {
        if (friend is null || _live is null) return;
        await _live.DeclineFriendAsync(friend.Name);
    }

    [RelayCommand]
    private async Task RemoveFriendAsync(WaypointFriend? friend)
    {
        if (friend is null || _live is null) return;
        await _live.RemoveFriendAsync(friend.Name);
    }

    [RelayCommand]
    private void MessageFriend(WaypointFriend? friend)
    {
        if (friend is null) return;
        ConversationRequested?.Invoke(friend.Name);
    }

    private WaypointUpdater? _updater;
    private bool _checking;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayBlockedReason))]
    [NotifyPropertyChangedFor(nameof(IsPlayBlocked))]
    [NotifyPropertyChangedFor(nameof(PrimaryTooltip))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrimaryCommand))]
    private bool updateReady;

    [ObservableProperty]
    private string updateVersion = string.Empty;

    [ObservableProperty]
    private string updateNotes = string.Empty;

    [ObservableProperty]
    private bool updateApplying;

    [ObservableProperty]
    private string updateError = string.Empty;

    public static string RunningVersion => WaypointUpdater.Current.ToString();

    /// <summary>Checks for an update now and once an hour while the app is open.</summary>
    public void StartUpdateChecks()
    {
        _updater ??= new WaypointUpdater(Settings.UpdateFeed);

        // Any copy left from an earlier update can be deleted now.
        WaypointUpdater.SweepReplacedBuilds();

        _ = CheckAsync();

        var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        timer.Tick += (_, _) => _ = CheckAsync();
        timer.Start();
    }

    /// <summary>
    /// Downloads an update without anyone asking and holds it ready. Games
    /// cannot be started or installed until it is applied.
    /// </summary>
    private async Task CheckAsync()
    {
        // Skips a check while one is running or an update is already staged, so hourly ticks never
        // download a second copy.
        if (_checking || UpdateReady || _updater is null) return;
        _checking = true;
        try
        {
            var release = await _updater.CheckAsync();
            if (release is null) return;

            var staged = await _updater.StageAsync(release, null);
            if (!staged.Ok)
            {
                UpdateError = staged.Error;
                return;
            }

            UpdateVersion = release.Version;
            UpdateNotes = release.Notes;
            UpdateError = "";
            // Set last, only after staging succeeded, so Play and Install are blocked only when
            // there really is a build ready to apply.
            UpdateReady = true;
        }
        finally
        {
            _checking = false;
        }
    }

    [RelayCommand]
    private void ApplyUpdate()
    {
        if (_updater is null || UpdateApplying) return;
        UpdateApplying = true;

        if (!_updater.Apply())
        {
            UpdateApplying = false;
            // A failed apply drops the staged update so the games are playable again, and the
            // error tells the player how to get the launcher.
            UpdateReady = false;
            UpdateError = "Could not replace Waypoint. Download it again from waypoint-launcher.example.";
            return;
        }

        // The desktop lifetime is shut down properly when there is one; Environment.Exit is the
        // fallback for any other lifetime.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
        else
        {
            Environment.Exit(0);
        }
    }
}
