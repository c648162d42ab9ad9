namespace GALVORIX.Teams;

/// <summary>
/// How a member joined a team, with Unknown as the last value.
/// </summary>
public enum TeamJoinPath
{
    Purchase,
    Invite,
    Domain,
    Unknown,
}
