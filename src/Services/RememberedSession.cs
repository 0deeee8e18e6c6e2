using System.Security.Cryptography;
using System.Text;

namespace Waypoint.Services;

/// <summary>
/// Keeps the session token between runs, so the launcher can sign back in without
/// asking for a password.
///
/// Non-secret settings live in waypoint.settings.json; the session token and the account name
/// go together in one file - one file, so the pair cannot tear after a failed write. The
/// token is what they would sign in _as_, so on Windows it is encrypted with DPAPI for the
/// person logged in on this machine: it cannot be opened on another machine or by another
/// user, and nothing here holds a password.
///
/// CurrentUser is right and LocalMachine would not be. LocalMachine would open on
/// any account on the box; the settings this protects are per-user, so the machine is the
/// wrong unit.
///
/// On other platforms the bytes are written as they are, readable only by the owner.
/// Loading in one format while saving in another would be a trap.
/// </summary>
public static class RememberedSession
{
    /// <summary>
    /// Names the decryption, not the data. DPAPI can tell us who produced a blob,
    /// but not that what it wraps is meant to be a session token.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("Waypoint.SessionToken.v1");

    /// <summary>
    /// Read through LauncherPaths each time, so WAYPOINT_HOME picks the file.
    /// </summary>
    private static string Path => LauncherPaths.Session;

    /// <summary>
    /// Saves the session, so the launcher can sign back in without a password.
    /// </summary>
    /// <param name="account">The account the session is for</param>
    /// <param name="sessionToken">What the launcher signed in as</param>
    public static void Save(string account, string sessionToken)
    {
        try
        {
            // Newline cannot appear in an account name (the server allows letters, numbers
            // and underscore) or in the token the server hands back, so it separates the
            // two without needing any escaping.
            var payload = Encoding.UTF8.GetBytes(account + "\n" + sessionToken);

            // CurrentUser, not LocalMachine: this is our own per-user file, and a machine
            // scope would hand it to any local account.
            var bytes = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(payload, Purpose, DataProtectionScope.CurrentUser)
                : payload;

            // One write, so the account and its token always go together.
            File.WriteAllBytes(Path, bytes);

            // The mode is set after the write, so the file briefly has default permissions.
            if (!OperatingSystem.IsWindows())
            {
                // Readable and writable by the owner only.
                File.SetUnixFileMode(Path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception ex) when (ex is IOException or CryptographicException)
        {
            // Not an error the player could act on, and the sign-in they just did
            // still worked - they are signed in now. It only means next time there
            // is a password to type.
        }
    }

    /// <summary>
    /// Reads back what `Save` kept.
    /// </summary>
    /// <returns>The account and its session token, or null when there is nothing to remember</returns>
    public static (string Account, string Token)? Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }

            // On Windows the bytes are the DPAPI blob; elsewhere they are the plain payload.
            var bytes = File.ReadAllBytes(Path);

            // CurrentUser, matching Save.
            var payload = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(bytes, Purpose, DataProtectionScope.CurrentUser)
                : bytes;

            var parts = Encoding.UTF8.GetString(payload).Split('\n');

            // Anything that is not exactly two non-empty lines is not a session this
            // file could have written - treat it as none.
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                return null;
            }

            return (parts[0], parts[1]);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or PlatformNotSupportedException)
        {
            // Another account's file, or one from a change in this format. Gone is the
            // honest answer; the next sign-in writes a fresh one.
            Forget();
            return null;
        }
    }

    /// <summary>
    /// Deletes the saved session.
    ///
    /// Called on a failed refresh and on logout, so a token that is no longer valid is
    /// not handed to the server on the next run.
    /// </summary>
    public static void Forget()
    {
        try
        {
            // A missing file is not an error, so calling Forget twice is harmless.
            if (File.Exists(Path))
            {
                File.Delete(Path);
            }
        }
        catch (IOException)
        {
            // It is gone either way, which is the point.
        }
    }
}
