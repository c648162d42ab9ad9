using System;

namespace GALVORIX.ViewModels;

/// <summary>
/// Decides when a search that found nothing may raise the no-results notice on its own (without
/// the user pressing Enter). Once a notice was shown for a query, typing on from it with the same
/// options only narrows a search that already found nothing, so those queries stay quiet until
/// <see cref="Reset"/> (the find text is cleared, Find closes, or the document's text changes).
/// </summary>
public sealed class NoResultsNoticePolicy
{
    private string? _text;
    private bool _caseSensitive;
    private bool _wholeWord;

    /// <summary>Records the query a notice was just shown for.</summary>
    public void Remember(string text, bool caseSensitive, bool wholeWord)
    {
        _text = text;
        _caseSensitive = caseSensitive;
        _wholeWord = wholeWord;
    }

    /// <summary>True unless the query extends (or repeats) the last query a notice was shown for,
    /// under the same options.</summary>
    public bool ShouldAutoPresent(string text, bool caseSensitive, bool wholeWord)
    {
        if (_text is null || caseSensitive != _caseSensitive || wholeWord != _wholeWord) return true;
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return !(text ?? "").StartsWith(_text, comparison);
    }

    public void Reset() => _text = null;
}
