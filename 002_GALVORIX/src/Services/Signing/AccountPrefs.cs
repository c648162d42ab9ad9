using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALVORIX.Services.Signing;

/// <summary>
/// Account-level preferences that travel with the signed-in account
/// rather than living on any single device. Today: the
/// <c>save_signed_to_cloud</c> toggle.
/// </summary>
public sealed class AccountPrefs
{
    /// <summary>
    /// Policy for the per-save cloud mirror. <c>true</c> on
    /// every save, <c>false</c> on every save, <c>null</c> when the
    /// server has nothing set.
    /// </summary>
    [JsonPropertyName("save_signed_to_cloud")]
    public bool? SaveSignedToCloudRaw { get; set; }

    /// <summary>
    /// Effective default for callers that want a bool. <c>true</c> when
    /// the server is silent. Use
    /// <see cref="SaveSignedToCloudRaw"/> when you need to distinguish
    /// "server pinned" from "server is silent."
    /// </summary>
    [JsonIgnore]
    public bool SaveSignedToCloud => SaveSignedToCloudRaw ?? true;

    /// <summary>
    /// Parse a preferences response. Returns an empty
    /// <see cref="AccountPrefs"/> on null / malformed input.
    /// </summary>
    public static AccountPrefs Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new AccountPrefs();
        try
        {
            // The literal body "null" deserializes to null rather than throwing, so fall back here
            // too. A missing key or a JSON null value leaves SaveSignedToCloudRaw null, which
            // reads as saving.
            return JsonSerializer.Deserialize<AccountPrefs>(json, JsonOptions)
                   ?? new AccountPrefs();
        }
        catch (JsonException)
        {
            // Broken JSON or a wrong-typed value such as a string lands here. The whole reply then
            // counts as unset, so SaveSignedToCloud reports true.
            return new AccountPrefs();
        }
    }

    /// <summary>
    /// Serialize for a PUT body. Only the keys this app cares about go
    /// out.
    /// </summary>
    public static string BuildPutBody(bool saveSignedToCloud)
        => JsonSerializer.Serialize(new { save_signed_to_cloud = saveSignedToCloud });

    public AccountPrefs() { }

    /// <summary>
    /// Case-insensitive property matching for the preferences response.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
