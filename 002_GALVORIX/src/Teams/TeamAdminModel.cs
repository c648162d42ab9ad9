using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.ViewModels;

namespace GALVORIX.Teams;

// The administration screen for one team: its members and their usage, its
// seats, the admin-oversight switch, the claimed domain, and the library
// defaults it applies to every member's documents.
//
// Everything here acts on the server through `TeamsApiClient`. Because of
// that, the authorisation that matters is the server's: every screen state
// below is only a reflection of what the signed-in person may do.
//
// Deliberately UI-free: it builds on `ViewModelBase` and does no GTK work,
// so the rules are testable headless.
public sealed class TeamAdminModel : ViewModelBase
{
    readonly TeamsStore _store;

    Team? _team;
    string? _domain;
    IReadOnlyList<TeamMember> _members = Array.Empty<TeamMember>();
    TeamPrefs _prefs = TeamPrefs.Default;
    TeamStorage _storage = new TeamStorage();
    bool _isLoading;
    string? _loadError;
    string? _notice;

    // What the screen is busy with, keyed by what the affected control
    // represents. A member row busy says nothing about the teams page, and a
    // refused invitation must not freeze the remove buttons beside it.
    readonly HashSet<string> _busyKeys = new HashSet<string>(StringComparer.Ordinal);

    // What the invitation box holds until the server has accepted it.
    string _inviteEmail = string.Empty;

    // What the Team settings box currently holds, seeded from the team and
    // applied when the person confirms. Plain text the person may be in the
    // middle of typing.
    string _draftName = string.Empty;
    /// <summary>
    /// Two is the floor the whole model keeps for seats: Apply, MinimumSeats and ApplySeatsAsync
    /// all clamp to at least 2.
    /// </summary>
    int _draftSeats = 2;

    /// <summary>
    /// teamId is stored as given; every server call below is addressed by it, and a load can reseed
    /// Team but never changes which team this model speaks for.
    /// </summary>
    public TeamAdminModel(TeamsStore store, string teamId)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        TeamId = teamId;
    }

    public string TeamId { get; }

    public Team? Team { get => _team; private set => SetField(ref _team, value); }

    public string? Domain { get => _domain; private set => SetField(ref _domain, value); }

    public IReadOnlyList<TeamMember> Members { get => _members; private set => SetField(ref _members, value); }

    public TeamPrefs Prefs { get => _prefs; private set => SetField(ref _prefs, value); }

    public TeamStorage Storage { get => _storage; private set => SetField(ref _storage, value); }

    public bool IsLoading { get => _isLoading; private set => SetField(ref _isLoading, value); }

    public string? LoadError { get => _loadError; private set => SetField(ref _loadError, value); }

    // What the team page may say about the last action, from the model rather
    // than from widgets: the page does not exist until gtk finishes building
    // it, and an action that both reloads the model and writes into the page
    // would then write into a page that is about to be thrown away.
    public string? Notice { get => _notice; set => SetField(ref _notice, value); }

    public string InviteEmail { get => _inviteEmail; set => SetField(ref _inviteEmail, value); }

    public string DraftName { get => _draftName; set => SetField(ref _draftName, value); }

    public int DraftSeats { get => _draftSeats; set => SetField(ref _draftSeats, value); }

    // Raised whenever the model changes: the host rebuilds its rows and the
    // title text, which have nothing else to watch.
    public event Action? StateChanged;

    // ------------------------------------------------------------ what the
    // screen shows.

    public bool IsOwner => Team?.IsOwner ?? false;
    public bool CanManageMembers => Team?.CanManageMembers ?? false;
    public bool CanManageBilling => Team?.CanManageBilling ?? false;
    public string TeamName => Team?.Name ?? "Team";
    public bool IsReadOnly => Team?.IsReadOnly ?? false;

    // The people on the team in the order the group reads best: usable
    // members before pending invitations, then the owner, administrators and
    // everyone else, ties broken by email address.
    public IReadOnlyList<TeamMember> SortedMembers =>
        Members
            .Where(m => m.IsUsable)
            .OrderBy(m => m.IsPending ? 1 : 0)
            .ThenBy(m => Rank(m.Role))
            .ThenBy(m => m.Email, StringComparer.OrdinalIgnoreCase)
            .ToList();

    // The signed-in person's own membership, wherever the server chose to
    // order the group. Prefers the server's own mark, then the link the team
    // itself carried, so the controls that only make sense about oneself
    // do not depend on the list being in any particular order.
    public TeamMember? MyMembership
    {
        get
        {
            // The server's own mark wins. The team's MemberId is only the fallback, and an empty
            // one yields null rather than matching a member whose Id happens to be empty.
            TeamMember? mine = Members.FirstOrDefault(m => m.IsMe);
            if (mine is not null) return mine;
            string? memberId = Team?.MemberId;
            if (string.IsNullOrEmpty(memberId)) return null;
            return Members.FirstOrDefault(m => m.Id == memberId);
        }
    }

    // The owner has to transfer ownership before leaving; everyone else has
    // nothing in the way of stepping off.
    public bool CanLeave => Team is { IsOwner: false };

    // The line under the seat picker: "4 in use, 1 free of 5". Says how many
    // pending invitations are holding seats alongside that, because a declined
    // choice of dropping seats is otherwise baffling.
    public string SeatsSummary
    {
        get
        {
            var team = Team;
            if (team is null) return string.Empty;
            // Reserved seats get their own clause only when there are some, so a team with no
            // pending invitations reads "4 in use, 1 free of 5." without a "0 held" clause.
            if (team.SeatsReserved > 0)
                return $"{team.SeatsUsed} in use, {team.SeatsReserved} held for pending invitations, {team.SeatsFree} free of {team.Seats}.";
            return $"{team.SeatsUsed} in use, {team.SeatsFree} free of {team.Seats}.";
        }
    }

    // The floor the seat picker shows under the current occupancy, so it can
    // be disabled from the client rather than by provoking the server.
    public int MinimumSeats
    {
        get
        {
            var team = Team;
            // Used plus reserved, never under 2: with 3 members and 2 pending invitations the
            // floor is 5, and with no team yet the floor is 2.
            return team is null ? 2 : Math.Max(2, team.SeatsUsed + team.SeatsReserved);
        }
    }

    public bool IsBusy(string key) => _busyKeys.Contains(key);

    // A useful check, not a full address validation: the server still has the
    // last word, and an obviously wrong string should not travel.
    public bool IsInviteEmailUsable
    {
        get
        {
            string value = InviteEmail.Trim();
            if (value.Length < 5 || value.StartsWith('@') || value.EndsWith('@')) return false;
            var parts = value.Split('@');
            return parts.Length == 2 && parts[1].Contains('.');
        }
    }

    // The signed-in account's own domain, for offering to connect it. Derived
    // from the account the app already has rather than from anything the
    // server reported, so the offer is there before the first load finishes.
    public string? MyDomain
    {
        get
        {
            string? email = _store.SignedInEmail;
            if (string.IsNullOrWhiteSpace(email)) return null;
            int at = email.IndexOf('@');
            // No "@", or an "@" as the last character, leaves no domain to offer.
            if (at < 0 || at == email.Length - 1) return null;
            // The domain is lowercased so that "Example.COM" and "example.com" are offered as the
            // same domain.
            string domain = email[(at + 1)..].Trim().ToLowerInvariant();
            if (!domain.Contains('.')) return null;
            return domain;
        }
    }

    // ------------------------------------------------------------- the calls

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // A second load while one is running returns at once rather than queueing, so overlapping
        // refreshes cannot apply their results out of order.
        if (IsLoading) return;
        IsLoading = true;
        LoadError = null;
        try
        {
            var detail = await _store.Api.TeamAsync(TeamId, ct).ConfigureAwait(false);
            Apply(detail);
        }
        catch (Exception ex)
        {
            // A failed team read is kept as LoadError rather than thrown, and the library facts
            // below are still attempted.
            LoadError = TeamsApiClient.MessageFor(ex);
        }
        finally { IsLoading = false; }

        // Preferences and usage are best-effort: a server too old to report
        // them should not take the whole team view down with them.
        await LoadLibraryFactsAsync(ct).ConfigureAwait(false);
        // This raise comes after both reads, so the host rebuilds once with the team and the
        // library facts together.
        StateChanged?.Invoke();
    }

    void Apply(TeamDetail detail)
    {
        Team? team = detail.Team;
        // A detail without a team leaves every field as it was, including the drafts.
        if (team is null) return;

        // Only discard what the form is holding when the person had not
        // started typing. Comparing against the name the page was last shown
        // covers a load that lands while a page is open and was seeded earlier
        // with nothing; comparing seats covers the change having just been
        // applied, so the boxes do not lag the figure they belong to.
        string? shownName = Team?.Name;
        int? shownSeats = Team?.Seats;

        Team = team;
        Domain = detail.Domain;
        // A missing member list becomes an empty one, so SortedMembers and MyMembership never see
        // null.
        Members = detail.Members ?? new List<TeamMember>();

        if (DraftName.Length == 0 || DraftName == shownName) DraftName = team.Name;
        // A draft below 2 counts as never seeded; the default of 2 only matches here when the team
        // really has 2 seats.
        if (DraftSeats < 2 || DraftSeats == shownSeats) DraftSeats = Math.Max(2, team.Seats);
    }

    async Task LoadLibraryFactsAsync(CancellationToken ct)
    {
        try
        {
            TeamLibraryPage page = await _store.Api.LibraryAsync(TeamId, folderId: null, ct).ConfigureAwait(false);
            Prefs = page.Prefs;
            Storage = page.Storage;
        }
        catch (Exception ex)
        {
            // The administration page should still be usable if the library
            // cannot be reached, but a silent gap would look like the
            // preferences had simply been forgotten.
            DiagnosticLogBuffer.Shared.Info("teams", "team_library_facts_unavailable message=" + LogRedaction.Redact(TeamsApiClient.MessageFor(ex)));
        }
    }

    // Team details (name, the oversight switch): they are about the team
    // itself, not about billing.
    public Task RenameAsync(CancellationToken ct = default)
    {
        string name = DraftName.Trim();
        // An empty name or the unchanged name sends nothing, and the trimmed form is the one that
        // is saved.
        if (name.Length == 0 || name == Team?.Name) return Task.CompletedTask;
        return RunAsync("name", async () =>
        {
            await _store.Api.UpdateTeamAsync(TeamId, name, null, ct).ConfigureAwait(false);
            Notice = "Renamed.";
        }, ct);
    }

    /// <summary>
    /// The null name leaves the name as it is; only the oversight flag is sent. RenameAsync does
    /// the reverse with its own null.
    /// </summary>
    public Task SetAdminsHaveOversightAsync(bool enabled, CancellationToken ct = default) =>
        RunAsync("oversight", async () =>
        {
            await _store.Api.UpdateTeamAsync(TeamId, null, enabled, ct).ConfigureAwait(false);
            Notice = enabled
                ? "Admins can now see everything in the team library."
                : "Only you can see Private items in the team library.";
        }, ct);

    // --------------------------------------------------------------- members

    public Task InviteAsync(CancellationToken ct = default)
    {
        string email = InviteEmail.Trim();
        // This validates InviteEmail itself rather than the trimmed copy; the property trims on
        // its own, so both see the same text.
        if (!IsInviteEmailUsable)
        {
            Notice = "That does not look like an email address.";
            return Task.CompletedTask;
        }
        return RunAsync("invite", async () =>
        {
            await _store.Api.InviteAsync(TeamId, email, ct).ConfigureAwait(false);
            // The box is cleared only after the server accepts, so a refused invitation keeps what
            // was typed.
            InviteEmail = string.Empty;
            Notice = "Invitation sent to " + email + ". It holds a seat for 14 days.";
            _store.Track("team_invite_sent", TeamId);
        }, ct);
    }

    public Task RemoveAsync(TeamMember member, CancellationToken ct = default) =>
        RunAsync(member.Id, async () =>
        {
            await _store.Api.RemoveMemberAsync(TeamId, member.Id, ct).ConfigureAwait(false);
            Notice = member.IsPending
                ? "Invitation withdrawn. The seat is free again."
                : member.DisplayName + " was removed. The seat is free again.";
            _store.Track("team_member_removed", TeamId);
        }, ct);

    public Task SetRoleAsync(TeamMember member, TeamRole role, CancellationToken ct = default)
    {
        // Choosing the current role does nothing and does not mark the row busy.
        if (role == member.Role) return Task.CompletedTask;
        return RunAsync(member.Id, async () =>
        {
            await _store.Api.SetRoleAsync(TeamId, member.Id, role, ct).ConfigureAwait(false);
            Notice = role == TeamRole.Owner
                ? member.DisplayName + " is now the owner of this team."
                : member.DisplayName + " is now " + TeamEnums.DisplayName(role).ToLowerInvariant() + ".";
        }, ct);
    }

    // Hands the team over to another member.
    public Task TransferOwnershipAsync(TeamMember member, CancellationToken ct = default) =>
        SetRoleAsync(member, TeamRole.Owner, ct);

    // Steps the person off the team.
    public Task LeaveAsync(CancellationToken ct = default) =>
        RunAsync("leave", async () =>
        {
            await _store.Api.LeaveAsync(TeamId, ct).ConfigureAwait(false);
            Notice = "You left " + TeamName + ".";
            // Let the store itself notice: it already knows how to reflect this
            // device when the team is gone, and a second opinion here could
            // fight it.
            await _store.RefreshAsync(ct).ConfigureAwait(false);
        }, ct, reloads: false);

    // What the row's remove button should say it does, before anyone presses
    // it: the owner may remove anyone but the owner, administrators may
    // remove ordinary members and pending invitations, and nobody removes the
    // owner here.
    public bool CanRemove(TeamMember member)
    {
        // CanManageMembers is checked first: without it even the owner is offered no remove
        // button, and nobody removes the owner from here.
        if (!CanManageMembers || member.Role == TeamRole.Owner) return false;
        if (IsOwner) return true;
        // An administrator may remove only plain members and pending invitations, never another
        // administrator.
        return member.Role == TeamRole.Member || member.IsPending;
    }

    // ------------------------------------------------------ domain and seats

    public Task ClaimDomainAsync(CancellationToken ct = default) =>
        RunAsync("domain", async () =>
        {
            await _store.Api.ClaimDomainAsync(TeamId, ct).ConfigureAwait(false);
            Notice = "Connected. People who sign in with an address on your domain join this team while there are free seats.";
            _store.Track("team_domain_claimed", TeamId);
        }, ct);

    public Task ReleaseDomainAsync(CancellationToken ct = default) =>
        RunAsync("domain", async () =>
        {
            await _store.Api.ReleaseDomainAsync(TeamId, ct).ConfigureAwait(false);
            Notice = "Disconnected. Nobody joins automatically now. People already on the team keep their seats.";
        }, ct);

    // The seat change itself. Dropping seats does not take effect now: it
    // applies at the next renewal, and the notice says so. Adding seats is
    // charged straight away for the rest of the current period.
    public async Task ApplySeatsAsync(CancellationToken ct = default)
    {
        Team? team = Team;
        // Nothing is sent when the draft already matches the team's seats, or before the team has
        // loaded.
        if (team is null || DraftSeats == team.Seats) return;

        // The request is clamped to between 2 and 1000 seats, so a draft of 0 asks for 2 and one
        // of 5000 asks for 1000.
        int target = Math.Min(1000, Math.Max(2, DraftSeats));
        await RunAsync("seats", async () =>
        {
            await _store.Api.SetSeatsAsync(TeamId, target, ct).ConfigureAwait(false);
            // The comparison is against the seat count captured before the call, not the re-read
            // value, so the notice describes the change that was asked for.
            Notice = target > team.Seats
                ? "Seats added. The extra seats are charged now for the rest of this period."
                : $"Seats will drop to {target} at your next renewal.";
            _store.Track("team_seats_changed", TeamId, new Dictionary<string, object?> { ["seats"] = target });
        }, ct).ConfigureAwait(false);

        // Show what the page actually holds now, in case a load landed in
        // between and already moved the seat count on.
        if (Team is { } updated) DraftSeats = updated.Seats;
    }

    // Opens the billing portal the server hands out, in the browser.
    public Task OpenBillingAsync(CancellationToken ct = default) =>
        RunAsync("billing", async () =>
        {
            string url = await _store.Api.BillingPortalUrlAsync(TeamId, ct).ConfigureAwait(false);
            Notice = GALVORIX.Services.PlatformLauncher.OpenUrl(url)
                ? "Billing opened in your browser."
                : "Could not open your browser. Try again in a moment.";
        }, ct, reloads: false);

    // ------------------------------------------------- library preferences

    // Applies the change immediately and persists it; a refusal puts the
    // previous value back, so the box never keeps showing a preference the
    // server did not accept.
    public Task SetDefaultPermissionAsync(TeamPermission permission, CancellationToken ct = default)
    {
        if (permission == Prefs.DefaultPermission) return Task.CompletedTask;
        return SavePrefsAsync(
            Prefs.With(permission, null),
            "New documents will be " + TeamPermissions.DisplayName(permission) + ".", ct);
    }

    public Task SetSaveSignedToTeamLibraryAsync(bool enabled, CancellationToken ct = default)
    {
        if (enabled == Prefs.SaveSignedToTeamLibrary) return Task.CompletedTask;
        return SavePrefsAsync(
            Prefs.With(null, enabled),
            enabled
                ? "Signed copies will be saved beside the document they came from."
                : "Signed copies will not be saved to the team library.", ct);
    }

    async Task SavePrefsAsync(TeamPrefs updated, string message, CancellationToken ct)
    {
        TeamPrefs previous = Prefs;
        // Prefs is updated before the call so the control follows the person's choice straight
        // away; previous is kept so a refusal can put it back.
        Prefs = updated;
        // The "prefs" key is added outside RunAsync, so a second save made while one is running is
        // not turned away here.
        _busyKeys.Add("prefs");
        try
        {
            await _store.Api.SetPrefsAsync(TeamId, updated, ct).ConfigureAwait(false);
            Notice = message;
        }
        catch (Exception ex)
        {
            Prefs = previous;
            Notice = TeamsApiClient.MessageFor(ex);
        }
        finally
        {
            _busyKeys.Remove("prefs");
            StateChanged?.Invoke();
        }
    }

    // owner, then administrators, then everyone else.
    static int Rank(TeamRole role) => role switch
    {
        TeamRole.Owner => 0,
        TeamRole.Admin => 1,
        _ => 2,
    };

    // ------------------------------------------------------------- plumbing

    // Runs a server call, ties its busy state to `key`, and reports the result
    // text on the model. `reloads` re-reads the team afterwards for actions
    // that change what the server reports back.
    private async Task RunAsync(string key, Func<Task> work, CancellationToken ct, bool reloads = true)
    {
        // When the key is already busy the call is dropped without a notice or a StateChanged;
        // that is what stops a double click from sending twice.
        if (!_busyKeys.Add(key)) return;
        // The last notice is cleared first, so a stale message never sits beside a new action.
        Notice = null;
        try
        {
            await work().ConfigureAwait(false);

            if (reloads)
            {
                // The action succeeded either way; a failed re-read should not
                // be reported as the action failing.
                try
                {
                    var detail = await _store.Api.TeamAsync(TeamId, ct).ConfigureAwait(false);
                    Apply(detail);
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Info("teams", "team_reread_failed message=" + LogRedaction.Redact(TeamsApiClient.MessageFor(ex)));
                }
            }
        }
        catch (Exception ex)
        {
            Notice = TeamsApiClient.MessageFor(ex);
        }
        finally
        {
            _busyKeys.Remove(key);
            // This raise is in the finally block, so the host rebuilds after every outcome and
            // picks up the cleared busy key.
            StateChanged?.Invoke();
        }
    }
}
