namespace Waypoint.Services;

/// <summary>
/// Where the launcher writes its own files - nothing the launcher writes belongs in
/// the game folder.
/// </summary>
public static class LauncherPaths
{
    /// <summary>The folder the launcher writes into, creating it if it is not there.</summary>
    public static string Data
    {
        get
        {
            // WAYPOINT_HOME wins over the default, which also gives that home its own
            // single-instance mutex.
            var home = Environment.GetEnvironmentVariable("WAYPOINT_HOME");
            if (!string.IsNullOrWhiteSpace(home))
            {
                Directory.CreateDirectory(home);
                return home;
            }

            // On Windows this is %LOCALAPPDATA%\Waypoint.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // An empty special folder falls back to the executable's own folder, which must then
            // be writable.
            var dir = appData.Length > 0
                ? Path.Combine(appData, "Waypoint")
                : AppContext.BaseDirectory;

            // Creating it on each read means callers can write into the path straight away.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Where the games go by default.</summary>
    public static string DefaultGamesRoot => Path.Combine(Data, "Games");

    /// <summary>
    /// Every path sits under Data, so reading it may create the folder.
    /// </summary>
    public static string Settings => Path.Combine(Data, "waypoint.settings.json");

    public static string Session => Path.Combine(Data, "waypoint.session");
}
