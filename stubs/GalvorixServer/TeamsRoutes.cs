// Stands in for the teams API (/api/teams/...): the account's teams and invitations, team
// administration, and the Team Library's folders and documents. A team is made on the website
// (POST /api/teams here, for a try or a test); seats and billing are not sold here.
using System.Text.Json;

namespace GalvorixServer;

public static partial class LocalServer
{
    private const long StorageBytesPerSeat = 26_843_545_600L;
    private static readonly string[] Permissions = ["private", "team_view", "team_full"];

    private static void MapTeams(WebApplication app)
    {
        var teams = app.MapGroup("/api/teams");

        // The website's "make a team": the caller owns it. The e-mail it gives is how invitations
        // to this account are found.
        teams.MapPost("", async (HttpContext ctx, State state) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var name = Str(body.RootElement, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) return Error(400, "name_required");
            var email = Str(body.RootElement, "email")?.Trim();
            // Seats are sales: a new team has the fixed default, whatever the caller asks for.
            var team = new TeamRecord { Id = State.NewId("team"), Name = name, Seats = 5 };
            var owner = new TeamMemberRecord { Account = Account(ctx), Email = email, Role = "owner", JoinedVia = "created", JoinedAt = State.Now() };
            team.Members.Add(owner);
            lock (state.Gate)
            {
                if (!string.IsNullOrEmpty(email)) state.Emails[Account(ctx)] = email;
                state.Teams[team.Id] = team;
                return Results.Json(new { team = TeamJson(team, owner) }, statusCode: 201);
            }
        });

        teams.MapGet("", (HttpContext ctx, State state) =>
        {
            lock (state.Gate)
            {
                var me = Account(ctx);
                var email = state.Emails.GetValueOrDefault(me);
                var mine = state.Teams.Values
                    .Select(t => (Team: t, Me: t.Members.FirstOrDefault(m => m.Account == me && m.Status == "active")))
                    .Where(x => x.Me is not null).Select(x => TeamJson(x.Team, x.Me!)).ToList();
                var invitations = state.Teams.Values.SelectMany(t => t.Members
                        .Where(m => m.Status == "invited" && email is not null && string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase))
                        .Select(m => new { member_id = m.Id, team_id = t.Id, app_slug = "galvorix", team_name = t.Name, invite_expires_at = m.InviteExpiresAt }))
                    .ToList();
                return Results.Json(new { teams = mine, invitations });
            }
        });

        teams.MapPost("/{teamId}/members/{memberId}/accept", (string teamId, string memberId, HttpContext ctx, State state) =>
        {
            lock (state.Gate)
            {
                if (!state.Teams.TryGetValue(teamId, out var team)) return Error(404, "not_found");
                var invite = team.Members.FirstOrDefault(m => m.Id == memberId && m.Status == "invited");
                if (invite is null) return Error(404, "invitation_not_found");
                if (invite.InviteExpiresAt < State.Now()) return Error(409, "invitation_expired");
                var email = state.Emails.GetValueOrDefault(Account(ctx));
                if (email is not null && !string.Equals(email, invite.Email, StringComparison.OrdinalIgnoreCase)) return Error(403, "not_your_invitation");
                if (team.Members.Any(m => m.Account == Account(ctx))) return Error(409, "already_a_member");
                invite.Account = Account(ctx);
                invite.Status = "active";
                invite.JoinedAt = State.Now();
                return Results.Json(new { team = TeamJson(team, invite) });
            }
        });

        teams.MapGet("/{teamId}", (string teamId, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (t, me) => Results.Json(new
            {
                team = TeamJson(t, me), domain = t.Domain, members = t.Members.Select(m => MemberJson(m, me)).ToList(),
            })));

        teams.MapPatch("/{teamId}", async (string teamId, HttpContext ctx, State state) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            return WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (me.Role is not ("owner" or "admin")) return Error(403, "forbidden");
                if (body.RootElement.TryGetProperty("name", out var n))
                {
                    if (string.IsNullOrWhiteSpace(n.GetString())) return Error(400, "name_required");
                    t.Name = n.GetString()!.Trim();
                }
                if (body.RootElement.TryGetProperty("admins_have_oversight", out var o))
                {
                    if (me.Role != "owner") return Error(403, "owner_only");
                    t.AdminsHaveOversight = o.GetBoolean();
                }
                return Results.Json(new { team = TeamJson(t, me) });
            });
        });

        teams.MapPost("/{teamId}/invitations", async (string teamId, HttpContext ctx, State state) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var email = Str(body.RootElement, "email")?.Trim();
            return WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (me.Role is not ("owner" or "admin")) return Error(403, "forbidden");
                if (string.IsNullOrEmpty(email) || !email.Contains('@')) return Error(400, "invalid_email");
                if (t.Members.Any(m => string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase))) return Error(409, "already_invited");
                if (t.Members.Count >= t.Seats) return Error(409, "no_seats_available", "no_seats_available");
                var invite = new TeamMemberRecord { Email = email, Status = "invited", InviteExpiresAt = State.Now() + 14 * 86400 };
                t.Members.Add(invite);
                return Results.Json(new { member = MemberJson(invite, me) }, statusCode: 201);
            });
        });

        teams.MapDelete("/{teamId}/members/{memberId}", (string teamId, string memberId, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (me.Role is not ("owner" or "admin")) return Error(403, "forbidden");
                var target = t.Members.FirstOrDefault(m => m.Id == memberId);
                if (target is null) return Error(404, "not_found");
                if (target.Role == "owner") return Error(409, "cannot_remove_owner");
                t.Members.Remove(target);
                return Results.Json(new { ok = true });
            }));

        teams.MapPatch("/{teamId}/members/{memberId}", async (string teamId, string memberId, HttpContext ctx, State state) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var role = Str(body.RootElement, "role");
            return WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (me.Role != "owner") return Error(403, "owner_only");
                if (role is not ("admin" or "member")) return Error(400, "invalid_role");
                var target = t.Members.FirstOrDefault(m => m.Id == memberId);
                if (target is null) return Error(404, "not_found");
                if (target.Role == "owner") return Error(409, "cannot_change_owner");
                target.Role = role;
                return Results.Json(new { member = MemberJson(target, me) });
            });
        });

        teams.MapPost("/{teamId}/leave", (string teamId, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (me.Role == "owner") return Error(409, "owner_cannot_leave");
                t.Members.Remove(me);
                return Results.Json(new { ok = true });
            }));

        teams.MapPost("/{teamId}/domain", (string teamId, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (me.Role != "owner") return Error(403, "owner_only");
                var at = me.Email?.IndexOf('@') ?? -1;
                if (at < 0) return Error(409, "no_email_domain");
                t.Domain = me.Email![(at + 1)..].ToLowerInvariant();
                return Results.Json(new { domain = t.Domain });
            }));

        teams.MapDelete("/{teamId}/domain", (string teamId, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (me.Role != "owner") return Error(403, "owner_only");
                t.Domain = null;
                return Results.Json(new { ok = true });
            }));

        // Seats and the billing portal are sales: nothing is sold here.
        teams.MapPut("/{teamId}/seats", (string teamId, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (_, _) => Error(402, "billing_unavailable")));
        teams.MapPost("/{teamId}/billing-portal", (string teamId, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (_, _) => Error(402, "billing_unavailable")));

        teams.MapPut("/{teamId}/prefs", async (string teamId, HttpContext ctx, State state) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var permission = Str(body.RootElement, "default_permission");
            return WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (me.Role is not ("owner" or "admin")) return Error(403, "forbidden");
                if (permission is not null && !Permissions.Contains(permission)) return Error(400, "invalid_permission");
                if (permission is not null) t.DefaultPermission = permission;
                if (body.RootElement.TryGetProperty("save_signed_to_team_library", out var s) && s.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    t.SaveSignedToTeamLibrary = s.GetBoolean();
                return Results.Json(new { prefs = PrefsJson(t) });
            });
        });

        // MARK: Library

        teams.MapGet("/{teamId}/library", (string teamId, string? folder_id, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (t, me) =>
            {
                TeamFolderRecord? folder = null;
                if (!string.IsNullOrEmpty(folder_id))
                {
                    folder = t.Folders.FirstOrDefault(f => f.Id == folder_id);
                    if (folder is null || !Sees(t, me, folder.Permission, folder.CreatedBy)) return Error(404, "not_found");
                }
                var path = new List<object>();
                for (var f = folder; f is not null; f = t.Folders.FirstOrDefault(p => p.Id == f.ParentId)) path.Insert(0, FolderJson(t, f));
                return Results.Json(new
                {
                    team = new
                    {
                        id = t.Id, name = t.Name, role = me.Role, serving = true, read_only = false, seats = t.Seats,
                        storage_quota_bytes = t.Seats * StorageBytesPerSeat, has_oversight = Oversight(t, me),
                        can_manage_members = me.Role is "owner" or "admin",
                    },
                    folder = folder is null ? null : FolderJson(t, folder),
                    path,
                    folders = t.Folders.Where(f => f.ParentId == folder?.Id && Sees(t, me, f.Permission, f.CreatedBy)).Select(f => FolderJson(t, f)).ToList(),
                    documents = t.Documents.Where(d => d.FolderId == folder?.Id && Sees(t, me, d.Permission, d.UploadedBy)).Select(d => TeamDocJson(t, me, d)).ToList(),
                    storage = new { used_bytes = t.Documents.Sum(d => (long)d.Bytes.Length), quota_bytes = t.Seats * StorageBytesPerSeat },
                    prefs = PrefsJson(t),
                });
            }));

        teams.MapGet("/{teamId}/folders", (string teamId, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (t, me) => Results.Json(new
            {
                folders = t.Folders.Where(f => Sees(t, me, f.Permission, f.CreatedBy)).Select(f => FolderJson(t, f)).ToList(),
            })));

        teams.MapPost("/{teamId}/folders", async (string teamId, HttpContext ctx, State state) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var name = Str(body.RootElement, "name")?.Trim();
            var parentId = Str(body.RootElement, "parent_id");
            return WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (string.IsNullOrEmpty(name)) return Error(400, "name_required");
                if (parentId is not null && !t.Folders.Any(f => f.Id == parentId && Sees(t, me, f.Permission, f.CreatedBy))) return Error(404, "parent_not_found");
                var folder = new TeamFolderRecord { Name = name, ParentId = parentId, Permission = t.DefaultPermission, CreatedBy = me.Account! };
                t.Folders.Add(folder);
                return Results.Json(new { folder = FolderJson(t, folder) }, statusCode: 201);
            });
        });

        teams.MapPatch("/{teamId}/folders/{folderId}", async (string teamId, string folderId, HttpContext ctx, State state) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = body.RootElement;
            return WithTeam(state, ctx, teamId, (t, me) =>
            {
                var folder = t.Folders.FirstOrDefault(f => f.Id == folderId);
                if (folder is null || !Sees(t, me, folder.Permission, folder.CreatedBy)) return Error(404, "not_found");
                if (!CanEdit(t, me, folder.Permission, folder.CreatedBy)) return Error(403, "forbidden");
                if (root.TryGetProperty("name", out _))
                {
                    if (string.IsNullOrWhiteSpace(Str(root, "name"))) return Error(400, "name_required");
                    folder.Name = Str(root, "name")!.Trim();
                }
                if (root.TryGetProperty("parent_id", out _))
                {
                    var parentId = Str(root, "parent_id");
                    // A folder can't move into itself or anything inside it.
                    for (var p = parentId; p is not null; p = t.Folders.FirstOrDefault(f => f.Id == p)?.ParentId)
                        if (p == folder.Id) return Error(409, "cannot_move_into_itself");
                    if (parentId is not null && !t.Folders.Any(f => f.Id == parentId)) return Error(404, "parent_not_found");
                    folder.ParentId = parentId;
                }
                if (root.TryGetProperty("permission", out _))
                {
                    if (!Permissions.Contains(Str(root, "permission"))) return Error(400, "invalid_permission");
                    folder.Permission = Str(root, "permission")!;
                }
                return Results.Json(new { folder = FolderJson(t, folder) });
            });
        });

        teams.MapDelete("/{teamId}/folders/{folderId}", (string teamId, string folderId, HttpContext ctx, State state) =>
            WithTeam(state, ctx, teamId, (t, me) =>
            {
                var folder = t.Folders.FirstOrDefault(f => f.Id == folderId);
                if (folder is null || !Sees(t, me, folder.Permission, folder.CreatedBy)) return Error(404, "not_found");
                if (!CanEdit(t, me, folder.Permission, folder.CreatedBy)) return Error(403, "forbidden");
                // The folder goes with everything inside it.
                var gone = new HashSet<string> { folder.Id };
                while (t.Folders.FirstOrDefault(f => f.ParentId is not null && gone.Contains(f.ParentId) && !gone.Contains(f.Id)) is { } child)
                    gone.Add(child.Id);
                t.Folders.RemoveAll(f => gone.Contains(f.Id));
                t.Documents.RemoveAll(d => d.FolderId is not null && gone.Contains(d.FolderId));
                return Results.Json(new { ok = true });
            }));

        teams.MapPost("/{teamId}/documents", async (string teamId, HttpContext ctx, State state) =>
        {
            if (!ctx.Request.HasFormContentType) return Error(400, "multipart_required");
            var (pdf, filename, pages, form) = await ReadPdfFormAsync(ctx.Request);
            if (!IsPdf(pdf)) return Error(415, "not_a_pdf");
            var folderId = form["folder_id"].ToString() is { Length: > 0 } f ? f : null;
            var source = form["source_document_id"].ToString() is { Length: > 0 } s ? s : null;
            return WithTeam(state, ctx, teamId, (t, me) =>
            {
                if (folderId is not null && !t.Folders.Any(x => x.Id == folderId)) return Error(404, "folder_not_found");
                if (t.Documents.Sum(d => (long)d.Bytes.Length) + pdf!.Length > t.Seats * StorageBytesPerSeat)
                    return Error(413, "library_full", "library_full");
                var doc = new TeamDocumentRecord
                {
                    Filename = filename, FolderId = folderId, Permission = t.DefaultPermission, UploadedBy = me.Account!,
                    PageCount = pages, Bytes = pdf, SourceDocumentId = source,
                };
                t.Documents.Add(doc);
                return Results.Json(new { document = TeamDocJson(t, me, doc) }, statusCode: 201);
            });
        });

        teams.MapPut("/{teamId}/documents/{documentId}", async (string teamId, string documentId, HttpContext ctx, State state) =>
        {
            if (!ctx.Request.HasFormContentType) return Error(400, "multipart_required");
            // A replace changes the content only; the name changes through PATCH.
            var (pdf, _, pages, _) = await ReadPdfFormAsync(ctx.Request);
            if (!IsPdf(pdf)) return Error(415, "not_a_pdf");
            return WithTeamDocument(state, ctx, teamId, documentId, edit: true, (t, me, doc) =>
            {
                doc.Bytes = pdf!;
                doc.PageCount = pages;
                doc.UpdatedAt = State.Now();
                return Results.Json(new { document = TeamDocJson(t, me, doc) });
            });
        });

        teams.MapPatch("/{teamId}/documents/{documentId}", async (string teamId, string documentId, HttpContext ctx, State state) =>
        {
            using var body = await JsonDocument.ParseAsync(ctx.Request.Body);
            var root = body.RootElement;
            return WithTeamDocument(state, ctx, teamId, documentId, edit: true, (t, me, doc) =>
            {
                if (root.TryGetProperty("filename", out _))
                {
                    if (string.IsNullOrWhiteSpace(Str(root, "filename"))) return Error(400, "filename_required");
                    doc.Filename = Str(root, "filename")!.Trim();
                }
                if (root.TryGetProperty("folder_id", out _))
                {
                    var folderId = Str(root, "folder_id");
                    if (folderId is not null && !t.Folders.Any(f => f.Id == folderId)) return Error(404, "folder_not_found");
                    doc.FolderId = folderId;
                }
                if (root.TryGetProperty("permission", out _))
                {
                    if (!Permissions.Contains(Str(root, "permission"))) return Error(400, "invalid_permission");
                    doc.Permission = Str(root, "permission")!;
                }
                doc.UpdatedAt = State.Now();
                return Results.Json(new { document = TeamDocJson(t, me, doc) });
            });
        });

        teams.MapDelete("/{teamId}/documents/{documentId}", (string teamId, string documentId, HttpContext ctx, State state) =>
            WithTeamDocument(state, ctx, teamId, documentId, edit: true, (t, _, doc) =>
            {
                t.Documents.Remove(doc);
                return Results.Json(new { ok = true });
            }));

        teams.MapGet("/{teamId}/documents/{documentId}/download", (string teamId, string documentId, HttpContext ctx, State state) =>
            WithTeamDocument(state, ctx, teamId, documentId, edit: false, (_, _, doc) => Results.File(doc.Bytes, "application/pdf", doc.Filename)));
    }

    /// <summary>The team document with this id that the caller may edit, in any of its teams.</summary>
    private static TeamDocumentRecord? TeamDocumentFor(State state, HttpContext ctx, string documentId) =>
        state.Teams.Values.Select(t => (Team: t, Me: t.Members.FirstOrDefault(m => m.Account == Account(ctx) && m.Status == "active"),
                Doc: t.Documents.FirstOrDefault(d => d.Id == documentId)))
            .Where(x => x.Me is not null && x.Doc is not null && CanEdit(x.Team, x.Me!, x.Doc!.Permission, x.Doc.UploadedBy))
            .Select(x => x.Doc).FirstOrDefault();

    private static string? Str(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Runs the action for an active member of the team, under the lock.</summary>
    private static IResult WithTeam(State state, HttpContext ctx, string teamId, Func<TeamRecord, TeamMemberRecord, IResult> action)
    {
        lock (state.Gate)
        {
            if (!state.Teams.TryGetValue(teamId, out var team)) return Error(404, "not_found");
            var me = team.Members.FirstOrDefault(m => m.Account == Account(ctx) && m.Status == "active");
            return me is null ? Error(403, "not_a_member") : action(team, me);
        }
    }

    private static IResult WithTeamDocument(State state, HttpContext ctx, string teamId, string documentId, bool edit,
        Func<TeamRecord, TeamMemberRecord, TeamDocumentRecord, IResult> action) =>
        WithTeam(state, ctx, teamId, (t, me) =>
        {
            var doc = t.Documents.FirstOrDefault(d => d.Id == documentId);
            if (doc is null || !Sees(t, me, doc.Permission, doc.UploadedBy)) return Error(404, "not_found");
            if (edit && !CanEdit(t, me, doc.Permission, doc.UploadedBy)) return Error(403, "forbidden");
            return action(t, me, doc);
        });

    /// <summary>Owners see everything; admins too when the team gives them oversight.</summary>
    private static bool Oversight(TeamRecord t, TeamMemberRecord me) => me.Role == "owner" || (me.Role == "admin" && t.AdminsHaveOversight);

    private static bool Sees(TeamRecord t, TeamMemberRecord me, string permission, string creator) =>
        permission != "private" || creator == me.Account || Oversight(t, me);

    private static bool CanEdit(TeamRecord t, TeamMemberRecord me, string permission, string creator) =>
        creator == me.Account || permission == "team_full" || Oversight(t, me);

    private static object TeamJson(TeamRecord t, TeamMemberRecord me) => new
    {
        id = t.Id, name = t.Name, role = me.Role, member_id = me.Id, is_owner = me.Role == "owner",
        can_manage_members = me.Role is "owner" or "admin", can_manage_billing = me.Role == "owner",
        has_oversight = Oversight(t, me), admins_have_oversight = t.AdminsHaveOversight, status = "active", serving = true,
        created_at = t.CreatedAt, seats = t.Seats, seats_used = t.Members.Count(m => m.Status == "active"),
        seats_reserved = t.Members.Count(m => m.Status == "invited"), storage_bytes_per_seat = StorageBytesPerSeat,
        joined_via = me.JoinedVia,
    };

    private static object MemberJson(TeamMemberRecord m, TeamMemberRecord me) => new
    {
        member_id = m.Id, id = m.Id, email = m.Email, role = m.Role, status = m.Status, joined_via = m.JoinedVia,
        invite_expires_at = m.InviteExpiresAt, joined_at = m.JoinedAt, created_at = m.CreatedAt, is_me = m == me,
    };

    private static object FolderJson(TeamRecord t, TeamFolderRecord f) => new
    {
        id = f.Id, name = f.Name, parent_id = f.ParentId, permission = f.Permission, created_by_ba_id = BaId(f.CreatedBy),
        document_count = t.Documents.Count(d => d.FolderId == f.Id),
    };

    private static object TeamDocJson(TeamRecord t, TeamMemberRecord me, TeamDocumentRecord d) => new
    {
        id = d.Id, filename = d.Filename, permission = d.Permission, folder_id = d.FolderId, uploaded_by_me = d.UploadedBy == me.Account,
        can_edit = CanEdit(t, me, d.Permission, d.UploadedBy),
        uploaded_by_email = t.Members.FirstOrDefault(m => m.Account == d.UploadedBy)?.Email, page_count = d.PageCount,
        size_bytes = d.Bytes.Length, updated_at = d.UpdatedAt, created_at = d.CreatedAt, source_document_id = d.SourceDocumentId,
    };

    /// <summary>An account's id as other members see it: derived from its bearer, never the bearer.</summary>
    private static string BaId(string account) => "ba_" + State.Sha256(System.Text.Encoding.UTF8.GetBytes(account))[..16];

    private static object PrefsJson(TeamRecord t) =>
        new { default_permission = t.DefaultPermission, save_signed_to_team_library = t.SaveSignedToTeamLibrary };
}
