namespace Waypoint.Models;

/// <summary>
/// A game the launcher lists. A record, so a new player count is a copy made with <c>with</c>.
/// </summary>
public sealed record GameDefinition(
    string Id,
    string Name,
    string DisplayName,
    string Subtitle,
    bool IsPlayable,
    int PlayersOnline,
    bool UsesLettering);
