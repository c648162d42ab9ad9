namespace GALVORIX.Teams;

/// <summary>
/// Where a document sits in a team library, and what the current user may do with it.
/// </summary>
public sealed class TeamDocumentLink
{
    public required string TeamId { get; init; }
    public required string TeamName { get; init; }
    public required string DocumentId { get; init; }
    public string? FolderId { get; init; }
    /// <summary>
    /// Unless set, a link defaults to TeamFull. CanEdit is separate and defaults to false.
    /// </summary>
    public TeamPermission Permission { get; init; } = TeamPermission.TeamFull;
    public bool CanEdit { get; init; }
}

/// <summary>What accepting an invitation returns, so the page never guesses.</summary>
public sealed class JoinOutcome
{
    /// <summary>
    /// Private so a result is always either a team or an error message, made by the factories
    /// below.
    /// </summary>
    private JoinOutcome(Team? team, string? error)
    {
        Team = team;
        Error = error;
    }

    public Team? Team { get; }
    public string? Error { get; }
    /// <summary>
    /// Joined is derived from Team, so a success always carries the team that was joined.
    /// </summary>
    public bool Joined => Team is not null;

    public static JoinOutcome Success(Team team) => new(team, null);
    public static JoinOutcome Failed(string message) => new(null, message);
}
