/*
 * Maps team-related JSON payloads onto classes. Nullable Raw properties receive the wire fields,
 * and JsonIgnore'd getters turn them into non-null values with fallbacks, recomputed on every
 * read. Text values are parsed through TeamEnums, dates through TeamWire.Date and permissions
 * through TeamPermissions. Flags the payload omits are derived from the role or from sibling
 * fields. TeamLibraryPage bundles one library listing: the access record, current folder,
 * breadcrumb path, child folders, documents, storage and prefs. No instance shares state with
 * another; each is a settable record filled by the serializer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GALVORIX.Teams;

/// <summary>
/// Parsers from wire strings to enums, plus the two ways of writing a role back out. Every parser
/// trims and lower-cases first, so null, blank and differently-cased input are all handled.
/// </summary>
public static class TeamEnums
{
    /// <summary>
    /// Anything other than owner or admin becomes Member, including null and unknown roles. For
    /// example, " Admin " parses to Admin, while "viewer" parses to Member.
    /// </summary>
    public static TeamRole Role(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "owner" => TeamRole.Owner,
        "admin" => TeamRole.Admin,
        _ => TeamRole.Member
    };

    /// <summary>
    /// Capitalised label for display. It is kept apart from Wire so UI text and payload text can
    /// change independently.
    /// </summary>
    public static string DisplayName(this TeamRole role) => role switch
    {
        TeamRole.Owner => "Owner",
        TeamRole.Admin => "Admin",
        _ => "Member"
    };

    /// <summary>
    /// Lower-case form that Role parses back. Role(r.Wire()) returns Owner or Admin unchanged, and
    /// Member for any other value.
    /// </summary>
    public static string Wire(this TeamRole role) => role switch
    {
        TeamRole.Owner => "owner",
        TeamRole.Admin => "admin",
        _ => "member"
    };

    /// <summary>
    /// Unlike Role and MemberStatus, an unrecognised or missing value maps to a distinct Unknown
    /// rather than to a default path.
    /// </summary>
    public static TeamJoinPath JoinPath(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "purchase" => TeamJoinPath.Purchase,
        "invite" => TeamJoinPath.Invite,
        "domain" => TeamJoinPath.Domain,
        _ => TeamJoinPath.Unknown
    };

    /// <summary>
    /// A missing or unknown status counts as Active, so a member is treated as pending only when
    /// the payload says "invited".
    /// </summary>
    public static TeamMemberStatus MemberStatus(string? raw) => (raw ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "invited" => TeamMemberStatus.Invited,
        "removed" => TeamMemberStatus.Removed,
        _ => TeamMemberStatus.Active
    };
}

/// <summary>
/// One team the signed-in account belongs to.
/// </summary>
public sealed class Team
{
    /// <summary>
    /// Wire fields stay nullable so a missing key can be told apart from an explicit false or zero.
    /// The getters below choose a fallback only when the payload leaves a field out.
    /// </summary>
    [JsonPropertyName("id")] public string? IdRaw { get; set; }
    [JsonPropertyName("name")] public string? NameRaw { get; set; }
    [JsonPropertyName("plan")] public string? Plan { get; set; }
    [JsonPropertyName("role")] public string? RoleRaw { get; set; }
    [JsonPropertyName("member_id")] public string? MemberId { get; set; }
    [JsonPropertyName("is_owner")] public bool? IsOwnerRaw { get; set; }
    [JsonPropertyName("can_manage_members")] public bool? CanManageMembersRaw { get; set; }
    [JsonPropertyName("can_manage_billing")] public bool? CanManageBillingRaw { get; set; }
    [JsonPropertyName("has_oversight")] public bool? HasOversightRaw { get; set; }
    [JsonPropertyName("admins_have_oversight")] public bool? AdminsHaveOversightRaw { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("serving")] public bool? ServingRaw { get; set; }

    /// <summary>
    /// Dates are kept as raw JsonElement and only converted by TeamWire.Date when read.
    /// </summary>
    [JsonPropertyName("serve_until")] public System.Text.Json.JsonElement? ServeUntilRaw { get; set; }
    [JsonPropertyName("current_period_end")] public System.Text.Json.JsonElement? CurrentPeriodEndRaw { get; set; }
    [JsonPropertyName("purge_after")] public System.Text.Json.JsonElement? PurgeAfterRaw { get; set; }
    [JsonPropertyName("created_at")] public System.Text.Json.JsonElement? CreatedAtRaw { get; set; }

    [JsonPropertyName("seats")] public int? SeatsRaw { get; set; }
    [JsonPropertyName("seats_used")] public int? SeatsUsedRaw { get; set; }
    [JsonPropertyName("seats_reserved")] public int? SeatsReservedRaw { get; set; }
    [JsonPropertyName("seats_available")] public int? SeatsAvailableRaw { get; set; }
    [JsonPropertyName("storage_quota_bytes")] public long? StorageQuotaBytesRaw { get; set; }
    [JsonPropertyName("storage_bytes_per_seat")] public long? StorageBytesPerSeatRaw { get; set; }
    [JsonPropertyName("joined_via")] public string? JoinedViaRaw { get; set; }

    /// <summary>
    /// A missing id becomes an empty string rather than null.
    /// </summary>
    [JsonIgnore] public string Id => IdRaw ?? string.Empty;
    /// <summary>
    /// A null or whitespace name shows as "Team".
    /// </summary>
    [JsonIgnore] public string Name => string.IsNullOrWhiteSpace(NameRaw) ? "Team" : NameRaw!;
    [JsonIgnore] public TeamRole Role => TeamEnums.Role(RoleRaw);
    /// <summary>
    /// An explicit is_owner wins, even when it disagrees with the role. Without it, ownership
    /// follows the parsed role.
    /// </summary>
    [JsonIgnore] public bool IsOwner => IsOwnerRaw ?? Role == TeamRole.Owner;
    /// <summary>
    /// Falls back to true for owners and admins when the payload omits can_manage_members. Billing
    /// falls back more narrowly, to owners only.
    /// </summary>
    [JsonIgnore] public bool CanManageMembers => CanManageMembersRaw ?? Role is TeamRole.Owner or TeamRole.Admin;
    [JsonIgnore] public bool CanManageBilling => CanManageBillingRaw ?? Role == TeamRole.Owner;
    /// <summary>
    /// Omitted means off, which in turn keeps admins out of the oversight fallback below.
    /// </summary>
    [JsonIgnore] public bool AdminsHaveOversight => AdminsHaveOversightRaw ?? false;

    /// <summary>
    /// Whether this member can see every library entry regardless of
    /// per-document grants. Owners always do; admins only when
    /// admins_have_oversight is on.
    /// </summary>
    [JsonIgnore] public bool HasOversight => HasOversightRaw ?? (Role == TeamRole.Owner || (Role == TeamRole.Admin && AdminsHaveOversight));

    /// <summary>
    /// An omitted serving flag counts as serving, so IsReadOnly stays false unless the backend
    /// sends serving: false.
    /// </summary>
    [JsonIgnore] public bool Serving => ServingRaw ?? true;
    [JsonIgnore] public DateTimeOffset? ServeUntil => TeamWire.Date(ServeUntilRaw);
    [JsonIgnore] public DateTimeOffset? CurrentPeriodEnd => TeamWire.Date(CurrentPeriodEndRaw);
    [JsonIgnore] public DateTimeOffset? PurgeAfter => TeamWire.Date(PurgeAfterRaw);
    [JsonIgnore] public DateTimeOffset? CreatedAt => TeamWire.Date(CreatedAtRaw);

    [JsonIgnore] public int Seats => SeatsRaw ?? 0;
    [JsonIgnore] public int SeatsUsed => SeatsUsedRaw ?? 0;
    [JsonIgnore] public int SeatsReserved => SeatsReservedRaw ?? 0;
    /// <summary>
    /// Without a server value this is seats minus used and reserved, floored at zero. For example,
    /// 10 seats with 7 used and 5 reserved gives max(0, -2) = 0.
    /// </summary>
    [JsonIgnore] public int SeatsAvailable => SeatsAvailableRaw ?? Math.Max(0, Seats - (SeatsUsed + SeatsReserved));
    /// <summary>
    /// A fixed per-seat allowance applies when storage_bytes_per_seat is absent.
    /// </summary>
    [JsonIgnore] public long StorageBytesPerSeat => StorageBytesPerSeatRaw ?? 26843545600L;
    /// <summary>
    /// Without a server quota this is seats times the per-seat allowance, with negative seats
    /// treated as zero. The int seat count is widened to long by the multiplication.
    /// </summary>
    [JsonIgnore] public long StorageQuotaBytes => StorageQuotaBytesRaw ?? (Math.Max(0, Seats) * StorageBytesPerSeat);
    [JsonIgnore] public TeamJoinPath JoinedVia => TeamEnums.JoinPath(JoinedViaRaw);
    /// <summary>
    /// Clamps again because SeatsAvailable may come straight from the server, and a negative
    /// seats_available would otherwise pass through.
    /// </summary>
    [JsonIgnore] public int SeatsFree => Math.Max(0, SeatsAvailable);

    /// <summary>
    /// True once the backend stops serving the team. Serving defaults to
    /// true for payloads that omit it.
    /// </summary>
    [JsonIgnore] public bool IsReadOnly => !Serving;

    /// <summary>
    /// Administering is tied to member management, so it follows the same server flag or role
    /// fallback.
    /// </summary>
    [JsonIgnore] public bool CanAdminister => CanManageMembers;
}

/// <summary>
/// A team whose Team Library this member can browse, listed under a
/// personal selection. Distinct from <see cref="Team"/>: it carries
/// read_only rather than serving, the team's purge window, and the
/// member's own folder oversight instead of a management role.
/// </summary>
public sealed class TeamLibraryAccess
{
    /// <summary>
    /// Carries fewer fields than Team and uses simpler defaults. Missing values do not trigger
    /// role-based derivation.
    /// </summary>
    [JsonPropertyName("id")] public string? IdRaw { get; set; }
    [JsonPropertyName("name")] public string? NameRaw { get; set; }
    [JsonPropertyName("role")] public string? RoleRaw { get; set; }
    [JsonPropertyName("serving")] public bool? ServingRaw { get; set; }
    [JsonPropertyName("read_only")] public bool? ReadOnlyRaw { get; set; }
    [JsonPropertyName("purge_after")] public System.Text.Json.JsonElement? PurgeAfterRaw { get; set; }
    [JsonPropertyName("seats")] public int? SeatsRaw { get; set; }
    [JsonPropertyName("storage_quota_bytes")] public long? StorageQuotaBytesRaw { get; set; }
    [JsonPropertyName("has_oversight")] public bool? HasOversightRaw { get; set; }
    [JsonPropertyName("can_manage_members")] public bool? CanManageMembersRaw { get; set; }

    [JsonIgnore] public string Id => IdRaw ?? string.Empty;
    [JsonIgnore] public string Name => string.IsNullOrWhiteSpace(NameRaw) ? "Team" : NameRaw!;
    [JsonIgnore] public TeamRole Role => TeamEnums.Role(RoleRaw);
    /// <summary>
    /// As on Team, an omitted serving flag means serving.
    /// </summary>
    [JsonIgnore] public bool Serving => ServingRaw ?? true;
    /// <summary>
    /// An explicit read_only wins. Otherwise the record is read-only exactly when it is not
    /// serving.
    /// </summary>
    [JsonIgnore] public bool ReadOnly => ReadOnlyRaw ?? !Serving;
    [JsonIgnore] public DateTimeOffset? PurgeAfter => TeamWire.Date(PurgeAfterRaw);
    [JsonIgnore] public int Seats => SeatsRaw ?? 0;
    /// <summary>
    /// No per-seat calculation is done here; a missing quota is simply zero.
    /// </summary>
    [JsonIgnore] public long StorageQuotaBytes => StorageQuotaBytesRaw ?? 0;

    /// <summary>
    /// Whether this member can see every library entry regardless of
    /// per-document grants. False when the backend leaves it unset.
    /// </summary>
    [JsonIgnore] public bool HasOversight => HasOversightRaw ?? false;
    /// <summary>
    /// Defaults to false without looking at the role, unlike Team.CanManageMembers.
    /// </summary>
    [JsonIgnore] public bool CanManageMembers => CanManageMembersRaw ?? false;
}

/// <summary>
/// One member or pending invitation.
/// </summary>
public sealed class TeamMember
{
    /// <summary>
    /// Both member_id and id are mapped because payloads may use either key for the member's
    /// identity.
    /// </summary>
    [JsonPropertyName("member_id")] public string? MemberIdRaw { get; set; }
    [JsonPropertyName("id")] public string? IdRaw { get; set; }
    [JsonPropertyName("ba_id")] public string? BaId { get; set; }
    [JsonPropertyName("email")] public string? EmailRaw { get; set; }
    [JsonPropertyName("role")] public string? RoleRaw { get; set; }
    [JsonPropertyName("status")] public string? StatusRaw { get; set; }
    [JsonPropertyName("joined_via")] public string? JoinedViaRaw { get; set; }
    [JsonPropertyName("invite_expires_at")] public System.Text.Json.JsonElement? InviteExpiresAtRaw { get; set; }
    [JsonPropertyName("expires_at")] public System.Text.Json.JsonElement? ExpiresAtRaw { get; set; }
    [JsonPropertyName("accepted_at")] public System.Text.Json.JsonElement? AcceptedAtRaw { get; set; }
    [JsonPropertyName("joined_at")] public System.Text.Json.JsonElement? JoinedAtRaw { get; set; }
    [JsonPropertyName("created_at")] public System.Text.Json.JsonElement? CreatedAtRaw { get; set; }
    [JsonPropertyName("is_me")] public bool? IsMeRaw { get; set; }

    /// <summary>
    /// member_id is preferred, then id, then an empty string; IsUsable depends on that result.
    /// </summary>
    [JsonIgnore] public string Id => MemberIdRaw ?? IdRaw ?? string.Empty;
    [JsonIgnore] public string Email => EmailRaw ?? string.Empty;
    [JsonIgnore] public TeamRole Role => TeamEnums.Role(RoleRaw);
    /// <summary>
    /// Only an explicit "invited" makes IsPending true.
    /// </summary>
    [JsonIgnore] public TeamMemberStatus Status => TeamEnums.MemberStatus(StatusRaw);
    [JsonIgnore] public TeamJoinPath JoinedVia => TeamEnums.JoinPath(JoinedViaRaw);
    /// <summary>
    /// invite_expires_at is preferred, and expires_at is used only when the first gives no date.
    /// </summary>
    [JsonIgnore] public DateTimeOffset? InviteExpiresAt => TeamWire.Date(InviteExpiresAtRaw) ?? TeamWire.Date(ExpiresAtRaw);
    /// <summary>
    /// The first date found among accepted_at, joined_at and created_at is used, in that order.
    /// </summary>
    [JsonIgnore] public DateTimeOffset? JoinedAt => TeamWire.Date(AcceptedAtRaw) ?? TeamWire.Date(JoinedAtRaw) ?? TeamWire.Date(CreatedAtRaw);
    /// <summary>
    /// Only an explicit true counts; a missing or false is_me gives false.
    /// </summary>
    [JsonIgnore] public bool IsMe => IsMeRaw == true;
    [JsonIgnore] public bool IsPending => Status == TeamMemberStatus.Invited;
    /// <summary>
    /// An empty email shows as "Pending member" instead of a blank row.
    /// </summary>
    [JsonIgnore] public string DisplayName => Email.Length > 0 ? Email : "Pending member";
    /// <summary>
    /// A row without any id cannot be acted on, so callers can filter on this.
    /// </summary>
    [JsonIgnore] public bool IsUsable => Id.Length > 0;
}

/// <summary>A pending invitation as the invitee sees it. The backend's key on
/// the list endpoint is app_slug, not an app id; that's the team's app.</summary>
public sealed class TeamInvitation
{
    /// <summary>
    /// Both ids are needed before an invitation can be accepted or declined, as IsUsable shows.
    /// </summary>
    [JsonPropertyName("member_id")] public string? MemberIdRaw { get; set; }
    [JsonPropertyName("team_id")] public string? TeamIdRaw { get; set; }
    [JsonPropertyName("app_slug")] public string? AppSlug { get; set; }
    [JsonPropertyName("team_name")] public string? TeamNameRaw { get; set; }
    [JsonPropertyName("invite_expires_at")] public System.Text.Json.JsonElement? InviteExpiresAtRaw { get; set; }

    [JsonIgnore] public string MemberId => MemberIdRaw ?? string.Empty;
    [JsonIgnore] public string TeamId => TeamIdRaw ?? string.Empty;
    /// <summary>
    /// A null or blank team name reads as "a team".
    /// </summary>
    [JsonIgnore] public string TeamName => string.IsNullOrWhiteSpace(TeamNameRaw) ? "a team" : TeamNameRaw!;
    [JsonIgnore] public DateTimeOffset? InviteExpiresAt => TeamWire.Date(InviteExpiresAtRaw);
    /// <summary>
    /// True only when both the member id and the team id are non-empty.
    /// </summary>
    [JsonIgnore] public bool IsUsable => MemberId.Length > 0 && TeamId.Length > 0;
}

/// <summary>
/// A folder in the Team Library. Permission is the creator-editable grant
/// applying to the whole subtree; document_count comes from the library list
/// response and is absent on other endpoints.
/// </summary>
public sealed class TeamFolder
{
    /// <summary>
    /// ParentId is passed through without a fallback, so a null parent is kept as null.
    /// </summary>
    [JsonPropertyName("id")] public string? IdRaw { get; set; }
    [JsonPropertyName("name")] public string? NameRaw { get; set; }
    [JsonPropertyName("parent_id")] public string? ParentId { get; set; }
    [JsonPropertyName("permission")] public string? PermissionRaw { get; set; }
    [JsonPropertyName("created_by_ba_id")] public string? CreatedByBaId { get; set; }
    [JsonPropertyName("document_count")] public int? DocumentCount { get; set; }

    [JsonIgnore] public string Id => IdRaw ?? string.Empty;
    /// <summary>
    /// A null or whitespace name shows as "Folder".
    /// </summary>
    [JsonIgnore] public string Name => string.IsNullOrWhiteSpace(NameRaw) ? "Folder" : NameRaw!;
    /// <summary>
    /// The permission is parsed from the wire string by TeamPermissions.FromWire.
    /// </summary>
    [JsonIgnore] public TeamPermission Permission => TeamPermissions.FromWire(PermissionRaw);
}

/// <summary>
/// A document record. Identity is the id, never the name: members collide on
/// filenames and titles constantly.
/// </summary>
public sealed class TeamDocument
{
    /// <summary>
    /// Three name-like keys are mapped because the filename fallback below reads them in order.
    /// </summary>
    [JsonPropertyName("id")] public string? IdRaw { get; set; }
    [JsonPropertyName("filename")] public string? FilenameRaw { get; set; }
    [JsonPropertyName("name")] public string? NameRaw { get; set; }
    [JsonPropertyName("title")] public string? TitleRaw { get; set; }
    [JsonPropertyName("permission")] public string? PermissionRaw { get; set; }
    /// <summary>
    /// A null folder id is kept as is; no fallback is applied.
    /// </summary>
    [JsonPropertyName("folder_id")] public string? FolderId { get; set; }
    [JsonPropertyName("uploaded_by_me")] public bool? UploadedByMeRaw { get; set; }
    [JsonPropertyName("can_edit")] public bool? CanEditRaw { get; set; }
    [JsonPropertyName("uploaded_by_email")] public string? UploadedByEmail { get; set; }
    [JsonPropertyName("page_count")] public int? PageCount { get; set; }
    [JsonPropertyName("size_bytes")] public long? SizeBytesRaw { get; set; }
    [JsonPropertyName("bytes")] public long? BytesRaw { get; set; }
    [JsonPropertyName("updated_at")] public System.Text.Json.JsonElement? UpdatedAtRaw { get; set; }
    [JsonPropertyName("created_at")] public System.Text.Json.JsonElement? CreatedAtRaw { get; set; }
    [JsonPropertyName("signing_status")] public string? SigningStatus { get; set; }
    [JsonPropertyName("source_document_id")] public string? SourceDocumentId { get; set; }

    [JsonIgnore] public string Id => IdRaw ?? string.Empty;

    /// <summary>
    /// filename, then name, then title: the backends disagree on which key
    /// they set, and a blank filename is never a useful identity source.
    /// </summary>
    [JsonIgnore] public string Filename => FirstNonEmpty(FilenameRaw, NameRaw, TitleRaw) ?? "Document.pdf";
    [JsonIgnore] public TeamPermission Permission => TeamPermissions.FromWire(PermissionRaw);
    /// <summary>
    /// Only an explicit true counts for this flag and for CanEdit; missing means false.
    /// </summary>
    [JsonIgnore] public bool UploadedByMe => UploadedByMeRaw == true;
    [JsonIgnore] public bool CanEdit => CanEditRaw == true;
    /// <summary>
    /// size_bytes is preferred over bytes. The result stays null when both are absent, so an
    /// unknown size is not shown as zero.
    /// </summary>
    [JsonIgnore] public long? SizeBytes => SizeBytesRaw ?? BytesRaw;
    [JsonIgnore] public DateTimeOffset? UpdatedAt => TeamWire.Date(UpdatedAtRaw);
    [JsonIgnore] public DateTimeOffset? CreatedAt => TeamWire.Date(CreatedAtRaw);

    /// <summary>Filename minus a trailing .pdf, for display only. The raw
    /// Filename is what identity and the save/print dialogs keep.</summary>
    [JsonIgnore]
    public string DisplayName => Filename.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
        ? Filename[..^4]
        : Filename;

    /// <summary>
    /// Returns the first candidate that is not null, empty or whitespace, unchanged and untrimmed,
    /// or null when none qualify. For example, ("  ", "a.pdf", "A") returns "a.pdf".
    /// </summary>
    private static string? FirstNonEmpty(params string?[] candidates)
    {
        foreach (var c in candidates)
        {
            if (!string.IsNullOrWhiteSpace(c))
            {
                return c;
            }
        }
        return null;
    }
}

/// <summary>Result of copying a personal document into the library.</summary>
public sealed class TeamCopy
{
    /// <summary>
    /// These fields are passed through raw, with no defaults; callers must handle nulls themselves.
    /// </summary>
    [JsonPropertyName("team_id")] public string? TeamId { get; set; }
    [JsonPropertyName("document_id")] public string? DocumentId { get; set; }
    [JsonPropertyName("folder_id")] public string? FolderId { get; set; }
}

/// <summary>Storage usage and quota.</summary>
public sealed class TeamStorage
{
    [JsonPropertyName("used_bytes")] public long? UsedBytesRaw { get; set; }
    [JsonPropertyName("quota_bytes")] public long? QuotaBytesRaw { get; set; }

    /// <summary>
    /// Missing usage and quota both read as zero, and a zero quota means none is configured.
    /// </summary>
    [JsonIgnore] public long UsedBytes => UsedBytesRaw ?? 0;
    [JsonIgnore] public long QuotaBytes => QuotaBytesRaw ?? 0;

    /// <summary>0..1, clamped; null when no quota is configured.</summary>
    [JsonIgnore]
    public double? Fraction => QuotaBytes > 0
        ? Math.Min(1, Math.Max(0, (double)UsedBytes / QuotaBytes))
        : null;

    /// <summary>
    /// Example: with quota 20 and used 30, Fraction clamps 1.5 down to 1. With quota 0, Summary
    /// drops the "of ..." part and shows only the used amount.
    /// </summary>
    [JsonIgnore]
    public string Summary => QuotaBytes > 0
        ? $"{TeamByteFormat.String(UsedBytes)} of {TeamByteFormat.String(QuotaBytes)} used"
        : $"{TeamByteFormat.String(UsedBytes)} used";
}

/// <summary>Team preferences: the prefill for new documents and shares.</summary>
public sealed class TeamPrefs
{
    /// <summary>
    /// The permission stays as its wire string, and DefaultPermission parses it on each read.
    /// </summary>
    [JsonPropertyName("default_permission")] public string? DefaultPermissionRaw { get; set; }
    [JsonPropertyName("save_signed_to_team_library")] public bool? SaveSignedToTeamLibraryRaw { get; set; }

    [JsonIgnore] public TeamPermission DefaultPermission => TeamPermissions.FromWire(DefaultPermissionRaw);
    /// <summary>
    /// Saving signed documents to the team library is on unless the payload says false.
    /// </summary>
    [JsonIgnore] public bool SaveSignedToTeamLibrary => SaveSignedToTeamLibraryRaw ?? true;

    /// <summary>
    /// Returns a fresh empty instance each time, so its getters give the parsed null permission and
    /// true.
    /// </summary>
    public static TeamPrefs Default => new();

    /// <summary>
    /// Returns a new instance and leaves this one unchanged. Any argument left null keeps the
    /// current effective value.
    /// </summary>
    public TeamPrefs With(TeamPermission? permission = null, bool? saveSigned = null) => new()
    {
        DefaultPermissionRaw = TeamPermissions.Wire(permission ?? DefaultPermission),
        SaveSignedToTeamLibraryRaw = saveSigned ?? SaveSignedToTeamLibrary
    };
}

/// <summary>
/// One screen of the library. The backend decides visibility (role, folder
/// scope, grants) and the response only ever carries what the listener sees;
/// the client never re-filters.
/// </summary>
public sealed class TeamLibraryPage
{
    /// <summary>
    /// Each part is nullable because the payload may omit it; the getters below supply empty values
    /// instead.
    /// </summary>
    [JsonPropertyName("team")] public TeamLibraryAccess? Team { get; set; }
    [JsonPropertyName("folder")] public TeamFolder? Folder { get; set; }
    [JsonPropertyName("path")] public List<TeamFolder>? PathRaw { get; set; }
    [JsonPropertyName("folders")] public List<TeamFolder>? FoldersRaw { get; set; }
    [JsonPropertyName("documents")] public List<TeamDocument>? DocumentsRaw { get; set; }
    [JsonPropertyName("storage")] public TeamStorage? StorageRaw { get; set; }
    [JsonPropertyName("prefs")] public TeamPrefs? PrefsRaw { get; set; }

    /// <summary>
    /// An absent path, folder list or document list yields a new empty list on each read, so
    /// callers never need a null check.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<TeamFolder> Path => PathRaw ?? new List<TeamFolder>();
    [JsonIgnore] public IReadOnlyList<TeamFolder> Folders => FoldersRaw ?? new List<TeamFolder>();
    [JsonIgnore] public IReadOnlyList<TeamDocument> Documents => DocumentsRaw ?? new List<TeamDocument>();
    /// <summary>
    /// A missing storage block becomes zeros, which Fraction treats as having no quota.
    /// </summary>
    [JsonIgnore] public TeamStorage Storage => StorageRaw ?? new TeamStorage();
    /// <summary>
    /// A missing prefs block falls back to TeamPrefs.Default.
    /// </summary>
    [JsonIgnore] public TeamPrefs Prefs => PrefsRaw ?? TeamPrefs.Default;
}
