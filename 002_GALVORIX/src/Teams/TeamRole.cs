namespace GALVORIX.Teams;

/// <summary>
/// Three team roles, Owner first, then Admin and Member.
/// </summary>
public enum TeamRole
{
    Owner,
    Admin,
    Member,
}
