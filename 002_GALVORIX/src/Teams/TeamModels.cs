using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALVORIX.Teams;

/// <summary>
/// A decoded team as the teams routes return it.
/// </summary>
public sealed class TeamDetail
{
    [JsonPropertyName("team")] public Team Team { get; set; }
    /// <summary>Arrives as an object, a string, or not at all.</summary>
    [JsonPropertyName("domain")] public JsonElement? DomainRaw { get; set; }
    [JsonPropertyName("members")] public List<TeamMember> Members { get; set; }

    /// <summary>The domain a team verified, whichever shape it arrived in.</summary>
    [JsonIgnore]
    public string? Domain
    {
        get
        {
            // Only an absent key leaves this null. Any kind other than a string or an object, a
            // JSON null included, reads as no domain.
            if (DomainRaw is not { } raw) return null;
            switch (raw.ValueKind)
            {
                case JsonValueKind.String:
                    string? text = raw.GetString();
                    // A blank or whitespace-only string counts as no domain rather than an empty
                    // one.
                    return string.IsNullOrWhiteSpace(text) ? null : text;
                case JsonValueKind.Object:
                    // The object form carries the name under its own "domain" key. If that key is
                    // missing or is not a string, the result is null.
                    if (raw.TryGetProperty("domain", out var inner) && inner.ValueKind == JsonValueKind.String)
                    {
                        string? innerText = inner.GetString();
                        return string.IsNullOrWhiteSpace(innerText) ? null : innerText;
                    }
                    return null;
                default: return null;
            }
        }
    }
}

/// <summary>What one teams request answered with.</summary>
public sealed class TeamsIndex
{
    [JsonPropertyName("teams")] public List<Team>? TeamsRaw { get; set; }
    [JsonPropertyName("invitations")] public List<TeamInvitation>? InvitationsRaw { get; set; }
    /// <summary>
    /// A missing or null list reads as empty, so callers never need to check for null.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<Team> Teams => TeamsRaw ?? [];
    [JsonIgnore] public IReadOnlyList<TeamInvitation> Invitations => InvitationsRaw ?? [];
}
