namespace Waypoint.Models;

/// <summary>One line of the lobby chat.</summary>
public sealed record ChatMessage(string Sender, string Text);
