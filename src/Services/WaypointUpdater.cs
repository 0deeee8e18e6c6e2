using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Waypoint.Services;

/// Waypoint updating itself, so the only program nobody is updating for
/// people is the one that would tell them.
///
/// The price of updating a program that is busy being the program is that a
/// running .exe cannot be overwritten, but it can be RENAMED, which frees
/// the name: download to `Waypoint.exe.update`, then move the running one
/// aside and the new one into its place. Windows lets you move a file it has
/// open, and this is the standard way around not being able to write one.
public sealed class WaypointUpdater
{
    // What is asked when no other feed is named. The address lives in code
    // rather than settings so there is nothing to get wrong on a fresh
    // install.
    public const string DefaultFeed = "https://aldario.com/downloads/waypoint.json";

    private readonly string _feed;
    /// <summary>
    /// The ten minutes also cover the whole download, because StageAsync streams through this same
    /// client.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public WaypointUpdater(string? feed = null)
    {
        // A blank feed falls back to the default. A named one is trimmed.
        _feed = string.IsNullOrWhiteSpace(feed) ? DefaultFeed : feed.Trim();
    }

    public static Version Current =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
        ?? new Version(0, 0, 0, 0);

    public Release? Staged { get; private set; }
    private static string? RunningExe => Environment.ProcessPath;
    /// <summary>
    /// The side files sit next to the running exe as Waypoint.exe.update and Waypoint.exe.previous.
    /// Because they share its folder, the moves in Apply stay renames.
    /// </summary>
    private static string? StagedPath => RunningExe is null ? null : RunningExe + ".update";
    private static string? PreviousPath => RunningExe is null ? null : RunningExe + ".previous";

    public async Task<Release?> CheckAsync(CancellationToken token = default)
    {
        try
        {
            var release = await _http.GetFromJsonAsync<Release>(_feed, token);
            if (release is null || release.Version.Length == 0) { return null; }
            // Only ever offer something NEWER. The feed file can lag a build,
            // and offering downgrades would be worse than doing nothing.
            return Version.TryParse(release.Version, out var seen) && seen > Current ? release : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
                                        JsonException or UriFormatException or InvalidOperationException)
        {
            // The updater must never be able to stop the launcher starting.
            return null;
        }
    }

    /// Downloads into a side file and checks the hash before anything is
    /// allowed near the running program. A half-downloaded .exe replacing
    /// this one would be the worst response to an update.
    public async Task<Result> StageAsync(Release release, IProgress<Progress>? progress,
        CancellationToken token = default)
    {
        if (StagedPath is not { } staged)
        {
            return new Result(false, "Could not work out where Waypoint is installed.");
        }
        // A relative url resolves against the feed's address, so "w.exe" lands beside the feed
        // file. An absolute url is used as is.
        if (!Uri.TryCreate(new Uri(_feed), release.Url, out var address))
        {
            return new Result(false, "The update feed did not say where to get the download.");
        }

        try
        {
            // Reading headers first lets the body stream to disk with progress instead of being
            // held in memory whole.
            using var response = await _http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
            {
                return new Result(false, $"The download failed ({(int)response.StatusCode}).");
            }
            // The header wins over the feed's size. When both are missing, Total is 0 and Fraction
            // stays 0.
            var total = response.Content.Headers.ContentLength ?? release.Size;

            await using (var input = await response.Content.ReadAsStreamAsync(token))
            await using (var file = File.Create(staged))
            {
                var buffer = new byte[128 * 1024];
                var received = 0L;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, token);
                    if (read == 0) { break; }
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                    received += read;
                    // Reported after every chunk of up to 128 KiB.
                    progress?.Report(new Progress(received, total));
                }
            }

            // Refuse a wrong file rather than install it. Being served the
            // right names is not a reason to trust the content itself: the
            // server that offers this is not one the launcher should believe
            // without checking.
            var digest = await HashAsync(staged, token);
            // The hash is taken only after the using block has closed the file, so every written
            // byte is read. Case is ignored, so the feed may list the digest in either case. An
            // empty sha256 never equals a 64-character digest, so it is always refused.
            if (!string.Equals(digest, release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Discard();
                return new Result(false,
                    "The download did not match what the server said it should be. It has not been " +
                    "installed. Try again, and tell Robin if it persists.");
            }

            // Staged is set only after the hash matches. Every failure path clears it through
            // Discard.
            Staged = release;
            return new Result(true, "");
        }
        catch (OperationCanceledException)
        {
            Discard();
            return new Result(false, "Cancelled.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Discard();
            return new Result(false, "Could not download the update. Try again later.");
        }
    }

    /// Swaps the staged file into place and starts the new build. On failure
    /// the running program is left exactly as it was, because a half-moved
    /// executable is the one thing worse than an old version.
    public bool Apply()
    {
        if (RunningExe is not { } running || StagedPath is not { } staged || PreviousPath is not { } previous)
        {
            return false;
        }
        if (!File.Exists(staged))
        {
            return false;
        }

        // A stale previous-build file from earlier would make the first move
        // below throw, so it goes first. Losing it costs nothing: it is only
        // ever kept for a manual roll-back that nobody asked for.
        try { if (File.Exists(previous)) { File.Delete(previous); } }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        try
        {
            // The overwrite covers a previous file that the delete above could not remove.
            File.Move(running, previous, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        try
        {
            // No overwrite is needed, because the move above has just freed this name.
            File.Move(staged, running);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Put the old build back rather than leave the user without a
            // program to run.
            try { File.Move(previous, running); }
            catch (Exception restore) when (restore is IOException or UnauthorizedAccessException) { }
            return false;
        }

        try
        {
            // Started by its usual path, so the new build runs under the original name.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = running,
                WorkingDirectory = Path.GetDirectoryName(running) ?? "",
                UseShellExecute = true,
            });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            // Swapped, but not started. The next open uses the new build, so
            // this is a nudge rather than a failure worth refusing over.
            return true;
        }
    }

    private void Discard()
    {
        Staged = null;
        try { if (StagedPath is { } staged && File.Exists(staged)) { File.Delete(staged); } }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// Removes what a previous update left behind, once that build is no
    /// longer needed. Called at startup rather than after Apply, because the
    /// old file is locked by the instance running it at the time.
    public static void SweepReplacedBuilds()
    {
        // The staged file is swept too. A download that was never applied is dropped at the next
        // start and has to be fetched again.
        foreach (var path in new[] { PreviousPath, StagedPath })
        {
            try { if (path is not null && File.Exists(path)) { File.Delete(path); } }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream, token);
        // Lowercase hex, which is 64 characters for SHA-256.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// The shape of the feed file. Plain data, served as JSON, with a
    /// checksum so a corrupted download is detectable rather than plausible.
    public sealed class Release
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("notes")] public string Notes { get; set; } = "";
        [JsonPropertyName("released")] public DateTime Released { get; set; }
    }

    public readonly record struct Progress(long Received, long Total)
    {
        /// <summary>
        /// For example, 3,000,000 of 12,000,000 bytes gives 0.25. A zero or unknown total gives 0
        /// instead of dividing by zero.
        /// </summary>
        public double Fraction => Total <= 0 ? 0 : (double)Received / Total;
    }

    public readonly record struct Result(bool Ok, string Error);
}
