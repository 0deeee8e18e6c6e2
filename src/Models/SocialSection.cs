namespace Waypoint.Models;

/// <summary>
/// Which segment of the Social page is visible.
/// </summary>
public enum SocialSection
{
    /// <summary>
    /// Default value, since it is the first member (0).
    /// </summary>
    Players,
    Friends,
}
