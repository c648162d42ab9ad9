namespace GALVORIX.Teams;

/// <summary>
/// Three states of adding to a team, with Adding between the other two.
/// </summary>
public enum AddToTeamState
{
    NotInTeam,
    Adding,
    InTeam,
}
