namespace GALVORIX.Teams;

/// <summary>
/// Member lifecycle: Invited, Active, Removed; Invited is the default value.
/// </summary>
public enum TeamMemberStatus
{
    Invited,
    Active,
    Removed,
}
