// Stands in for the storage of the program's own servers: everything the local server keeps, in
// memory, for as long as it runs. One lock guards it all.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace GalvorixServer;

public sealed class State
{
    public readonly object Gate = new();
    public readonly Dictionary<string, StoredDocument> Documents = new();
    public readonly Dictionary<string, SignSession> SignSessions = new();
    public readonly Dictionary<string, (string SessionId, DateTimeOffset Expires)> Tickets = new();
    public readonly Dictionary<string, ScanSession> ScanSessions = new();
    public readonly List<StoredSignature> Signatures = new();
    public readonly Dictionary<string, bool> SaveSignedToCloud = new();
    public readonly Dictionary<string, TeamRecord> Teams = new();
    /// <summary>The e-mail each account gave the website, so invitations to it can be listed.</summary>
    public readonly Dictionary<string, string> Emails = new();
    public readonly List<DiagnosticReport> Reports = new();
    public readonly List<string> CapturedEvents = new();

    public static string NewId(string prefix) => prefix + "_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(10));

    public static string Secret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

public sealed class StoredDocument
{
    public required string Id { get; init; }
    public required string Owner { get; init; }
    public string Filename { get; set; } = "document.pdf";
    public int PageCount { get; set; }
    public byte[] Bytes { get; set; } = [];
    public string Sha256 { get; set; } = "";
    public long CreatedAt { get; init; } = State.Now();
}

public sealed class SignFieldIn
{
    [System.Text.Json.Serialization.JsonPropertyName("page")] public int Page { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("x")] public double X { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("y")] public double Y { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("w")] public double W { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("h")] public double H { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("type")] public string? Type { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("label")] public string? Label { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("required")] public bool Required { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("tab_index")] public int TabIndex { get; set; }
}

public sealed class SignSession
{
    public required string Id { get; init; }
    public required string Owner { get; init; }
    public required string DocumentId { get; init; }
    public List<SignFieldIn> Fields { get; init; } = new();
    public string SendMethod { get; init; } = "qr";
    public string? RecipientIdentifier { get; init; }
    public string Status { get; set; } = "created";
    public long CreatedAt { get; init; } = State.Now();
    public long? OpenedAt { get; set; }
    public long? SignedAt { get; set; }
    public long? CancelledAt { get; set; }
    public long ExpiresAt { get; init; }
    public string? SignerName { get; set; }
    public byte[]? SignedPdf { get; set; }
    public string? FinalSha256 { get; set; }
    public string ChannelKey { get; } = State.Secret();
    public string SignerKey { get; } = State.Secret();
    public List<object> Events { get; } = new();
    public Channel Channel { get; } = new();

    public bool IsTerminal => Status is "signed" or "cancelled" or "expired";

    public void Record(string ev, string actor, string? detail, string? ip) =>
        Events.Add(new { at = State.Now(), @event = ev, actor, detail, ip });

    /// <summary>An open session past its expiry reads as expired from then on.</summary>
    public void ExpireIfDue()
    {
        if (IsTerminal || State.Now() < ExpiresAt) return;
        Status = "expired";
        Record("expired", "system", null, null);
    }
}

public sealed class ScanSession
{
    public required string Id { get; init; }
    public required string Owner { get; init; }
    public string Status { get; set; } = "created";
    public long ExpiresAt { get; init; }
    public string? DocumentId { get; set; }
    public int? PageCount { get; set; }
    public string? Sha256 { get; set; }
    public string ChannelKey { get; } = State.Secret();
    public string PhoneKey { get; } = State.Secret();
    public Channel Channel { get; } = new();

    public bool IsTerminal => Status is "uploaded" or "expired" or "cancelled";

    public void ExpireIfDue()
    {
        if (IsTerminal || State.Now() < ExpiresAt) return;
        Status = "expired";
    }
}

public sealed class StoredSignature
{
    public required string Id { get; init; }
    public required string Owner { get; init; }
    public string? Name { get; init; }
    public string? Source { get; init; }
    public long CreatedAt { get; init; } = State.Now();
    public required string PngBase64 { get; init; }
}

public sealed class DiagnosticReport
{
    public required string ShortCode { get; init; }
    public required string Account { get; init; }
    public required string Metadata { get; init; }
    public required byte[] Blob { get; init; }
}

public sealed class TeamRecord
{
    public required string Id { get; init; }
    public string Name { get; set; } = "Team";
    public bool AdminsHaveOversight { get; set; }
    public int Seats { get; set; } = 1;
    public string? Domain { get; set; }
    public string DefaultPermission { get; set; } = "team_full";
    public bool SaveSignedToTeamLibrary { get; set; } = true;
    public long CreatedAt { get; } = State.Now();
    public List<TeamMemberRecord> Members { get; } = new();
    public List<TeamFolderRecord> Folders { get; } = new();
    public List<TeamDocumentRecord> Documents { get; } = new();
}

public sealed class TeamMemberRecord
{
    public string Id { get; } = State.NewId("mem");
    /// <summary>The account (its bearer) once the member joined; null while invited.</summary>
    public string? Account { get; set; }
    public string? Email { get; set; }
    public string Role { get; set; } = "member";
    public string Status { get; set; } = "active";
    public string JoinedVia { get; set; } = "invite";
    public long CreatedAt { get; } = State.Now();
    public long? InviteExpiresAt { get; set; }
    public long? JoinedAt { get; set; }
}

public sealed class TeamFolderRecord
{
    public string Id { get; } = State.NewId("fld");
    public string Name { get; set; } = "Folder";
    public string? ParentId { get; set; }
    public string Permission { get; set; } = "team_full";
    public required string CreatedBy { get; init; }
}

public sealed class TeamDocumentRecord
{
    public string Id { get; } = State.NewId("tdoc");
    public string Filename { get; set; } = "document.pdf";
    public string? FolderId { get; set; }
    public string Permission { get; set; } = "team_full";
    public required string UploadedBy { get; init; }
    public int PageCount { get; set; }
    public byte[] Bytes { get; set; } = [];
    public string? SourceDocumentId { get; init; }
    public long CreatedAt { get; } = State.Now();
    public long UpdatedAt { get; set; } = State.Now();
}

/// <summary>The websockets listening to one session; a message goes to every open one.</summary>
public sealed class Channel
{
    private readonly List<WebSocket> _sockets = new();

    public void Add(WebSocket ws) { lock (_sockets) _sockets.Add(ws); }

    public void Remove(WebSocket ws) { lock (_sockets) _sockets.Remove(ws); }

    public async Task SendAsync(WebSocket ws, string json)
    {
        try
        {
            // One send at a time on a socket: ASP.NET Core allows no concurrent sends.
            await _sendGate.WaitAsync().ConfigureAwait(false);
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { _sendGate.Release(); }
        }
        catch (WebSocketException) { Remove(ws); }
        catch (ObjectDisposedException) { Remove(ws); }
    }

    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public async Task BroadcastAsync(string json)
    {
        WebSocket[] open;
        lock (_sockets) open = _sockets.Where(s => s.State == WebSocketState.Open).ToArray();
        foreach (var ws in open) await SendAsync(ws, json).ConfigureAwait(false);
    }
}
