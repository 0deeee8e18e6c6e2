using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Waypoint.Services;

/// <summary>
/// Puts a game's files on the machine and keeps track of which version they are.
///
/// The server holds the archives and decides what is current. This class decides
/// nothing about that - it compares what it has recorded with what the server names,
/// and when they differ it puts the files the server built.
///
/// There is no manifest of individual files and no per-file comparison, by design.
/// Updates write the whole archive over the folder.
///
/// What we record is a marker written by this launcher, not the game's own files. The
/// old scheme asked the binary itself for a number over its console, which broke in
/// release builds because by then nothing launches the game from a console - and a
/// number in the binary has no reason to be true of the archive on the server.
/// </summary>
public sealed class GameInstaller
{
    /// <summary>
    /// The server is the only source of which version is current; this class never decides it.
    /// </summary>
    private readonly WaypointApi _api;
    private readonly WaypointSettings _settings;

    /// <summary>
    /// Both are held, not copied per call, so a change to GamesRoot in the settings reaches the
    /// next FolderFor.
    /// </summary>
    public GameInstaller(WaypointApi api, WaypointSettings settings)
    {
        _api = api;
        _settings = settings;
    }

    /// <summary>Where a game's files live.</summary>
    public string FolderFor(string game) =>
        Path.Combine(
            _settings.GamesRoot.Length > 0 ? _settings.GamesRoot : LauncherPaths.DefaultGamesRoot,
            game);

    /// <summary>The marker the launcher writes next to a game it installed.</summary>
    private string MarkerFor(string game) =>
        Path.Combine(FolderFor(game), "waypoint.installed.json");

    /// <summary>
    /// What the last install recorded, or an empty string when nothing was recorded.
    /// </summary>
    public string InstalledVersion(string game)
    {
        try
        {
            var marker = MarkerFor(game);
            if (!File.Exists(marker))
            {
                return "";
            }

            // A marker holding JSON null deserializes to null, and the next line turns that into
            // "not installed" too.
            var data = JsonSerializer.Deserialize<InstalledMarker>(File.ReadAllText(marker));

            // An empty version is the same answer as no marker, so StateOf reports NotInstalled
            // and the next install rewrites it.
            return data?.Version ?? "";
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A marker we cannot read counts as not installed, so the next install fixes it.
            return "";
        }
    }

    /// <summary>
    /// Executable comes from the server's manifest and is joined as given, under the game's folder.
    /// </summary>
    public string ExecutablePath(WaypointApi.GameManifest manifest)
    {
        return Path.Combine(FolderFor(manifest.Game), manifest.Executable);
    }

    /// <summary>
    /// What the server's answer means for the thing a player owns.
    /// </summary>
    /// <param name="manifest">The server's record, or null if there is no answer.</param>
    /// <returns>Where this game stands</returns>
    public State StateOf(WaypointApi.GameManifest manifest)
    {
        // Null is the only way "no answer from the server" reaches here; a manifest that is
        // present is always compared.
        if (manifest == null)
        {
            return State.Unavailable;
        }

        // An empty string covers a missing marker, an unreadable one and one with no version
        // alike.
        var installed = InstalledVersion(manifest.Game);
        if (installed.Length == 0)
        {
            return State.NotInstalled;
        }

        // Any difference from what the server names is an update.
        return installed == manifest.Version
            ? State.Ready
            : State.UpdateAvailable;
    }

    /// <summary>
    /// Downloads a game and puts it in place, writing it over whatever was there.
    /// </summary>
    /// <param name="manifest">What the server says should be on the machine.</param>
    /// <param name="progress">Where we are, as it happens.</param>
    /// <param name="token">Stops it</param>
    /// <returns>Whether it worked</returns>
    public async Task<Result> InstallAsync(
        WaypointApi.GameManifest manifest,
        IProgress<Progress>? progress,
        CancellationToken token = default)
    {
        // The folder is worked out once, so the extract and the marker land in the same place even
        // if settings change mid-install.
        var folder = FolderFor(manifest.Game);
        // A fresh GUID name per call keeps two installs running at once from sharing one temp
        // file.
        var temp = Path.Combine(Path.GetTempPath(), $"waypoint-{Guid.NewGuid():N}.zip");

        try
        {
            // Total may be 0 when the server gave no size; Progress then shows the stage alone and
            // a fraction of 0.
            progress?.Report(new Progress(0, manifest.Size, "Downloading"));

            var (downloaded, downloadError) = await _api.DownloadArchiveAsync(
                manifest.Game,
                temp,
                received => progress?.Report(new Progress(received, manifest.Size, "Downloading")),
                token);

            // The error from the download is passed through unchanged, so its wording is whatever
            // the API chose.
            if (!downloaded)
            {
                return new Result(false, downloadError);
            }

            // Received is set to Total here so the bar reads full while hashing, even if the
            // server's size was off.
            progress?.Report(new Progress(manifest.Size, manifest.Size, "Checking"));

            // Checked on the machine that will run the files, not on the connection
            // between us. The connection protects the transfer; this is the check that
            // the file on disk is the file we think it is.
            var hash = await HashAsync(temp, token);
            // HashAsync returns lowercase hex; the ignore-case compare also accepts a server hash
            // sent in uppercase.
            if (!string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return new Result(
                    false,
                    "The download did not match what the server said it should be. Try again, and tell Minotro if it keeps happening.");
            }

            // Nothing in the folder is touched until the hash matches, so a bad download leaves
            // the old install as it was.
            progress?.Report(new Progress(manifest.Size, manifest.Size, "Installing"));

            // Extract over the top; do not delete first.
            Directory.CreateDirectory(folder);
            // Files left over from an older version stay; only names in the archive are
            // overwritten.
            ExtractOver(temp, folder, manifest.Root);

            // The marker is written only after extraction finished, so a crash mid-extract leaves
            // the old version recorded and StateOf still offers the update.
            File.WriteAllText(
                MarkerFor(manifest.Game),
                JsonSerializer.Serialize(new InstalledMarker
                {
                    Version = manifest.Version,
                    InstalledAt = DateTime.UtcNow
                }));

            // MAIN.DAT carries the server's address. It lives next to the executable,
            // so it is written once the files are in place.
            PointAtServer(manifest);

            // The result of PointAtServer is not checked; a missing MAIN.DAT or a bad address
            // still counts as installed.
            return new Result(true, "");
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the download, hashing or copy all land here; a part-extracted
            // folder is left in place.
            return new Result(false, "Cancelled.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Other exception types are not caught and reach the caller; the temp file is still
            // removed by finally.
            return new Result(false, "Could not finish installing. Try again.");
        }
        finally
        {
            // Runs on every path, success or failure, so the archive never outlives the call
            // unless deletion itself fails.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException)
            {
                // The temp folder cleans itself up eventually.
            }
        }
    }

    /// <summary>
    /// Removes a game and everything it put on the machine.
    /// </summary>
    /// <param name="game">Which game</param>
    /// <returns>Whether it worked, and why not</returns>
    public Result Remove(string game)
    {
        // Remove deletes the whole folder, which also takes the marker with it, so the game then
        // reads as NotInstalled.
        var folder = FolderFor(game);
        try
        {
            if (Directory.Exists(folder))
            {
                // A file held open by a running game makes this throw partway, leaving some files
                // already deleted.
                Directory.Delete(folder, recursive: true);
            }

            return new Result(true, "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // UnauthorizedAccessException is treated the same as a locked file, which is the usual
            // cause on Windows.
            return new Result(false, "Could not remove the old files. Close the game and try again.");
        }
    }

    /// <summary>
    /// Writes the server's address into the game's MAIN.DAT.
    /// </summary>
    /// <param name="manifest">The record that names it</param>
    /// <returns>What, if anything, changed</returns>
    public MainDat.Result PointAtServer(WaypointApi.GameManifest manifest)
    {
        // An empty address means the server named none, so MAIN.DAT is left alone and nothing is
        // reported as an error.
        if (manifest.GameAddress.Length == 0)
        {
            return new MainDat.Result(false, "");
        }

        // MAIN.DAT is assumed to sit at the game folder's top level, not beside a nested
        // Executable.
        return MainDat.PointAt(
            Path.Combine(FolderFor(manifest.Game), "MAIN.DAT"),
            manifest.GameAddress);
    }

    /// <summary>
    /// Writes the archive over the top of the folder.
    ///
    /// Root is the part of the archive this game lives under. When it is set, we take
    /// that folder's contents and leave the rest of the archive out.
    /// </summary>
    /// <param name="archive">The zip</param>
    /// <param name="folder">Where it lands</param>
    /// <param name="root">Which folder of it is ours</param>
    /// <exception cref="InvalidDataException">The archive is not a zip</exception>
    private static void ExtractOver(string archive, string folder, string root)
    {
        // The zip is held open for the whole loop and closed before the caller deletes the temp
        // file.
        using var zip = ZipFile.OpenRead(archive);
        // Both separators are trimmed and one '/' appended, so "game", "game/" and "game\\" all
        // give the prefix "game/".
        var prefix = root.Length > 0 ? root.TrimEnd('/', '\\') + "/" : "";

        foreach (var entry in zip.Entries)
        {
            // Entries written with backslashes are normalised first, so the prefix and directory
            // checks see one separator.
            var name = entry.FullName.Replace('\\', '/');

            if (prefix.Length > 0)
            {
                // Matching ignores case, so a root of "Game" also takes entries under "game/".
                if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Removing the prefix turns "game/bin/a.dll" into "bin/a.dll", placed directly in
                // the folder.
                name = name[prefix.Length..];
            }

            // The root's own directory entry becomes empty after the prefix is cut, and is
            // skipped.
            if (name.Length == 0)
            {
                continue;
            }

            if (name.EndsWith('/'))
            {
                // Directory entries are not put through the outside-the-folder check below.
                Directory.CreateDirectory(Path.Combine(folder, name));
                continue;
            }

            // An archive that names a file outside the folder is refused here.
            var target = Path.GetFullPath(Path.Combine(folder, name));
            // The trailing separator stops a sibling such as "Game2" from passing as inside
            // "Game".
            var inside = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            // A name with ".." or an absolute path resolves elsewhere and is skipped silently, not
            // treated as a failed install.
            if (!target.StartsWith(inside, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Parents are created for each file, since an archive need not list its directories.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token);
        // Lowercase hex, 64 characters for SHA-256.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>Where a game stands, from the point of view of the person playing it.</summary>
    public enum State
    {
        /// <summary>The server said nothing. Offline, or it is down and there is no better answer.</summary>
        Unavailable,

        /// <summary>
        /// No marker, or one that could not be read.
        /// </summary>
        NotInstalled,

        /// <summary>On the machine, but not what the server now names.</summary>
        UpdateAvailable,

        /// <summary>
        /// The recorded version equals the server's exactly, compared ordinally.
        /// </summary>
        Ready,
    }

    /// <summary>
    /// Where an install has got to. Received and Total are bytes; Total is 0 when
    /// the server did not say how big the archive is.
    /// </summary>
    public readonly record struct Progress(long Received, long Total, string Stage)
    {
        /// <summary>
        /// With Received 5 MB of Total 10 MB this is 0.5; a zero Total gives 0 rather than dividing
        /// by zero.
        /// </summary>
        public double Fraction => Total <= 0 ? 0 : (double)Received / Total;

        public string Caption =>
            Total <= 0 ? Stage : $"{Stage} - {Mb(Received)} of {Mb(Total)} MB";

        /// <summary>
        /// 1,572,864 bytes is 1.5 MB, shown as "1.5"; whole values drop the decimal, so 1 MB shows
        /// as "1".
        /// </summary>
        private static string Mb(long bytes) => (bytes / 1_048_576.0).ToString("0.#");
    }

    /// <param name="Ok">Whether it worked</param>
    /// <param name="Error">Why not, in a sentence a player will read</param>
    public readonly record struct Result(bool Ok, string Error);

    /// <summary>What the launcher writes next to a game that it installed itself.</summary>
    private sealed class InstalledMarker
    {
        /// <summary>
        /// The JSON names are part of the marker format on disk; renaming them makes every existing
        /// install read as not installed.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("installedAt")]
        public DateTime InstalledAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; } = "";
    }
}
