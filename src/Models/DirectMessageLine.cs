namespace Waypoint.Models;

/// <summary>One direct message in a conversation.</summary>
public sealed record DirectMessageLine(string From, string Text, DateTime At, bool Mine)
{
    /// <summary>When it was sent, in this computer's time.</summary>
    public string StampText => At.ToLocalTime().ToString("d MMM HH:mm");
}
