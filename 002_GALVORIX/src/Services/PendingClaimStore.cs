/*
 * Keeps the pending checkout claim in an indented JSON file in the config directory, so a purchase
 * started before sign-in can be consumed after a restart. Load turns a missing, unreadable or
 * malformed file into an empty store, and a failed write is silent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALVORIX.Services;

/// <summary>
/// Small local record for website checkout — survives app restart so first-run can resume
/// the pending claim.
/// </summary>
public sealed class PendingClaimStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static string StatePath => Path.Combine(Constants.ConfigDir, "onboarding-state.json");

    public string? PendingClaimToken { get; set; }

    public string? PendingProvisionalId { get; set; }

    /// <summary>The opaque offer slot the purchase was made in.</summary>
    public string? PendingOfferSlot { get; set; }

    /// <summary>
    /// Depends on the token alone and is left out of the JSON; a record that holds only a
    /// provisional id or slot counts as no purchase.
    /// </summary>
    [JsonIgnore]
    public bool HasPendingPurchase => !string.IsNullOrEmpty(PendingClaimToken);

    public static PendingClaimStore Load()
    {
        try
        {
            if (File.Exists(StatePath))
            {
                var store = JsonSerializer.Deserialize<PendingClaimStore>(File.ReadAllText(StatePath), JsonOptions);
                if (store is not null)
                {
                    return store;
                }
            }
        }
        catch
        {
        }

        return new PendingClaimStore();
    }

    public void ClearPendingPurchase()
    {
        PendingClaimToken = null;
        PendingProvisionalId = null;
        PendingOfferSlot = null;
        try
        {
            Directory.CreateDirectory(Constants.ConfigDir);
            // Rewrites the file instead of deleting it; null properties are omitted, so a cleared
            // record saves as an empty JSON object.
            File.WriteAllText(StatePath, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch
        {
        }
    }
}
