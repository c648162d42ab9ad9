/*
 * Holds the signed-in user's teams, pending invitations, selected team and per-document team
 * links, and raises Changed after each update. Initialize builds an instance and publishes it as
 * Shared, while Reset clears whichever instance is shared. RefreshAsync loads the lists through
 * the API client, and concurrent callers share one in-flight load. Merge and AcceptAsync fold
 * single teams in between loads. The link and adding tables are read and written under one lock,
 * and Clear empties them along with the team data.
 */
using GALVORIX.Services;

namespace GALVORIX.Teams;


public sealed class TeamsStore
{

    /// <summary>
    /// Null until Initialize runs. Each later Initialize replaces it.
    /// </summary>
    public static TeamsStore? Shared { get; private set; }


    public static TeamsStore Initialize(
        Func<CancellationToken, Task<string?>> basAccessor,
        Func<bool> isSignedIn,
        Func<string> signedInEmail,
        Action<string, IDictionary<string, object>>? analyticsTrack = null)
    {
        var store = new TeamsStore(basAccessor, isSignedIn, signedInEmail, analyticsTrack);
        Shared = store;
        return store;
    }


    /// <summary>
    /// Does nothing before Initialize has run.
    /// </summary>
    public static void Reset() => Shared?.Clear();


    /// <summary>
    /// One HttpClient for the store's lifetime, handed to the API client.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Guards the in-flight refresh task and both link tables.
    /// </summary>
    private readonly object _gate = new();

    public IReadOnlyList<Team> Teams { get; private set; } = [];
    public IReadOnlyList<TeamInvitation> Invitations { get; private set; } = [];

    public TeamsApiClient Api { get; }

    private readonly Func<bool> _isSignedIn;
    private readonly Func<string> _signedInEmail;
    private readonly Action<string, IDictionary<string, object>>? _track;

    public event Action? Changed;

    public bool IsRefreshing { get; private set; }
    public string? LastError { get; private set; }
    public bool DidLoadOnce { get; private set; }

    /// <summary>
    /// The refresh now running, if any. It is set and cleared only under _gate.
    /// </summary>
    private Task? _refreshInFlight;

    private TeamsStore(
        Func<CancellationToken, Task<string?>> basAccessor,
        Func<bool> isSignedIn,
        Func<string> signedInEmail,
        Action<string, IDictionary<string, object>>? analyticsTrack)
    {
        Api = new TeamsApiClient(basAccessor, _http);
        _isSignedIn = isSignedIn;
        _signedInEmail = signedInEmail;
        _track = analyticsTrack;
    }


    public string? SelectedTeamId { get; set; }


    public string SignedInEmail => _signedInEmail();

    /// Something team-shaped to show at all.
    public bool HasTeams => Teams.Count > 0;
    public bool HasInvitations => Invitations.Count > 0;
    public bool ShowsAnyTeamSurface => HasTeams || HasInvitations;

    /// <summary>
    /// A selected id that matches no team, or no selection at all, falls back to the first team.
    /// The result is null only when there are no teams.
    /// </summary>
    public Team? ActiveTeam
    {
        get
        {
            if (SelectedTeamId is { Length: > 0 } id)
            {
                var match = Teams.FirstOrDefault(t => t.Id == id);
                if (match is not null) return match;
            }

            return Teams.Count > 0 ? Teams[0] : null;
        }
    }

    /// The slice for one team id, or null.
    public Team? Team(string id) =>
        id is { Length: > 0 } ? Teams.FirstOrDefault(t => t.Id == id) : null;

    /// Teams the signed-in user can write to.
    public IReadOnlyList<Team> WritableTeams =>
        Teams.Where(t => !t.IsReadOnly).ToList();

    /// <summary>
    /// First read-only team with no purge date or with one still in the future. A team past its
    /// purge date is skipped.
    /// </summary>
    public Team? ReadOnlyTeamStillReachable =>
        Teams.FirstOrDefault(t => t.IsReadOnly && (t.PurgeAfter is not { } p || p > DateTimeOffset.UtcNow));

    /// <summary>
    /// Prefers a writable team with a known join path, else any writable team. Read-only teams
    /// never count.
    /// </summary>
    public Team? SeatProvidedByTeam =>
        Teams.FirstOrDefault(t => !t.IsReadOnly && t.JoinedVia != TeamJoinPath.Unknown)
        ?? Teams.FirstOrDefault(t => !t.IsReadOnly);

    /// Refreshes the team list.
    public Task RefreshAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // A caller arriving mid-load gets the running task back, so its own cancellation token
            // is not used for that load.
            if (_refreshInFlight is { } inFlight) return inFlight;
            var task = RefreshCoreAsync(ct);
            _refreshInFlight = task;
            return task;
        }
    }

    /// First load only. A failed load is not retried on its own.
    public Task EnsureLoadedAsync(CancellationToken ct = default) =>
        DidLoadOnce ? Task.CompletedTask : RefreshAsync(ct);

    private async Task RefreshCoreAsync(CancellationToken ct)
    {
        // Hands this back to a context that calls `run` directly and only yields for the task it
        // returns, instead of in the middle of having started.
        await Task.Yield();

        // Listeners hear about IsRefreshing before the network call starts.
        IsRefreshing = true;
        Notify();
        try
        {
            if (!_isSignedIn())
            {
                // No BAS login, no `/api/teams/*` to be authorized for. BAS is the only session GALVORIX
                // has, so signed out is simply absent, not an error to show.
                Clear();
                DidLoadOnce = true;
                return;
            }

            var index = await Api.ListTeamsAsync(ct).ConfigureAwait(false);
            // Teams with an empty id and unusable invitations are dropped, so every listed team
            // has an id that selection and Merge can key on.
            Teams = index.Teams.Where(t => t.Id.Length > 0).ToList();
            Invitations = index.Invitations.Where(i => i.IsUsable).ToList();
            LastError = null;
            DidLoadOnce = true;

            // A team the user left, or one that was purged, must not stay selected.
            if (SelectedTeamId is { Length: > 0 } selected &&
                Teams.All(t => t.Id != selected))
            {
                SelectedTeamId = null;
            }
            // After a load that finds teams, something is always selected: the old selection if it
            // survived, else the first team.
            SelectedTeamId ??= Teams.Count > 0 ? Teams[0].Id : null;
        }
        catch (TeamsApiException ex) when (ex.IsNotSignedIn)
        {
            // A not-signed-in answer from the API is handled like being signed out: the data is
            // cleared and no error is recorded.
            Clear();
            DidLoadOnce = true;
        }
        catch (Exception ex)
        {
            // Any other failure keeps the previous Teams and Invitations and records a message.
            // DidLoadOnce still becomes true, so EnsureLoadedAsync will not retry.
            LastError = TeamsApiClient.MessageFor(ex);
            DidLoadOnce = true;
            DiagnosticLogBuffer.Shared.Warn(
                "teams", "refresh_failed message=" + LogRedaction.Redact(LastError));
        }
        finally
        {
            IsRefreshing = false;
            // Under the lock so a caller arriving between this clearing it and the next load caught
            // can simply start one.
            lock (_gate) _refreshInFlight = null;
            Notify();
        }
    }

    public void Merge(Team team)
    {
        if (team.Id.Length == 0) return;

        // A team with the same id is replaced in place, keeping its position; otherwise the team
        // is appended. A fresh list is assigned, so anyone holding the old list sees it unchanged.
        var teams = Teams.ToList();
        var i = teams.FindIndex(t => t.Id == team.Id);
        if (i >= 0) teams[i] = team;
        else teams.Add(team);

        Teams = teams;
        // Selects the merged team only when nothing was selected.
        SelectedTeamId ??= team.Id;
        Notify();
    }

    public async Task<JoinOutcome> AcceptAsync(TeamInvitation invitation, CancellationToken ct = default)
    {
        try
        {
            var team = await Api.AcceptInvitationAsync(invitation.TeamId, invitation.MemberId, ct)
                .ConfigureAwait(false);

            // The invitation is dropped by member id, then selection is forced onto the joined
            // team, overriding Merge's only-if-empty rule.
            Invitations = Invitations.Where(i => i.MemberId != invitation.MemberId).ToList();
            Merge(team);
            SelectedTeamId = team.Id;
            Track("team_invite_accepted", team.Id);

            // The response may omit a library this team already had.
            await RefreshAsync(ct).ConfigureAwait(false);
            return JoinOutcome.Success(team);
        }
        catch (Exception ex)
        {
            // Failures of the accept call, or of the local steps after it, come back as a Failed
            // outcome carrying a message instead of an exception.
            return JoinOutcome.Failed(TeamsApiClient.MessageFor(ex));
        }
    }

    public void Clear()
    {
        Teams = [];
        Invitations = [];
        // A link belongs to whoever is signed in when it was made. Left behind past a sign out it
        // would render a team document under someone else's session.
        lock (_gate)
        {
            _links.Clear();
            _adding.Clear();
        }
        SelectedTeamId = null;
        LastError = null;
        Notify();
    }


    /// <summary>
    /// Maps a document id to its team link, while _adding holds ids whose add is in progress. Keys
    /// compare ordinally, so ids that differ only in case are distinct.
    /// </summary>
    private readonly Dictionary<string, TeamDocumentLink> _links = new(StringComparer.Ordinal);
    private readonly HashSet<string> _adding = new(StringComparer.Ordinal);


    public AddToTeamState AddState(string? docId)
    {
        if (docId is not { Length: > 0 }) return AddToTeamState.NotInTeam;
        lock (_gate)
        {
            // An id in both tables reports Adding. A null or empty id is always NotInTeam.
            return _adding.Contains(docId) ? AddToTeamState.Adding
                 : _links.ContainsKey(docId) ? AddToTeamState.InTeam
                 : AddToTeamState.NotInTeam;
        }
    }


    public TeamDocumentLink? Link(string? docId)
    {
        if (docId is not { Length: > 0 }) return null;
        lock (_gate)
        {
            return _links.TryGetValue(docId, out var link) ? link : null;
        }
    }


    /// <summary>
    /// BeginAdding and EndAdding bracket an add. SetLink also ends it by removing the id from
    /// _adding, and ClearLink drops the id from both tables.
    /// </summary>
    public void BeginAdding(string docId)
    {
        lock (_gate) _adding.Add(docId);
        Notify();
    }


    public void EndAdding(string docId)
    {
        lock (_gate) _adding.Remove(docId);
        Notify();
    }

    public void SetLink(string docId, TeamDocumentLink link)
    {
        lock (_gate)
        {
            _links[docId] = link;
            _adding.Remove(docId);
        }
        Notify();
    }


    public void ClearLink(string docId)
    {
        lock (_gate)
        {
            _links.Remove(docId);
            _adding.Remove(docId);
        }
        Notify();
    }

    public void ForgetLinks(string? openDocId)
    {
        lock (_gate)
        {
            if (openDocId is { Length: > 0 })
            {
                // Keeps entries only for the open document id and drops every other one. For
                // example, links for A and B with openDocId B leave only B. Keys are copied with
                // ToList before removal, so the tables aren't changed while being enumerated. With
                // no id, both tables are emptied.
                foreach (var key in _links.Keys.Where(k => k != openDocId).ToList()) _links.Remove(key);
                foreach (var key in _adding.Where(k => k != openDocId).ToList()) _adding.Remove(key);
            }
            else
            {
                _links.Clear();
                _adding.Clear();
            }
        }
        Notify();
    }


    /// <summary>
    /// Read per team from the settings store and defaults to not seen. A null team id yields a key
    /// that is the bare prefix.
    /// </summary>
    public bool HasSeenOversightNotice(string? teamId)
        => SettingsStore.GetBool(OversightKey(teamId), false);

    public void MarkOversightNoticeSeen(string? teamId)
        => SettingsStore.SetBool(OversightKey(teamId), true);

    /// <summary>
    /// First team the user neither owns nor holds read-only and whose notice is not yet marked
    /// seen. Each read checks settings once per team examined.
    /// </summary>
    public Team? TeamNeedingOversightNotice =>
        Teams.FirstOrDefault(t => !t.IsOwner && !t.IsReadOnly && !HasSeenOversightNotice(t.Id));

    private static string OversightKey(string? teamId) => "teams.oversightDisclosed." + teamId;

    public static string OversightDisclosure(string teamName, bool includesAdmins) =>
        $"{(includesAdmins ? "The owner and the admins" : "The owner")} of {teamName} can see everything " +
        "in the team library, including items marked Private. Your personal library stays your own.";


    internal void Track(string eventName, string? teamId = null, IDictionary<string, object>? extra = null)
    {
        // Does nothing without a tracker. Every event carries app_slug, team_id when given, and
        // the extra entries, which overwrite any earlier key of the same name.
        if (_track is null) return;
        var props = new Dictionary<string, object> { ["app_slug"] = "galvorix" };
        if (teamId is { Length: > 0 }) props["team_id"] = teamId;
        if (extra is not null)
        {
            foreach (var kv in extra) props[kv.Key] = kv.Value;
        }
        _track(eventName, props);
    }


    private void Notify()
    {
        // A throwing Changed handler is logged by exception type and swallowed, so state updates
        // never fail because of a listener. Handlers after the throwing one in the invocation list
        // are not called.
        try { Changed?.Invoke(); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "teams", $"changed_handler_failed exception={ex.GetType().FullName}");
        }
    }
}
