using System.Diagnostics;

namespace Waypoint.Services;

/// Where the website is, as one place rather than one per window.
public static class Web
{
    public const string Register = "https://aldario.com/register";

    public static void Open(string url)
    {
        // Only https. This is handed strings that came over the network,
        // and Process.Start will happily run any handler name.
        if (!url.StartsWith("https://", StringComparison.Ordinal))
        {
            return;
        }
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception) { }
    }
}
