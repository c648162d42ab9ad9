using System;
using System.Text.Json.Serialization;

namespace GALVORIX.Services;

// The scan-session wire models, moved here from the Windows copy of the client
// (Services/Signing/ScanSessionClient.cs) for the client the program builds (Services/ScanSessionClient.cs).

/// <summary>Response from <c>POST /scan-sessions</c>.</summary>
public sealed class CreateScanSessionResult
{
    /// <summary>
    /// Defaults of an empty string or "created" apply whenever the server leaves a field out.
    /// </summary>
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("scan_url")] public string ScanUrl { get; set; } = "";
    [JsonPropertyName("qr_svg")] public string QrSvg { get; set; } = "";
    [JsonPropertyName("ws_url")] public string WsUrl { get; set; } = "";
    [JsonPropertyName("channel_key")] public string ChannelKey { get; set; } = "";
    [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "created";

    /// <summary><see cref="ExpiresAt"/> (Unix epoch seconds) as a <see cref="DateTimeOffset"/>.</summary>
    [JsonIgnore]
    public DateTimeOffset ExpiresAtUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);
}

/// <summary>Response from <c>GET /scan-sessions/{id}</c>.</summary>
public sealed class ScanSessionStatus
{
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "created";
    [JsonPropertyName("document_id")] public string? DocumentId { get; set; }
    [JsonPropertyName("page_count")] public int? PageCount { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("expires_at")] public long? ExpiresAt { get; set; }
}
