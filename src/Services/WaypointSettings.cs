using System.Text.Json;
using System.Text.Json.Serialization;

namespace Waypoint.Services;

/// Waypoint's own settings, which no longer live inside the Splatterball
/// folder: that folder belongs to the games. They sit where `LauncherPaths`
/// puts them.
public sealed class WaypointSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// The scheme here also decides the live socket's scheme: https becomes wss, and http becomes
    /// ws.
    /// </summary>
    [JsonPropertyName("server")] public string Server { get; set; } = "https://hub.aldario.com";
    [JsonPropertyName("allowUntrustedCertificate")] public bool AllowUntrustedCertificate { get; set; }

    // Waypoint's own hall chat. Which of the account's characters is
    // speaking in it, so it is remembered rather than picked fresh every
    // time. Empty until something has been chosen.
    [JsonPropertyName("chatCharacter")] public string ChatCharacter { get; set; } = "";

    [JsonPropertyName("updateFeed")] public string UpdateFeed { get; set; } = WaypointUpdater.DefaultFeed;

    [JsonPropertyName("splatterballExe")] public string SplatterballExe { get; set; } = "";

    // The folder that holds every game's folder.
    [JsonPropertyName("gamesRoot")] public string GamesRoot { get; set; } = "";

    // `tray` puts Waypoint in the notification area when its window is
    // closed, so the account is still there and always a click away;
    // `exit` ends the launcher for good; anything else stops to ask which.
    [JsonPropertyName("closeBehaviour")] public string CloseBehaviour { get; set; } = "tray";

    // The balloon that says Waypoint is still running is shown once, not on
    // every close.
    [JsonPropertyName("trayNoticeAcknowledged")] public bool TrayNoticeAcknowledged { get; set; }

    private static string Path => LauncherPaths.Settings;

    /// <summary>
    /// On first run, a missing file is written out with defaults. An unreadable or malformed file
    /// gives defaults in memory, but it stays on disk until the next Save overwrites it.
    /// </summary>
    public static WaypointSettings Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                var fresh = new WaypointSettings();
                fresh.Save();
                return fresh;
            }
            return JsonSerializer.Deserialize<WaypointSettings>(File.ReadAllText(Path), Options) ?? new WaypointSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new WaypointSettings();
        }
    }

    public void Save()
    {
        // A failed write is swallowed, so the change lasts only for this run.
        try { File.WriteAllText(Path, JsonSerializer.Serialize(this, Options)); }
        catch (IOException) { }
    }

    /// <summary>
    /// The matches are case-sensitive, so "Tray" or an empty value asks.
    /// </summary>
    [JsonIgnore] public bool CloseAsks => CloseBehaviour is not ("tray" or "exit");
    [JsonIgnore] public bool CloseToTray => CloseBehaviour == "tray";
}
