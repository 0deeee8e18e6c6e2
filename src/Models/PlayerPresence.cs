namespace Waypoint.Models;

/// <summary>A player in the roster, and where they are.</summary>
public sealed record PlayerPresence(string DisplayName, string Status);
