/*
 * Keeps a most-recent-first list of trimmed favorite strings, capped at MaxEntries and
 * deduplicated without regard to case. Every change that alters the list is saved through the
 * storage and then raises Changed. Loading trims entries and drops empty ones.
 */
namespace Galvorix.Core.Text;

public sealed class TextFavorites
{
    public const int MaxEntries = 500;

    readonly IFavoritesStorage _storage;
    List<string> _entries;

    public TextFavorites(IFavoritesStorage storage)
    {
        _storage = storage;
        _entries = storage.Load().Select(Normalized)
            .Where(e => e.Length > 0).ToList();
    }

    public IReadOnlyList<string> Entries => _entries;

    public event Action? Changed;

    public static string Normalized(string text) => text.Trim();

    /// <summary>
    /// Two texts match if they are equal under either an ordinal or an invariant-culture
    /// case-insensitive comparison.
    /// </summary>
    static bool SameText(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
        || string.Compare(a, b, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.CompareOptions.IgnoreCase) == 0;

    public bool IsFavorite(string text)
    {
        var wanted = Normalized(text);
        return wanted.Length > 0 && _entries.Any(e => SameText(e, wanted));
    }

    public void Add(string text)
    {
        var wanted = Normalized(text);
        if (wanted.Length == 0) return;
        // Removing matches before inserting at the front moves an existing favorite to the top
        // instead of duplicating it.
        _entries.RemoveAll(e => SameText(e, wanted));
        _entries.Insert(0, wanted);
        // Dropping from the end discards the least recently added entries.
        if (_entries.Count > MaxEntries)
            _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
        Persist();
    }

    public void Remove(string text)
    {
        var wanted = Normalized(text);
        // Saves only when something was actually removed.
        if (_entries.RemoveAll(e => SameText(e, wanted)) > 0) Persist();
    }

    public bool Toggle(string text)
    {
        if (IsFavorite(text)) { Remove(text); return false; }
        Add(text);
        return true;
    }

    public string? Completion(string prefix)
    {
        // Blank input yields nothing. Leading spaces are kept as indent and put back in front of
        // the match, so "  ap" with entry "Apple" gives "  Apple".
        var clean = prefix.Trim('\n', '\r');
        if (clean.Trim(' ', '\t').Length == 0) return null;
        var indent = 0;
        while (indent < clean.Length && clean[indent] == ' ') indent++;
        var typed = clean[indent..];
        if (typed.Length == 0) return null;
        var typedLength = new System.Globalization.StringInfo(typed).LengthInTextElements;
        var folded = typed.ToLowerInvariant();
        foreach (var entry in _entries)
        {
            // The first entry that is longer than the typed text in text elements and starts with
            // it, ignoring case, wins. An exact match is never offered.
            if (new System.Globalization.StringInfo(entry).LengthInTextElements
                > typedLength && entry.ToLowerInvariant().StartsWith(
                folded, StringComparison.Ordinal))
                return new string(' ', indent) + entry;
        }
        return null;
    }

    public void NoteUsed(string text)
    {
        // Moves an existing favorite to the front; text that is not a favorite is ignored.
        if (IsFavorite(text)) Add(text);
    }

    void Persist()
    {
        _storage.Save(_entries);
        Changed?.Invoke();
    }
}
