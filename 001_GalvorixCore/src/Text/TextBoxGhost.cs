/*
 * Fits the first line of a ghost suffix into an available width, measuring with a width function
 * the caller supplies. Visible returns that line whole when it has no line break and fits.
 * Otherwise it tries each prefix with an ellipsis added, first the WordPrefixes and then the
 * CharacterPrefixes, both longest first. If none fits, it returns the bare ellipsis whatever its
 * width.
 */
namespace Galvorix.Core.Text;

public static class TextBoxGhost
{
    public const string Ellipsis = "…";

    public static (string Text, double Width) Visible(
        string suffix, Func<string, double> width, double available)
    {
        // A non-finite width is treated as unlimited, so an infinite or NaN width still lets the
        // full text fit.
        var fits = double.IsFinite(available) ? available : double.MaxValue;
        var newline = suffix.IndexOfAny(['\n', '\r']);
        var display = newline < 0 ? suffix : suffix[..newline];
        // When the suffix contains a line break, the untruncated form is never offered, so the
        // cut-off line always ends with an ellipsis.
        if (newline < 0)
        {
            var full = width(display);
            if (full <= fits) return (display, full);
        }
        foreach (var candidate in
            WordPrefixes(display).Concat(CharacterPrefixes(display)))
        {
            var text = candidate + Ellipsis;
            var advance = width(text);
            if (advance <= fits) return (text, advance);
        }
        return (Ellipsis, width(Ellipsis));
    }

    public static IReadOnlyList<string> WordPrefixes(string text)
    {
        var cuts = new List<int>();
        for (var i = 0; i < text.Length; i++)
        {
            // A cut falls just after the last character of each word, so "ab cd" yields "ab cd"
            // and then "ab".
            var atEnd = i + 1 == text.Length || char.IsWhiteSpace(text[i + 1]);
            if (!char.IsWhiteSpace(text[i]) && atEnd) cuts.Add(i + 1);
        }
        cuts.Reverse();
        return cuts.Select(c => text[..c]).ToList();
    }

    public static IReadOnlyList<string> CharacterPrefixes(string text)
    {
        var result = new List<string>();
        for (var end = text.Length; end > 0; end--)
        {
            // A prefix ending on a high surrogate is skipped so that a surrogate pair is never
            // split; a prefix ending in whitespace is also skipped.
            if (char.IsHighSurrogate(text[end - 1])) continue;
            var prefix = text[..end];
            if (char.IsWhiteSpace(prefix[^1])) continue;
            result.Add(prefix);
        }
        return result;
    }
}
