/*
 * Checks the service classes on their own, without windows: GameInstaller's hash check, root
 * folder and path handling and its state readings; the MAIN.DAT and user.dat writers;
 * WaypointApi's error messages; RememberedSession's file format; WaypointUpdater's version and
 * hash checks; MainViewModel's play verdicts; and Uninstaller's deletions and size text. Where the
 * TestHub cannot give a reply, TestHub.Fake starts a small server with only the routes a test
 * maps. Settings come from WaypointSettings.Load, which reads the file a TestHub wrote into
 * WAYPOINT_HOME, and a test changes Server when it needs another address.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Waypoint.Services;
using Waypoint.ViewModels;

namespace Waypoint.Tests;

/// <summary>GameInstaller: what an install leaves, and what a game's state reads.</summary>
public class GameInstallerRules
{
    /// <summary>
    /// Builds the installer on the settings of the current WAYPOINT_HOME, so it installs into that
    /// test's games root.
    /// </summary>
    private static GameInstaller Installer(WaypointApi api) => new(api, WaypointSettings.Load());

    private static async Task<WaypointApi> SignedInApi(string url)
    {
        // Loading and then overriding Server lets the same helper sign in against either the
        // TestHub or a Fake server.
        var settings = WaypointSettings.Load();
        settings.Server = url;
        var api = new WaypointApi(settings);
        // The hub takes a password; a server of the test's own answers who-am-I for any session.
        if (!(await api.SignInAsync("alice", "alice-pass")).Ok) await api.ResumeAsync("any");
        return api;
    }

    [AvaloniaFact]
    public async Task A_download_that_fails_its_hash_leaves_the_old_install_and_its_marker()
    {
        await using var hub = await TestHub.StartAsync();
        var api = await SignedInApi(hub.Url);
        var manifest = (await api.GetGamesAsync())[0];
        var installer = Installer(api);
        // A first good install leaves version 1.0.0 and its marker to compare against.
        Assert.True((await installer.InstallAsync(manifest, null)).Ok);

        // Bumping the version and replacing the hash makes the download fail its check, since the
        // test expects a mismatch.
        manifest.Version = "2.0.0";
        manifest.Sha256 = new string('0', 64);
        var result = await installer.InstallAsync(manifest, null);

        Assert.False(result.Ok);
        Assert.StartsWith("The download did not match", result.Error);
        // A failed update must keep the old files and marker, so the state reads as an update
        // still waiting.
        Assert.Equal("1.0.0", installer.InstalledVersion(manifest.Game));
        Assert.Equal(GameInstaller.State.UpdateAvailable, installer.StateOf(manifest));
    }

    [AvaloniaFact]
    public async Task Root_takes_only_its_folder_of_the_archive()
    {
        // Points the first game at a folder of the test's own, so the archive holds both a
        // top-level file and a Game folder.
        await using var hub = await TestHub.StartAsync(data => data["games"]![0]!["folder"] = "rooted");
        Directory.CreateDirectory(Path.Combine(hub.Folder, "rooted", "Game"));
        File.WriteAllText(Path.Combine(hub.Folder, "rooted", "top.txt"), "outside the root");
        File.WriteAllText(Path.Combine(hub.Folder, "rooted", "Game", "inner.txt"), "inside the root");
        var api = await SignedInApi(hub.Url);
        var manifest = (await api.GetGamesAsync())[0];
        // Root is set on the manifest on the client side, so only entries under Game/ are
        // extracted, with that prefix dropped.
        manifest.Root = "Game/";
        var installer = Installer(api);

        Assert.True((await installer.InstallAsync(manifest, null)).Ok);

        var folder = installer.FolderFor(manifest.Game);
        Assert.True(File.Exists(Path.Combine(folder, "inner.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "top.txt")));
        // The prefix is stripped, so no Game folder appears inside the install.
        Assert.False(Directory.Exists(Path.Combine(folder, "Game")));
    }

    [AvaloniaFact]
    public async Task An_entry_that_resolves_outside_the_folder_is_skipped()
    {
        await using var hub = await TestHub.StartAsync();
        using var zip = new MemoryStream();
        // leaveOpen keeps the memory stream alive after the archive is disposed, which is when the
        // zip is finished and its bytes can be read.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            foreach (var name in new[] { "ok.txt", "../escaped.txt" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(name);
            }
        }
        var bytes = zip.ToArray();
        await using var server = await TestHub.Fake(app =>
        {
            // Answering who-am-I lets SignedInApi fall back to resuming a session, because this
            // server has no sign-in route.
            app.MapGet("/v1/me", () => Results.Ok(new { account = "alice" }));
            app.MapGet("/v1/games/Evil/archive", () => Results.File(bytes, "application/zip"));
        });
        var api = await SignedInApi(server.Urls.First());
        // The hash is taken over the exact bytes served, so the download passes its check and only
        // the path rule is tested.
        var manifest = new WaypointApi.GameManifest { Game = "Evil", Version = "1", Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
        var installer = Installer(api);

        Assert.True((await installer.InstallAsync(manifest, null)).Ok);

        Assert.True(File.Exists(Path.Combine(installer.FolderFor("Evil"), "ok.txt")));
        // The games root is the parent of the Evil folder, which is where ../escaped.txt would
        // have landed.
        Assert.False(File.Exists(Path.Combine(LauncherPaths.DefaultGamesRoot, "escaped.txt")));
    }

    [AvaloniaFact]
    public async Task StateOf_reads_no_answer_no_marker_another_version_and_the_same_version()
    {
        await using var hub = await TestHub.StartAsync();
        var api = await SignedInApi(hub.Url);
        var manifest = (await api.GetGamesAsync())[0];
        var installer = Installer(api);

        // No manifest means the hub offered nothing, which reads as Unavailable.
        Assert.Equal(GameInstaller.State.Unavailable, installer.StateOf(null!));
        Assert.Equal(GameInstaller.State.NotInstalled, installer.StateOf(manifest));
        await installer.InstallAsync(manifest, null);
        Assert.Equal(GameInstaller.State.Ready, installer.StateOf(manifest));
        manifest.Version = "1.0.1";
        Assert.Equal(GameInstaller.State.UpdateAvailable, installer.StateOf(manifest));
    }
}

/// <summary>MAIN.DAT and user.dat, the files the games read.</summary>
public class GameFileRules
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temp folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("waypoint-files-").FullName;

    [Fact]
    public void MainDat_refuses_a_name_rewrites_only_address_lines_and_needs_the_file()
    {
        var file = Path.Combine(_folder, "MAIN.DAT");
        Assert.Equal("The game settings file is missing.", MainDat.PointAt(file, "127.0.0.1").Error);

        // Only lines that start with an address key are expected to change; a leading space or a
        // comment mark leaves a line as it is, and the key's case is kept while the spacing around
        // the equals sign is dropped.
        string[] lines = ["address=1.2.3.4", "Address2 = 5.6.7.8", " address=9.9.9.9", "# address=9.9.9.9", "port=7790"];
        File.WriteAllLines(file, lines);
        // A name is refused before anything is written, so the file must stay exactly as it was.
        Assert.Equal("'hub.example' is not an IP address. The game cannot resolve names.", MainDat.PointAt(file, "hub.example").Error);
        Assert.Equal(lines, File.ReadAllLines(file));

        Assert.True(MainDat.PointAt(file, "127.0.0.1").Changed);
        Assert.Equal(["address=127.0.0.1", "Address2=127.0.0.1", " address=9.9.9.9", "# address=9.9.9.9", "port=7790"], File.ReadAllLines(file));
        // The second call finds the address already set and reports no change.
        Assert.False(MainDat.PointAt(file, "127.0.0.1").Changed);
    }

    [Fact]
    public void UserDat_writes_the_shifted_account_cut_to_19_seeds_the_keyboard_once_and_needs_main()
    {
        var file = UserDat.FileFor(_folder);
        // A 26-letter account is expected to come out as a 19-character account value.
        Assert.True(UserDat.Prepare(_folder, "abcdefghijklmnopqrstuvwxyz").Changed);
        var lines = File.ReadAllLines(file);
        Assert.Contains("account=bcdefghijklmnopqrst", lines);
        Assert.Contains("password=xbzqpjou", lines);
        Assert.Contains("key04=57", lines);

        UserDat.Prepare(_folder, "abcdefghijklmnopqrstuvwxyz");
        // A second Prepare must not add another keyboard section.
        Assert.Single(File.ReadAllLines(file), "[keyboard]");

        // Forget keeps the account key but empties its value.
        UserDat.Forget(_folder);
        Assert.Contains("account=", File.ReadAllLines(file));

        File.WriteAllLines(file, ["[other]"]);
        // Without a [main] section the file counts as missing its settings.
        Assert.Equal("The game settings file is missing [main].", UserDat.Prepare(_folder, "alice").Error);
    }
}

/// <summary>WaypointApi's words for what went wrong, RememberedSession's file, WaypointUpdater's checks.</summary>
public class ServiceRules
{
    [AvaloniaFact]
    public async Task The_server_says_why_a_sign_in_fails()
    {
        await using var hub = await TestHub.StartAsync();
        var api = new WaypointApi(WaypointSettings.Load());
        Assert.Equal("That account name or password is not right.", (await api.SignInAsync("bob", "wrong")).Error);
        await api.SignInAsync("bob", "wrong");
        await api.SignInAsync("bob", "wrong");
        // After three wrong passwords, even the right one is refused with the wait time.
        Assert.Equal("Too many attempts. Try again in 30 seconds.", (await api.SignInAsync("bob", "bob-pass")).Error);

        // A bare 429 with no body must still read as too many attempts, with no wait time given.
        await using var busy = await TestHub.Fake(app => app.MapPost("/v1/session", () => Results.StatusCode(429)));
        var settings = WaypointSettings.Load();
        settings.Server = busy.Urls.First();
        Assert.Equal("Too many attempts. Wait a moment and try again.", (await new WaypointApi(settings).SignInAsync("bob", "x")).Error);

        await using var garbled = await TestHub.Fake(app => app.MapPost("/v1/session", () => Results.Text("not json", "application/json")));
        settings.Server = garbled.Urls.First();
        Assert.Equal("The server sent a reply we could not read.", (await new WaypointApi(settings).SignInAsync("bob", "x")).Error);

        // Nothing answers on port 1 here, so the call fails to connect.
        settings.Server = "http://127.0.0.1:1";
        Assert.Equal("Could not reach the server. Check your connection and try again.", (await new WaypointApi(settings).SignInAsync("bob", "x")).Error);
    }

    [AvaloniaFact]
    public async Task A_remembered_session_is_exactly_two_non_empty_lines()
    {
        await using var hub = await TestHub.StartAsync();
        // One line, a missing second value, a missing first value and a third line each make the
        // file unreadable.
        foreach (var text in new[] { "alice", "alice\n", "\ntoken", "alice\ntoken\nmore" })
        {
            File.WriteAllText(LauncherPaths.Session, text);
            Assert.Null(RememberedSession.Load());
        }
        RememberedSession.Save("alice", "token");
        Assert.Equal(("alice", "token"), RememberedSession.Load());
    }

    [AvaloniaFact]
    public async Task The_updater_offers_only_a_newer_build_and_throws_away_one_that_fails_its_hash()
    {
        // The feed first offers the running version itself, which is not newer, so CheckAsync
        // returns null.
        JsonObject feed = new() { ["version"] = WaypointUpdater.Current.ToString(), ["sha256"] = new string('0', 64), ["url"] = "build" };
        await using var server = await TestHub.Fake(app =>
        {
            app.MapGet("/feed.json", () => Results.Text(feed.ToJsonString(), "application/json"));
            // The build's body does not match the feed's hash, so staging must fail.
            app.MapGet("/build", () => "not what the feed says");
        });
        var updater = new WaypointUpdater(server.Urls.First() + "/feed.json");
        Assert.Null(await updater.CheckAsync());
        feed["version"] = "0.9";
        Assert.Null(await updater.CheckAsync());

        feed["version"] = "99.0";
        var release = await updater.CheckAsync();
        var result = await updater.StageAsync(release!, null);
        Assert.False(result.Ok);
        Assert.StartsWith("The download did not match", result.Error);
        // A failed download must leave no staged file beside the running executable.
        Assert.False(File.Exists(Environment.ProcessPath + ".update"));
        Assert.Null(updater.Staged);
    }
}

/// <summary>MainViewModel's verdicts on the game button, and a dead session.</summary>
public class MainViewModelRules
{
    [AvaloniaFact]
    public async Task PlayBlockedReason_puts_signing_in_then_a_waiting_update_then_the_game_first()
    {
        await using var hub = await TestHub.StartAsync();
        Assert.Equal("Sign in first.", new MainViewModel().PlayBlockedReason);

        var model = await Ui.SignedIn();
        // The fourth game is one that is not ready yet, so it has its own blocked reason.
        model.SelectGameCommand.Execute(model.Games[3]);
        // A waiting update is reported ahead of the game's own reason.
        model.UpdateReady = true;
        Assert.Equal("Restart Waypoint to finish updating first.", model.PlayBlockedReason);
        model.UpdateReady = false;
        Assert.Equal("This game is not ready yet.", model.PlayBlockedReason);
        model.SelectGameCommand.Execute(model.Games[0]);
        Assert.Equal("", model.PlayBlockedReason);
    }

    [AvaloniaFact]
    public async Task A_launch_refused_for_a_dead_session_signs_out()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        // A second client resumes the same token and signs it out, ending the session on the hub
        // while the model still thinks it is signed in.
        var api = new WaypointApi(WaypointSettings.Load());
        await api.ResumeAsync(RememberedSession.Load()!.Value.Token);
        await api.SignOutAsync();

        await model.PlayCommand.ExecuteAsync(null);

        Assert.False(model.IsSignedIn);
        Assert.Equal("Your session has expired.", model.LaunchError);
    }
}

/// <summary>Uninstaller: what each choice deletes, and how sizes read.</summary>
public class UninstallerRules
{
    [AvaloniaFact]
    public async Task Keeping_everything_deletes_nothing_and_keeping_nothing_deletes_settings_session_and_games()
    {
        await using var hub = await TestHub.StartAsync();
        var model = await Ui.SignedIn();
        await model.InstallCommand.ExecuteAsync(null);

        // Keeping both must leave the settings, the session and the games root in place.
        Uninstaller.Remove(keepGames: true, keepSettings: true);
        Assert.True(File.Exists(LauncherPaths.Settings));
        Assert.True(File.Exists(LauncherPaths.Session));
        Assert.True(Directory.Exists(LauncherPaths.DefaultGamesRoot));

        Uninstaller.Remove(keepGames: false, keepSettings: false);
        Assert.False(File.Exists(LauncherPaths.Settings));
        Assert.False(File.Exists(LauncherPaths.Session));
        Assert.False(Directory.Exists(LauncherPaths.DefaultGamesRoot));
    }

    [Fact]
    public void Describe_reads_bytes_as_nothing_KB_MB_and_GB()
    {
        // Sizes are in units of 1024: 1,500 bytes is about 1.46 KB and shows as "1 KB", 5 ×
        // 1,048,576 is exactly 5 MB, and 1,610,612,736 is 1.5 × 1024³, shown with one decimal
        // place as "1.5 GB".
        Assert.Equal("nothing", Uninstaller.Describe(0));
        Assert.Equal("1 KB", Uninstaller.Describe(1_500));
        Assert.Equal("5 MB", Uninstaller.Describe(5 * 1_048_576));
        Assert.Equal("1.5 GB", Uninstaller.Describe(1_610_612_736));
    }
}
