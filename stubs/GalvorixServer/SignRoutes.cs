// Stands in for the signing service's sign sessions: create, status, download, cancel, ws
// tickets, remind, list, events, prefs and the sender's websocket; plus the signer's own link
// (open it, sign it), which stamps the signer's name into the PDF.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvorixServer;

public static partial class LocalServer
{
    private const string SignSubprotocol = "galvorix.sign.v1";
    private static readonly TimeSpan SignSessionLifetime = TimeSpan.FromDays(7);
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromSeconds(60);

    public sealed class CreateSignIn
    {
        [JsonPropertyName("document_id")] public string? DocumentId { get; set; }
        [JsonPropertyName("fields")] public List<SignFieldIn>? Fields { get; set; }
        [JsonPropertyName("send_method")] public string? SendMethod { get; set; }
        [JsonPropertyName("recipient_identifier")] public string? RecipientIdentifier { get; set; }
    }

    public sealed class PrefsIn
    {
        [JsonPropertyName("save_signed_to_cloud")] public bool SaveSignedToCloud { get; set; } = true;
    }

    private static void MapSignSessions(WebApplication app)
    {
        app.MapPost(SignSessionsPath, (HttpContext ctx, State state, CreateSignIn body) =>
        {
            var method = body.SendMethod ?? "qr";
            if (method is not ("qr" or "email")) return Error(400, "invalid_send_method");
            if (method == "email" && string.IsNullOrWhiteSpace(body.RecipientIdentifier)) return Error(400, "recipient_required");
            var fields = body.Fields ?? new();
            if (fields.Count > 50) return Error(400, "too_many_fields");
            SignSession session;
            lock (state.Gate)
            {
                if (body.DocumentId is null || !state.Documents.TryGetValue(body.DocumentId, out var doc) || doc.Owner != Account(ctx))
                    return Error(404, "document_not_found");
                session = new SignSession
                {
                    Id = State.NewId("ss"), Owner = Account(ctx), DocumentId = doc.Id, Fields = fields, SendMethod = method,
                    RecipientIdentifier = body.RecipientIdentifier,
                    ExpiresAt = DateTimeOffset.UtcNow.Add(SignSessionLifetime).ToUnixTimeSeconds(),
                };
                session.Record("created", "sender", method == "email" ? body.RecipientIdentifier : null, Ip(ctx));
                state.SignSessions[session.Id] = session;
            }
            var signUrl = $"{Origin(ctx.Request)}/sign/{session.Id}/{session.SignerKey}";
            return Results.Json(new
            {
                session_id = session.Id,
                sign_url = signUrl,
                qr_svg = QrSvg(signUrl),
                ws_url = $"{WsOrigin(ctx.Request)}{SignSessionsPath}/{session.Id}/ws",
                channel_key = session.ChannelKey,
                status = session.Status,
                expires_at = session.ExpiresAt,
                // This server sends no mail: the sender shares the link another way.
                email = method == "email" ? new { sent = false } : null,
            });
        });

        app.MapGet(SignSessionsPath + "/{id}", (string id, HttpContext ctx, State state, int? download) =>
        {
            lock (state.Gate)
            {
                if (OwnSession(state, ctx, id) is not { } s) return Error(404, "not_found");
                if (download == 1)
                {
                    if (s.SignedPdf is null) return Error(409, "not_signed");
                    s.Record("downloaded", "sender", null, Ip(ctx));
                    var name = state.Documents.TryGetValue(s.DocumentId, out var d) ? d.Filename : "signed.pdf";
                    return Results.File(s.SignedPdf, "application/pdf", name);
                }
                return Results.Json(new
                {
                    session_id = s.Id, status = s.Status, final_sha256 = s.FinalSha256, signer_name = s.SignerName,
                    expires_at = s.ExpiresAt,
                });
            }
        });

        app.MapDelete(SignSessionsPath + "/{id}", async (string id, HttpContext ctx, State state) =>
        {
            SignSession? s;
            lock (state.Gate)
            {
                s = OwnSession(state, ctx, id);
                if (s is null) return Error(404, "not_found");
                if (s.Status == "signed") return Error(409, "already_signed");
                if (!s.IsTerminal) Cancel(s, Ip(ctx));
            }
            await s.Channel.BroadcastAsync("""{"type":"system","event":"expired","reason":"cancelled"}""");
            return Results.Json(new { ok = true });
        });

        app.MapPost(SignSessionsPath + "/{id}/ws-ticket", (string id, HttpContext ctx, State state) =>
        {
            lock (state.Gate)
            {
                if (OwnSession(state, ctx, id) is not { } s) return Error(404, "not_found");
                var ticket = State.Secret();
                state.Tickets[ticket] = (s.Id, DateTimeOffset.UtcNow.Add(TicketLifetime));
                return Results.Json(new
                {
                    ticket, ws_url = $"{WsOrigin(ctx.Request)}{SignSessionsPath}/{s.Id}/ws", expires_in = (int)TicketLifetime.TotalSeconds,
                });
            }
        });

        app.MapPost(SignSessionsPath + "/{id}/remind", (string id, HttpContext ctx, State state) =>
        {
            lock (state.Gate)
            {
                if (OwnSession(state, ctx, id) is not { } s) return Error(404, "not_found");
                if (s.IsTerminal) return Error(409, "session_closed");
                if (s.SendMethod != "email") return Error(409, "not_an_email_request");
                s.Record("reminded", "sender", s.RecipientIdentifier, Ip(ctx));
                return Results.Json(new { email = new { sent = false } });
            }
        });

        app.MapGet(SignSessionsPath, (HttpContext ctx, State state, int? limit, string? cursor, string? status) =>
        {
            var take = Math.Clamp(limit ?? 25, 1, 100);
            int.TryParse(cursor, out var skip);
            lock (state.Gate)
            {
                var mine = state.SignSessions.Values.Where(s => s.Owner == Account(ctx)).ToList();
                mine.ForEach(s => s.ExpireIfDue());
                if (!string.IsNullOrWhiteSpace(status)) mine = mine.Where(s => s.Status == status).ToList();
                var page = mine.OrderByDescending(s => s.CreatedAt).Skip(skip).Take(take).Select(s => new
                {
                    session_id = s.Id, document_id = s.DocumentId,
                    filename = state.Documents.TryGetValue(s.DocumentId, out var d) ? d.Filename : null,
                    send_method = s.SendMethod, recipient_identifier = s.RecipientIdentifier, signer_name = s.SignerName,
                    status = s.Status, created_at = s.CreatedAt, opened_at = s.OpenedAt, signed_at = s.SignedAt,
                    cancelled_at = s.CancelledAt, expires_at = s.ExpiresAt, has_download = s.SignedPdf is not null,
                    signed_download_url = s.SignedPdf is null ? null : $"{Origin(ctx.Request)}{SignSessionsPath}/{s.Id}?download=1",
                }).ToList();
                return Results.Json(new { sessions = page, next_cursor = skip + take < mine.Count ? (skip + take).ToString() : null });
            }
        });

        app.MapGet(SignSessionsPath + "/{id}/events", (string id, HttpContext ctx, State state) =>
        {
            lock (state.Gate)
                return OwnSession(state, ctx, id) is { } s ? Results.Json(new { events = s.Events.ToList() }) : Error(404, "not_found");
        });

        app.MapGet("/api/galvorix/prefs", (HttpContext ctx, State state) =>
        {
            lock (state.Gate)
                return Results.Json(new { save_signed_to_cloud = state.SaveSignedToCloud.GetValueOrDefault(Account(ctx), true) });
        });

        app.MapPut("/api/galvorix/prefs", (HttpContext ctx, State state, PrefsIn body) =>
        {
            lock (state.Gate) state.SaveSignedToCloud[Account(ctx)] = body.SaveSignedToCloud;
            return Results.Json(new { save_signed_to_cloud = body.SaveSignedToCloud });
        });

        // The sender's websocket: a ticket in the subprotocols, or the legacy role/key query.
        app.Map(SignSessionsPath + "/{id}/ws", async (string id, HttpContext ctx, State state) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Error(400, "websocket_required");
            var requested = ctx.WebSockets.WebSocketRequestedProtocols;
            SignSession? s;
            lock (state.Gate)
            {
                if (!state.SignSessions.TryGetValue(id, out s)) return Error(404, "not_found");
                var ticket = requested.FirstOrDefault(p => p.StartsWith("ticket.", StringComparison.Ordinal))?["ticket.".Length..];
                var byTicket = ticket is not null && state.Tickets.Remove(ticket, out var t) && t.SessionId == id && t.Expires > DateTimeOffset.UtcNow;
                var byKey = ctx.Request.Query["role"] == "sender" && ctx.Request.Query["key"] == s.ChannelKey;
                if (!byTicket && !byKey) return Error(401, "invalid_ticket");
                s.ExpireIfDue();
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync(requested.Contains(SignSubprotocol) ? SignSubprotocol : null);
            s.Channel.Add(ws);
            await s.Channel.SendAsync(ws, """{"type":"system","event":"ready","roles":["sender"]}""");
            // A sender joining late hears where the session already stands.
            var status = s.Status;
            if (status == "opened") await s.Channel.SendAsync(ws, """{"type":"opened"}""");
            if (status == "signed") await s.Channel.SendAsync(ws, """{"type":"signed"}""");
            if (status is "cancelled" or "expired")
                await s.Channel.SendAsync(ws, JsonSerializer.Serialize(new { type = "system", @event = "expired", reason = status }));
            await ReceiveAsync(ws, async message =>
            {
                if (MessageType(message) != "cancel") return;
                bool cancelled;
                lock (state.Gate)
                {
                    cancelled = !s.IsTerminal;
                    if (cancelled) Cancel(s, Ip(ctx));
                }
                if (cancelled) await s.Channel.BroadcastAsync("""{"type":"system","event":"expired","reason":"cancelled"}""");
            });
            s.Channel.Remove(ws);
            return Results.Empty;
        });

        // The signer's link: opening it marks the session opened; posting a name signs it.
        app.MapGet("/sign/{id}/{key}", async (string id, string key, HttpContext ctx, State state) =>
        {
            SignSession? s;
            bool first;
            lock (state.Gate)
            {
                if (SignerSession(state, id, key) is not { } found) return Results.NotFound();
                s = found;
                s.ExpireIfDue();
                if (s.IsTerminal) return Results.Text($"This signing request is {s.Status}.", "text/plain", statusCode: 410);
                first = s.Status == "created";
                if (first)
                {
                    s.Status = "opened";
                    s.OpenedAt = State.Now();
                    s.Record("opened", "signer", null, Ip(ctx));
                }
            }
            if (first)
            {
                await s.Channel.BroadcastAsync("""{"type":"system","event":"peer_joined","role":"signer"}""");
                await s.Channel.BroadcastAsync("""{"type":"opened"}""");
            }
            return Results.Content("<!doctype html><title>Sign</title><form method=post>Your name: <input name=name required> <button>Sign</button></form>", "text/html");
        });

        app.MapPost("/sign/{id}/{key}", async (string id, string key, HttpContext ctx, State state) =>
        {
            string? name;
            if (ctx.Request.HasFormContentType) name = (await ctx.Request.ReadFormAsync())["name"].ToString();
            else
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                name = doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            }
            name = name?.Trim();
            if (string.IsNullOrEmpty(name)) return Error(400, "name_required");
            SignSession? s;
            bool joined;
            lock (state.Gate)
            {
                if (SignerSession(state, id, key) is not { } found) return Error(404, "not_found");
                s = found;
                s.ExpireIfDue();
                if (s.IsTerminal) return Error(409, $"session_{s.Status}");
                byte[] signed;
                try { signed = PdfStamp.Sign(state.Documents[s.DocumentId].Bytes, s.Fields, name, DateTimeOffset.UtcNow); }
                catch (Exception) { return Error(422, "unreadable_pdf"); }
                joined = s.Status == "created";
                if (joined)
                {
                    s.OpenedAt = State.Now();
                    s.Record("opened", "signer", null, Ip(ctx));
                }
                s.Status = "signed";
                s.SignedAt = State.Now();
                s.SignerName = name;
                s.SignedPdf = signed;
                s.FinalSha256 = State.Sha256(signed);
                s.Record("signed", "signer", name, Ip(ctx));
                // A Team Library document comes back signed into the library when the team keeps signed copies.
                foreach (var team in state.Teams.Values.Where(t => t.SaveSignedToTeamLibrary))
                    if (team.Documents.FirstOrDefault(d => d.Id == s.DocumentId) is { } teamDoc)
                    {
                        teamDoc.Bytes = signed;
                        teamDoc.UpdatedAt = State.Now();
                    }
            }
            if (joined) await s.Channel.BroadcastAsync("""{"type":"opened"}""");
            await s.Channel.BroadcastAsync("""{"type":"signed"}""");
            return Results.Json(new { ok = true, status = s.Status, final_sha256 = s.FinalSha256 });
        });
    }

    private static SignSession? OwnSession(State state, HttpContext ctx, string id)
    {
        if (!state.SignSessions.TryGetValue(id, out var s) || s.Owner != Account(ctx)) return null;
        s.ExpireIfDue();
        return s;
    }

    private static SignSession? SignerSession(State state, string id, string key) =>
        state.SignSessions.TryGetValue(id, out var s) && s.SignerKey == key ? s : null;

    private static void Cancel(SignSession s, string? ip)
    {
        s.Status = "cancelled";
        s.CancelledAt = State.Now();
        s.Record("cancelled", "sender", null, ip);
    }
}
