using System.Diagnostics;

namespace Waypoint.Services;

/// <summary>
/// Starts an installed game, and says how it went.
///
/// The game is handed the session it was launched with, through the environment:
/// it is a `ProcessStartInfo.Environment` entry, inherited by the child and by nothing else.
/// No argument is added, so the game's own command line is untouched.
///
/// The environment must be handed through `ProcessStartInfo`, not set on ourselves.
/// The game is a child of the launcher, so it inherits what it is given when it is
/// created, and reads its own environment once and carries it from then on.
/// Setting the variable in this process afterwards would reach nothing: there is
/// nothing here that can copy one process's environment into another's after the
/// fact.
/// </summary>
public static class GameLauncher
{
    /// <summary>
    /// Runs the game and waits for it to finish.
    /// </summary>
    /// <param name="exePath">Where the installed game lives</param>
    /// <param name="account">Who is playing</param>
    /// <param name="token">How the server will know them</param>
    /// <returns>How it went</returns>
    public static async Task<Result> LaunchAndWaitAsync(string exePath, string account, string token)
    {
        // The message names a settings key, so it fits only callers that take the path from
        // settings.
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return new Result(false, "No game has been set up yet. Point splatterballExe at the game in waypoint.settings.json.");
        }

        // Checked before starting so a missing file gets its own message instead of the generic
        // failure below.
        if (!File.Exists(exePath))
        {
            return new Result(false, "The game files are missing. Try reinstalling it.");
        }

        try
        {
            // UseShellExecute must stay false: the Environment collection is only passed to the
            // child when the shell is not used.
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? "",
                UseShellExecute = false,
            };

            // One named value: the account and the token, joined by a colon.
            startInfo.Environment["WAYPOINT_AUTH"] = account + ":" + token;

            // Disposing the Process object only frees the handle; it does not end the game.
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return new Result(false, "The game did not start.");
            }

            // Waits with no token, so this call does not return until the game exits.
            await process.WaitForExitAsync();
            // Any exit, including a crash, reports Started as true; the exit code is not looked
            // at.
            return new Result(true, "");
        }
        catch (Exception)
        {
            // Every exception is mapped to one message, so the cause is not passed back to the
            // caller.
            return new Result(false, "The game would not start.");
        }
    }

    /// <summary>
    /// Whether a launch produced a running game.
    /// </summary>
    /// <param name="Started">Which it was</param>
    /// <param name="Error">Why not, when it was</param>
    public readonly record struct Result(bool Started, string Error);
}
