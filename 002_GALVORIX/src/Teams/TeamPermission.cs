namespace GALVORIX.Teams;

/// <summary>
/// Three sharing levels, from Private up to TeamFull.
/// </summary>
public enum TeamPermission
{
    Private,
    TeamView,
    TeamFull,
}
