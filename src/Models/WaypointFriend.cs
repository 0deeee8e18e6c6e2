namespace Waypoint.Models;

/// <summary>
/// A friend or a friend request as the Friends tab shows it. A record, so an unchanged list
/// compares equal and is left alone.
/// </summary>
/// <param name="State">"friend", "incoming" or "outgoing", as the server sends it.</param>
/// <param name="JoinGameId">The launcher's id of the game this friend can be joined in, or "".</param>
public sealed record WaypointFriend(
    string Name,
    string StatusText,
    string Location,
    string JoinGameId,
    bool HasUnread,
    string State,
    int UnreadCount,
    bool Online)
{
    public bool IsFriend => State == "friend";
    public bool IsIncoming => State == "incoming";
    public bool IsOutgoing => State == "outgoing";
}
