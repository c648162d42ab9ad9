using System.Text.Json;
using Galvorix.Core.Text;

namespace GALVORIX.Services;

/// <summary>
/// Persists the favorites list as one JSON array under a single preference key. A corrupt value
/// is treated as an empty list rather than an error.
/// </summary>
public sealed class PreferenceFavoritesStorage : IFavoritesStorage
{
    public const string Key = "galvorix.textFavorites";

    private readonly IPreferenceStore _store;

    public PreferenceFavoritesStorage(IPreferenceStore store) => _store = store;

    public IReadOnlyList<string> Load()
    {
        string? raw = _store.GetString(Key);
        // A blank value is handled the same as a missing key.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        try
        {
            // A stored JSON null deserializes to null, which becomes an empty list.
            return JsonSerializer.Deserialize<List<string>>(raw) ?? new List<string>();
        }
        catch
        {
            // Any parse failure yields an empty list. The next Save overwrites the bad value.
            return Array.Empty<string>();
        }
    }

    public void Save(IReadOnlyList<string> entries)
        => _store.SetString(Key, JsonSerializer.Serialize(entries));
}
