// Stands in for the scan service: scan sessions, the host's websocket, and the phone's link
// (open it, upload the scanned PDF to it).
using System.Text.Json;
using PdfSharp.Pdf.IO;

namespace GalvorixServer;

public static partial class LocalServer
{
    private static readonly TimeSpan ScanSessionLifetime = TimeSpan.FromMinutes(30);

    private static void MapScanSessions(WebApplication app)
    {
        app.MapPost(ScanSessionsPath, (HttpContext ctx, State state) =>
        {
            var s = new ScanSession
            {
                Id = State.NewId("scan"), Owner = Account(ctx),
                ExpiresAt = DateTimeOffset.UtcNow.Add(ScanSessionLifetime).ToUnixTimeSeconds(),
            };
            lock (state.Gate) state.ScanSessions[s.Id] = s;
            var scanUrl = $"{Origin(ctx.Request)}/scan/{s.Id}/{s.PhoneKey}";
            return Results.Json(new
            {
                session_id = s.Id, scan_url = scanUrl, qr_svg = QrSvg(scanUrl),
                ws_url = $"{WsOrigin(ctx.Request)}{ScanSessionsPath}/{s.Id}/ws", channel_key = s.ChannelKey,
                expires_at = s.ExpiresAt, status = s.Status,
            });
        });

        app.MapGet(ScanSessionsPath + "/{id}", (string id, HttpContext ctx, State state) =>
        {
            lock (state.Gate)
            {
                if (OwnScan(state, ctx, id) is not { } s) return Error(404, "not_found");
                return Results.Json(new
                {
                    session_id = s.Id, status = s.Status, document_id = s.DocumentId, page_count = s.PageCount,
                    sha256 = s.Sha256, expires_at = s.ExpiresAt,
                });
            }
        });

        app.MapDelete(ScanSessionsPath + "/{id}", async (string id, HttpContext ctx, State state) =>
        {
            ScanSession? s;
            lock (state.Gate)
            {
                s = OwnScan(state, ctx, id);
                if (s is null) return Error(404, "not_found");
                if (s.Status == "uploaded") return Error(409, "already_uploaded");
                if (!s.IsTerminal) s.Status = "cancelled";
            }
            await s.Channel.BroadcastAsync("""{"type":"system","event":"expired","reason":"cancelled"}""");
            return Results.Json(new { ok = true });
        });

        app.Map(ScanSessionsPath + "/{id}/ws", async (string id, HttpContext ctx, State state) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Error(400, "websocket_required");
            ScanSession? s;
            lock (state.Gate)
            {
                if (!state.ScanSessions.TryGetValue(id, out s)) return Error(404, "not_found");
                if (ctx.Request.Query["role"] != "host" || ctx.Request.Query["key"] != s.ChannelKey) return Error(401, "invalid_key");
                s.ExpireIfDue();
            }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            s.Channel.Add(ws);
            // A host joining late hears where the session already stands.
            if (s.Status == "opened") await s.Channel.SendAsync(ws, """{"type":"opened"}""");
            if (s.Status == "uploaded") await s.Channel.SendAsync(ws, UploadedMessage(s));
            if (s.Status is "expired" or "cancelled")
                await s.Channel.SendAsync(ws, JsonSerializer.Serialize(new { type = "system", @event = "expired", reason = s.Status }));
            await ReceiveAsync(ws, async message =>
            {
                if (MessageType(message) != "cancel") return;
                bool cancelled;
                lock (state.Gate)
                {
                    cancelled = !s.IsTerminal;
                    if (cancelled) s.Status = "cancelled";
                }
                if (cancelled) await s.Channel.BroadcastAsync("""{"type":"system","event":"expired","reason":"cancelled"}""");
            });
            s.Channel.Remove(ws);
            return Results.Empty;
        });

        // The phone's link: opening it marks the session opened; posting a PDF (the body itself,
        // or a multipart "file") hands the scan to the program.
        app.MapGet("/scan/{id}/{key}", async (string id, string key, State state) =>
        {
            ScanSession? s;
            bool first;
            lock (state.Gate)
            {
                if (!state.ScanSessions.TryGetValue(id, out s) || s.PhoneKey != key) return Results.NotFound();
                s.ExpireIfDue();
                if (s.IsTerminal) return Results.Text($"This scan is {s.Status}.", "text/plain", statusCode: 410);
                first = s.Status == "created";
                if (first) s.Status = "opened";
            }
            if (first) await s.Channel.BroadcastAsync("""{"type":"opened"}""");
            return Results.Content("<!doctype html><title>Scan</title><form method=post enctype=multipart/form-data><input type=file name=file accept=application/pdf required> <button>Send</button></form>", "text/html");
        });

        app.MapPost("/scan/{id}/{key}", async (string id, string key, HttpContext ctx, State state) =>
        {
            byte[]? pdf;
            if (ctx.Request.HasFormContentType) pdf = (await ReadPdfFormAsync(ctx.Request)).Pdf;
            else
            {
                using var ms = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(ms);
                pdf = ms.ToArray();
            }
            if (!IsPdf(pdf)) return Error(415, "not_a_pdf");
            int pages;
            try { using var read = PdfReader.Open(new MemoryStream(pdf!), PdfDocumentOpenMode.Import); pages = read.PageCount; }
            catch (Exception) { return Error(422, "unreadable_pdf"); }
            ScanSession? s;
            lock (state.Gate)
            {
                if (!state.ScanSessions.TryGetValue(id, out s) || s.PhoneKey != key) return Error(404, "not_found");
                s.ExpireIfDue();
                if (s.IsTerminal) return Error(409, $"session_{s.Status}");
                var doc = new StoredDocument
                {
                    Id = State.NewId("doc"), Owner = s.Owner, Filename = $"Scan {DateTime.Now:yyyy-MM-dd HH.mm}.pdf",
                    PageCount = pages, Bytes = pdf!, Sha256 = State.Sha256(pdf!),
                };
                state.Documents[doc.Id] = doc;
                s.Status = "uploaded";
                s.DocumentId = doc.Id;
                s.PageCount = pages;
                s.Sha256 = doc.Sha256;
            }
            await s.Channel.BroadcastAsync(UploadedMessage(s));
            return Results.Json(new { ok = true, document_id = s.DocumentId, page_count = s.PageCount, sha256 = s.Sha256 });
        });
    }

    private static string UploadedMessage(ScanSession s) =>
        JsonSerializer.Serialize(new { type = "uploaded", document_id = s.DocumentId, sha256 = s.Sha256 });

    private static ScanSession? OwnScan(State state, HttpContext ctx, string id)
    {
        if (!state.ScanSessions.TryGetValue(id, out var s) || s.Owner != Account(ctx)) return null;
        s.ExpireIfDue();
        return s;
    }
}
