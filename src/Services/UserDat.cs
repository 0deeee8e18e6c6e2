/*
 * Edits a game's user.dat settings file: it writes a login account and a fixed placeholder
 * password into the [main] section, sets saveinfo to 0, and appends a default [keyboard] section
 * when there is none. Write finds [main] and hands each key to SetKey, which updates or inserts
 * lines in memory, and the file is rewritten only when something changed. Forget reuses Write to
 * blank both credentials.
 */
namespace Waypoint.Services;

public static class UserDat
{
    private const string PlaceholderPassword = "waypoint";
    /// <summary>
    /// Longest account stored; Trim cuts anything longer, so a 25-character name keeps its first
    /// 19.
    /// </summary>
    private const int MaxCredential = 19;

    public static string FileFor(string gameFolder) => Path.Combine(gameFolder, "user.dat");

    /// <summary>
    /// The keyboard section is added after Write so that a file Write has just created gets it too.
    /// A Write error takes precedence; otherwise the result reports a change if either step wrote.
    /// </summary>
    public static Result Prepare(string gameFolder, string account)
    {
        var written = Write(gameFolder, Encode(Trim(account)), Encode(PlaceholderPassword));
        var keys = SeedKeyboard(gameFolder);
        return written.Error.Length > 0 ? written : new Result(written.Changed || keys);
    }

    /// <summary>
    /// Only the Key values reach the file, by position, and the names are never written, so
    /// reordering entries changes which keyNN line gets which value.
    /// </summary>
    private static readonly (string Name, int Key)[] DefaultKeys =
    {
        ("Forward", 17), ("Back", 31), ("Left", 16), ("Right", 18), ("Jump", 57),
        ("Crawl", 29), ("Slide", 56), ("Fast", 42), ("L-Slide", 30), ("R-Slide", 32),
        ("Fire", 100), ("Open", 48), ("Lk-Up", 21), ("Lk-Down", 49), ("Lk-Cent", 35),
        ("AimUp", 0), ("AimDown", 46), ("AimCent", 0),
        ("Mouse", 50), ("Fire2", 28), ("Forward2", 72),
        ("Flag", 33), ("Torch", 0), ("Chat", 0),
        ("PgUp1", 0), ("PgDn1", 0), ("PgUp2", 0), ("PgDn2", 0), ("VPLarge", 0), ("VPSmall", 0),
        ("Win1", 0), ("Win2", 0), ("Win3", 0), ("Back2", 80),
        ("Item", 0), ("Transfer", 0), ("Scream", 0),
        ("", 0), ("", 0), ("", 0),
    };

    /// <summary>
    /// Leaves an existing [keyboard] section alone; otherwise appends one, after a blank separator
    /// line unless the file already ends with a blank line, holding key00 through key39 for the 40
    /// entries. IO failure gives false, not an error.
    /// </summary>
    private static bool SeedKeyboard(string gameFolder)
    {
        var file = FileFor(gameFolder);
        try
        {
            if (!File.Exists(file))
                return false;
            var lines = new List<string>(File.ReadAllLines(file));
            if (lines.Exists(l => l.Trim().Equals("[keyboard]", StringComparison.OrdinalIgnoreCase)))
                return false;
            if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0)
                lines.Add("");
            lines.Add("[keyboard]");
            for (int i = 0; i < DefaultKeys.Length; i++)
                lines.Add(string.Format("key{0:D2}={1}", i, DefaultKeys[i].Key));
            File.WriteAllLines(file, lines);
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// With no file present, Write returns unchanged without creating one, because the account is
    /// empty.
    /// </summary>
    public static Result Forget(string gameFolder) => Write(gameFolder, "", "");

    private static string Trim(string value) =>
        value.Length <= MaxCredential ? value : value.Substring(0, MaxCredential);

    /// <summary>
    /// Shifts each UTF-16 code unit up by one, so "abc" becomes "bcd"; an empty string stays empty.
    /// </summary>
    private static string Encode(string value)
    {
        var chars = value.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            chars[i] = (char)(chars[i] + 1);
        return new string(chars);
    }

    /// <summary>
    /// A missing file is created with only a [main] header, and only when there is an account to
    /// store. The section ends at the next line starting with '[' after leading whitespace, or at
    /// the end of the file.
    /// </summary>
    private static Result Write(string gameFolder, string account, string password)
    {
        bool changed = false;
        var file = FileFor(gameFolder);
        try
        {
            if (!File.Exists(file))
            {
                if (account.Length == 0)
                    return new Result(false);
                Directory.CreateDirectory(gameFolder);
                File.WriteAllLines(file, new[] { "[main]" });
            }
            var lines = new List<string>(File.ReadAllLines(file));
            int section = lines.FindIndex(l => l.Trim().Equals("[main]", StringComparison.OrdinalIgnoreCase));
            if (section < 0)
                return new Result(false, "The game settings file is missing [main].");
            int end = lines.FindIndex(section + 1, l => l.TrimStart().StartsWith('['));
            if (end < 0)
                end = lines.Count;
            // Each missing key is inserted right after the header, so in a section with none of
            // them the final order is saveinfo, password, account.
            changed |= SetKey(lines, section, ref end, "account", account);
            changed |= SetKey(lines, section, ref end, "password", password);
            changed |= SetKey(lines, section, ref end, "saveinfo", "0");
            if (!changed)
                return new Result(false);
            File.WriteAllLines(file, lines);
            return new Result(true);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return new Result(false, "Could not write the game settings.");
        }
    }

    /// <summary>
    /// Searches only between the header and end; the first line whose trimmed name matches
    /// case-insensitively is replaced unless it already reads exactly key=value, so "Account = x"
    /// is rewritten as "account=x". Inserting bumps end so later calls on the same section still
    /// see the new line.
    /// </summary>
    private static bool SetKey(List<string> lines, int start, ref int end, string key, string value)
    {
        var wanted = key + "=" + value;
        for (int i = start + 1; i < end; i++)
        {
            var line = lines[i];
            int eq = line.IndexOf('=');
            if (eq >= 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                if (line == wanted)
                    return false;
                lines[i] = wanted;
                return true;
            }
        }
        lines.Insert(start + 1, wanted);
        end++;
        return true;
    }

    /// <summary>
    /// An empty Error means success; Changed says whether anything was written.
    /// </summary>
    public readonly record struct Result(bool Changed, string Error = "");
}
