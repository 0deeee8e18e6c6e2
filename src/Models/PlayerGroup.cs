namespace Waypoint.Models;

/// <summary>One heading of the players roster and the players under it.</summary>
public sealed record PlayerGroup(string Title, IReadOnlyList<PlayerPresence> Players)
{
    public bool HasPlayers => Players.Count > 0;
}
