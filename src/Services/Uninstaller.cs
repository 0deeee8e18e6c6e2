/*
 * Registers the launcher in the per-user Windows uninstall list and, when run for removal, takes
 * the install apart: shortcuts and registry entries first, then optional settings and games, and
 * finally a detached batch script that deletes the executable or the whole data folder after this
 * process exits. SizeOf and Describe produce the size text for the uninstall dialog, and
 * GamesFolder finds the games location from saved settings. Each step swallows its own failures,
 * so one locked file or missing key does not stop the rest of the removal.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace Waypoint.Services;

public static class Uninstaller
{
    /// <summary>
    /// The key sits under HKEY_CURRENT_USER, so writing it needs no elevation; Register creates it
    /// and RemoveRegistryEntries deletes its whole tree.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Waypoint";

    /// <summary>
    /// Any exception is swallowed, so a failed registration leaves the launcher working but missing
    /// from the installed-programs list.
    /// </summary>
    public static void Register(string exePath)
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            if (key == null)
                return;
            key.SetValue("DisplayName", "Waypoint");
            key.SetValue("DisplayIcon", exePath);
            key.SetValue("Publisher", "Aldario");
            key.SetValue("InstallLocation", Path.GetDirectoryName(exePath) ?? "");
            // The path is quoted so a folder with spaces still parses; Windows runs this command,
            // which starts the launcher with --uninstall.
            key.SetValue("UninstallString", "\"" + exePath + "\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The size is given in KB and counts only the executable, e.g. a 5,242,880-byte file
            // gives 5120.
            if (File.Exists(exePath))
                key.SetValue("EstimatedSize", (int)(new FileInfo(exePath).Length / 1024), RegistryValueKind.DWord);
        }
        catch (Exception)
        {
        }
    }

    // How much the install is using, so the dialog can say what will be freed.
    public static long SizeOf(string folder)
    {
        // Sums file lengths recursively and skips a single file that fails with an IO error; if
        // the enumeration itself fails, the result is 0 and not a partial total.
        try
        {
            if (!Directory.Exists(folder))
                return 0;
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch (IOException)
                {
                }
            }
            return total;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Picks the largest unit reached: 1,610,612,736 bytes gives "1.5 GB", 5,000,000 gives "5 MB"
    /// and 3000 gives "3 KB"; 300 bytes shows as "0 KB", and zero or less reads "nothing".
    /// </summary>
    public static string Describe(long bytes)
    {
        if (bytes >= 1_073_741_824)
            return $"{bytes / 1024.0 / 1024 / 1024:0.#} GB";
        if (bytes >= 1_048_576)
            return $"{bytes / 1024.0 / 1024:0} MB";
        return bytes <= 0 ? "nothing" : $"{bytes / 1024.0:0} KB";
    }

    // Where the games live right now, which is not always under Waypoint.
    public static string GamesFolder
    {
        get
        {
            var settings = WaypointSettings.Load();
            // An empty GamesRoot in the settings means the default location; the settings are
            // loaded again on every read.
            return settings.GamesRoot.Length > 0 ? settings.GamesRoot : LauncherPaths.DefaultGamesRoot;
        }
    }

    public static void Remove(bool keepGames, bool keepSettings)
    {
        var data = LauncherPaths.Data;
        var games = GamesFolder;

        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Waypoint.lnk"));
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Waypoint.lnk"));
        if (OperatingSystem.IsWindows())
            RemoveRegistryEntries();

        if (!keepSettings)
        {
            TryDelete(LauncherPaths.Settings);
            TryDelete(LauncherPaths.Session);
        }

        if (!keepGames)
            TryDeleteFolder(games);

        // The whole data folder is removed only when the settings are gone and no kept games sit
        // inside it; e.g. with keepGames and the games under the data folder, only the executable
        // is deleted and the games stay.
        ScheduleSelfDelete(!keepSettings && (!keepGames || GamesAreOutside(data, games)));
    }

    /// <summary>
    /// Compares full paths as a case-insensitive prefix; if either path can't be resolved the
    /// answer is false, which keeps the data folder.
    /// </summary>
    private static bool GamesAreOutside(string home, string games)
    {
        try
        {
            return !Path.GetFullPath(games).StartsWith(Path.GetFullPath(home), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Finds processes by executable name, then confirms each by its full module path so a
    /// different program with the same name is left alone; a process whose module can't be read is
    /// skipped. Each match is killed and given up to five seconds to exit so it releases the files
    /// the script will delete.
    /// </summary>
    private static void CloseOtherInstances()
    {
        var exe = Environment.ProcessPath;
        if (exe == null || exe.Length <= 0)
            return;
        try
        {
            int self = Environment.ProcessId;
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            {
                using (process)
                {
                    if (process.Id == self)
                        continue;
                    string? path;
                    try
                    {
                        path = process.MainModule?.FileName;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (!string.Equals(path, exe, StringComparison.OrdinalIgnoreCase))
                        continue;
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Other instances are closed first; then a uniquely named .cmd in the temp folder waits about
    /// three seconds through ping, deletes its target and then itself, and cmd.exe runs it hidden
    /// so it outlives this process.
    /// </summary>
    private static void ScheduleSelfDelete(bool removeFolder)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe == null || exe.Length <= 0)
                return;
            CloseOtherInstances();
            var data = LauncherPaths.Data;
            var script = Path.Combine(Path.GetTempPath(), $"waypoint-remove-{Guid.NewGuid():N}.cmd");
            // Wait for this process to let go of the files before deleting them.
            var remove = removeFolder ? "rd /s /q \"" + data.Replace("%", "%%") + "\"" : "del /f /q \"" + exe.Replace("%", "%%") + "\"";
            // Percent signs are doubled because cmd expands %name% inside batch files; %~f0 is the
            // script's own full path.
            File.WriteAllText(script,
                "@echo off\r\n" +
                "rem Waits for Waypoint to exit, removes it, then removes itself.\r\n" +
                "ping -n 4 127.0.0.1 >nul\r\n" +
                remove + "\r\n" +
                "del /f /q \"%~f0\"");
            Process.Start(new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c \"" + script + "\"", CreateNoWindow = true, UseShellExecute = false });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only IO and access errors are ignored here; a target that does not exist is simply a no-op.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteFolder(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Removes the autostart value under Run and the uninstall key, each wrapped on its own so a
    /// failure in the first does not skip the second.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RemoveRegistryEntries()
    {
        TryRegistry(() =>
        {
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            run?.DeleteValue("Waypoint", false);
        });
        TryRegistry(() => Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false));
    }

    private static void TryRegistry(Action action)
    {
        try
        {
            action();
        }
        catch (Exception)
        {
        }
    }
}
