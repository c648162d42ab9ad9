using System.Text.Json.Serialization;

namespace GALVORIX.Services;

// Wire models of the sign-session endpoints that SignSessionClient sends and reads (snake_case
// JSON, like the list and prefs models in SignCloudService.cs).

/// <summary>One field the signer fills: page (1-based), box as page fractions, kind, label,
/// whether it must be filled, and its order in the signer's tab sequence.</summary>
public sealed class SignField
{
    [JsonPropertyName("page")] public int Page { get; set; }
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    [JsonPropertyName("w")] public double W { get; set; }
    [JsonPropertyName("h")] public double H { get; set; }
    [JsonPropertyName("type")] public string Type { get; set; } = "signature";
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("required")] public bool Required { get; set; } = true;
    [JsonPropertyName("tab_index")] public int TabIndex { get; set; }
}

/// <summary>A further recipient of an e-mailed signing request.</summary>
public sealed class Recipient
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
}

/// <summary>Whether the server e-mailed an invite or reminder.</summary>
public sealed class EmailDelivery
{
    [JsonPropertyName("sent")] public bool Sent { get; set; }
}

/// <summary>Response from creating a sign session: its id, the signer's link and QR code, and the
/// channel the sender listens on.</summary>
public sealed class CreateSessionResult
{
    [JsonPropertyName("session_id")] public string SessionId { get; set; } = "";
    [JsonPropertyName("sign_url")] public string? SignUrl { get; set; }
    [JsonPropertyName("qr_svg")] public string QrSvg { get; set; } = "";
    [JsonPropertyName("ws_url")] public string? WsUrl { get; set; }
    [JsonPropertyName("channel_key")] public string? ChannelKey { get; set; }
    [JsonPropertyName("email")] public EmailDelivery? Email { get; set; }
}

/// <summary>A sign session's status: created/opened/signed/cancelled/expired, with the signed
/// file's digest and the signer's name once signed.</summary>
public sealed class SessionStatus
{
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("final_sha256")] public string? FinalSha256 { get; set; }
    [JsonPropertyName("signer_name")] public string? SignerName { get; set; }
}

/// <summary>Response from a reminder: whether the e-mail went out.</summary>
public sealed class RemindResult
{
    [JsonPropertyName("email")] public EmailDelivery? Email { get; set; }
}

/// <summary>One entry of a sign session's timeline.</summary>
public sealed class SessionEvent
{
    [JsonPropertyName("at"), JsonConverter(typeof(FlexibleEpochConverter))] public long? At { get; set; }
    [JsonPropertyName("event")] public string Event { get; set; } = "";
    [JsonPropertyName("actor")] public string? Actor { get; set; }
    [JsonPropertyName("detail")] public string? Detail { get; set; }
    [JsonPropertyName("ip")] public string? Ip { get; set; }
}
