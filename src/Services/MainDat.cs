using System.Text.RegularExpressions;

namespace Waypoint.Services;

/// <summary>
/// Points a game install at a server.
///
/// What the game reads here is an address only, and only to locate the server.
/// Identity, account, and session do not travel this way and are not written here.
///
/// Only the address lines are touched, and every other line is written back as it was.
/// </summary>
public static class MainDat
{
    /// <summary>The shape of an address (a dotted quad).</summary>
    private static readonly Regex DottedQuad = new(@"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$", RegexOptions.Compiled);

    /// <summary>`address=…` and `address2=…`.</summary>
    private static readonly Regex AddressKey = new(@"^(?<key>address[0-9]*)\s*=.*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Writes an address into MAIN.DAT.
    /// </summary>
    /// <param name="mainDatPath">The file, as it is on disk</param>
    /// <param name="address">An IP address</param>
    /// <returns>Whether anything needed writing, and why not if that failed</returns>
    public static Result PointAt(string mainDatPath, string address)
    {
        if (!DottedQuad.IsMatch(address))
        {
            // A hostname would not resolve in the game.
            return new Result(false, $"'{address}' is not an IP address. The game cannot resolve names.");
        }

        try
        {
            if (!File.Exists(mainDatPath))
            {
                // Nothing is written here. There is no sane default for 'connect to': it
                // either points at someone else's game or silently plays offline, and the
                // install path that calls this always has a server in hand anyway.
                return new Result(false, "The game settings file is missing.");
            }

            // ReadAllLines drops line endings, and WriteAllLines writes the platform's own
            // newline, so a file with other endings changes on write.
            var lines = File.ReadAllLines(mainDatPath);
            var changed = false;

            // Match on the key only and leave every other line alone.
            for (var i = 0; i < lines.Length; i++)
            {
                // The key must start the line; indented or commented lines are not matched.
                var match = AddressKey.Match(lines[i]);
                if (match.Success)
                {
                    var rewritten = match.Groups["key"].Value + "=" + address;
                    if (!lines[i].Equals(rewritten, StringComparison.Ordinal))
                    {
                        lines[i] = rewritten;
                        changed = true;
                    }
                }
            }

            // A file with no address lines, or already pointing here, is left untouched and gives
            // no error.
            if (!changed)
            {
                return new Result(false, "");
            }

            File.WriteAllLines(mainDatPath, lines);
            return new Result(true, "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Result(false, "Could not write the game settings.");
        }
    }

    /// <summary>
    /// What a write to MAIN.DAT did.
    /// </summary>
    /// <param name="Changed">Whether the file now differs from what was on disk</param>
    /// <param name="Error">Why not, when it could not be written</param>
    public readonly record struct Result(bool Changed, string Error);
}
