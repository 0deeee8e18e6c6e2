using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Waypoint.Services;

/// <summary>First-run behaviour for an installed application.</summary>
public static class FirstRun
{
    /// <summary>The folder the installed copy lives in.</summary>
    public static string InstallFolder => LauncherPaths.Data;

    /// <summary>Where the installed executable lives.</summary>
    public static string InstalledExe => Path.Combine(InstallFolder, "Waypoint.exe");

    /// <summary>The copy being run, read from the host's <c>ProcessPath</c> because a
    /// single-exe host gives no loaded module a real path on disk.</summary>
    private static string? RunningExe => Environment.ProcessPath;

    /// <summary>True when the running copy is the installed one, or when the host reports
    /// no path for it.</summary>
    public static bool IsInstalled
    {
        get
        {
            var running = RunningExe;
            if (string.IsNullOrEmpty(running))
            {
                // With no known path, the process is assumed to be the installed copy, so no
                // relocation is offered.
                return true;
            }
            // Both sides are made full and lose a trailing separator so equivalent spellings of
            // one folder compare equal.
            return string.Equals(
                Path.GetFullPath(Path.GetDirectoryName(running) ?? "").TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(InstallFolder).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
    }

    public static bool IsAlreadyInstalled
    {
        get
        {
            try { return File.Exists(InstalledExe); }
            catch (IOException) { return false; } // odd path, or a transient lock — treat as absent
        }
    }

    /// <summary>True when this is a standalone single-file release rather than a development
    /// build — such a build reports no location for its entry assembly, so
    /// <see cref="Apply"/> has one file to copy.</summary>
    public static bool CanRelocate
    {
        get
        {
            // A single-file host reports an empty entry-assembly location; a development build has
            // one and is not copied.
            return !string.IsNullOrEmpty(RunningExe) && string.IsNullOrEmpty(Assembly.GetEntryAssembly()?.Location);
        }
    }

    /// <summary>Copy this executable into the install folder and create the shortcuts.
    /// Safe to rerun: the copy overwrites what is already there.</summary>
    public static Result Apply(bool desktopShortcut, bool startWithWindows)
    {
        // Report whether a copy was made, so a caller can tell "a handoff is now pending"
        // (restart) from "nothing was copied" (continue).
        var installedExe = InstalledExe;
        var relocated = false;
        try
        {
            // Only a single-file release is copied; otherwise shortcuts point at whatever is
            // running.
            if (CanRelocate && RunningExe is { } running)
            {
                Directory.CreateDirectory(InstallFolder);
                File.Copy(running, installedExe, overwrite: true);
                relocated = true;
            }
            else
            {
                installedExe = RunningExe ?? installedExe;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failure stops before any shortcut or Registry entry is written.
            return new(false, "Could not copy Waypoint into place.");
        }

        CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            "Programs", "Waypoint.lnk"), installedExe);

        if (desktopShortcut)
        {
            CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Waypoint.lnk"), installedExe);
        }

        // Shortcuts, logon entry and uninstall registration all target the same exe as the copy.
        SetStartWithWindows(startWithWindows, installedExe);

        Uninstaller.Register(installedExe);
        return new(relocated, "");
    }

    /// <summary>Via WScript.Shell, late-bound, because the managed route — COM interop for
    /// <c>IWshRuntimeLibrary</c> — means vendoring an interop tlb. A .lnk is not required for
    /// anything (shortcuts are convenience, not protocol), so failure is swallowed.</summary>
    private static void CreateShortcut(string linkPath, string target)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);
            // Null when the scripting host is not registered; the shortcut is then skipped.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return;
            }
            var shell = Activator.CreateInstance(shellType);
            if (shell is null)
            {
                return;
            }
            var link = shellType.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });
            if (link is null)
            {
                return;
            }
            var linkType = link.GetType();
            void Set(string name, string value)
                => linkType.InvokeMember(name, BindingFlags.SetProperty, null, link, new object[] { value });

            Set("TargetPath", target);
            Set("WorkingDirectory", Path.GetDirectoryName(target) ?? "");
            Set("Description", "Waypoint - many worlds, one launcher");
            // The executable's own embedded icon is used for the link.
            Set("IconLocation", target);
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
        catch (Exception)
        {
            // A missing shortcut is cosmetic; a launcher that refused to open over it is not.
        }
    }

    /// <summary>The setting and the Registry entry are one fact, written in one place and
    /// read back from the same one.</summary>
    public static void SetStartWithWindows(bool enabled) => SetStartWithWindows(enabled, InstalledExeOrRunning);

    public static bool HasDesktopShortcut => File.Exists(DesktopShortcutPath);

    private static string DesktopShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Waypoint.lnk");

    public static void SetDesktopShortcut(bool wanted)
    {
        if (wanted)
        {
            // Points at the installed copy when present, so a shortcut made from a development run
            // follows the install.
            CreateShortcut(DesktopShortcutPath, InstalledExeOrRunning);
            return;
        }
        try
        {
            if (File.Exists(DesktopShortcutPath))
            {
                File.Delete(DesktopShortcutPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cosmetic, and the toggle already reads back what the user can see.
        }
    }

    private static void SetStartWithWindows(bool enabled, string target)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            // Per-user Run key, so no elevation is needed.
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);
            if (key is null)
            {
                return;
            }
            if (enabled)
            {
                // --tray: starting with Windows should not demand the window back — the
                // user's launcher opens when they ask for it, not on every logon.
                key.SetValue("Waypoint", $"\"{target}\" --tray");
            }
            else
            {
                // Removing a value that is not there is not an error.
                key.DeleteValue("Waypoint", throwOnMissingValue: false);
            }
        }
        catch (Exception)
        {
            // Not being able to register a convenience is not a reason to fail a launcher.
        }
    }

    public static bool StartsWithWindows
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run");
                // Any value under the name counts as enabled, whatever path it holds.
                return key?.GetValue("Waypoint") is not null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>The installed exe if it exists, otherwise the running one, otherwise where
    /// the installed one would live.</summary>
    private static string InstalledExeOrRunning
        => File.Exists(InstalledExe) ? InstalledExe : RunningExe ?? InstalledExe;

    /// <summary>Starts the installed copy; false when it could not be started.</summary>
    public static bool RestartFromInstall()
    {
        try
        {
            // UseShellExecute starts the copy as a separate process, independent of this one.
            Process.Start(new ProcessStartInfo
            {
                FileName = InstalledExe,
                WorkingDirectory = InstallFolder,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception)
        {
            // The caller then starts this copy rather than vanishing without a launcher running.
            return false;
        }
    }

    /// <param name="Relocated">True when the running copy was installed into place. False
    /// means nothing was copied, and the caller must not hand off to a restart.</param>
    public readonly record struct Result(bool Relocated, string Error);
}
