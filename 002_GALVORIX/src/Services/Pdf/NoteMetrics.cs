using System.Text;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Given the note text and its font size (as a fraction of page height), computes the box the
/// note must occupy so the wrapped text fits: greedy word-wrap against the page width, widest
/// line plus padding for the width, line count times line height plus padding for the height.
/// </summary>
public static class NoteMetrics
{
    /// <summary>Measures the note layout. When <paramref name="extraLineWidthPt"/> is given, each
    /// line's width is the larger of the NotoText width and that callback's width (e.g. a
    /// WPF-measured width); a callback fault or a 0 result keeps the core width.</summary>
    public static NoteBox Measure(string? text, double fontFraction, double pageWidthPt, double pageHeightPt, Func<string, double, double>? extraLineWidthPt = null)
    {
        try
        {
            // A page of 1 pt or less in either dimension gives the fixed fallback box instead of a
            // division by a near-zero size.
            if (pageWidthPt <= 1 || pageHeightPt <= 1)
            {
                return Fallback(text, fontFraction);
            }
            // A fraction of zero or less falls back to a default of about 1/88 of the page height;
            // on a 792 pt page that comes to 9 pt before clamping.
            double size = TextEditGeometry.ClampNoteFontFraction(fontFraction <= 0 ? 0.011363636363636364 : fontFraction, pageHeightPt);
            double fontSizePt = size * pageHeightPt;
            double padPt = 2.0;
            // Wrap ceiling: the page width minus padding on both sides, never below one font size.
            double measureCeiling = Math.Max(fontSizePt, pageWidthPt - (2.0 * padPt));
            var lines = WrapLines(text, fontSizePt, measureCeiling);
            double maxLineWidthPt = 0;
            foreach (var line in lines)
            {
                double w = NotoText.MeasureLineWidthPt(line, fontSizePt);
                if (extraLineWidthPt is not null)
                {
                    // Wrapping uses only the NotoText width, so a wider callback width can make
                    // the box wider than measureCeiling.
                    try { w = Math.Max(w, extraLineWidthPt(line, fontSizePt)); } catch { /* keep the core width */ }
                }
                maxLineWidthPt = Math.Max(maxLineWidthPt, w);
            }
            var (_, _, lineH) = NotoText.SansLineMetricsPt(fontSizePt);
            double boxWidthPt = maxLineWidthPt + (2.0 * padPt);
            double boxHeightPt = (2.0 * padPt) + (lines.Count * lineH);
            // Clamped to the page, so text that overflows the page gives a fraction of 1.0 rather
            // than more.
            double widthFraction = Math.Clamp(boxWidthPt / pageWidthPt, 0.0, 1.0);
            double heightFraction = Math.Clamp(boxHeightPt / pageHeightPt, 0.0, 1.0);
            string displayText = string.Join("\n", lines);
            return new NoteBox(widthFraction, heightFraction, size, displayText, lines);
        }
        catch
        {
            return Fallback(text, fontFraction);
        }
    }

    private static NoteBox Fallback(string? text, double fontFraction)
    {
        double size = fontFraction <= 0 ? 0.011363636363636364 : fontFraction;
        // The fallback box joins every line onto one line, turning each break into a space.
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', ' ').Replace('\n', ' ');
        var lines = new List<string> { normalized };
        return new NoteBox(0.32, 0.12, size, normalized, lines);
    }

    /// <summary>Greedy word-wrap: hard line breaks are kept, and words are added to a line until
    /// its measured width would exceed <paramref name="ceilingPt"/>.</summary>
    public static List<string> WrapLines(string? text, double sizePt, double ceilingPt)
    {
        var lines = new List<string>();
        foreach (string paragraph in (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (paragraph.Length == 0)
            {
                lines.Add(string.Empty);
                continue;
            }
            var current = new StringBuilder();
            // Splitting on single spaces keeps runs of spaces as empty words, so the spacing
            // survives in the output.
            foreach (string word in paragraph.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current.ToString() + " " + word;
                // A single word wider than the ceiling is never split; it sits on its own line and
                // overflows.
                if (current.Length > 0 && NotoText.MeasureLineWidthPt(candidate, sizePt) > ceilingPt)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                    current.Append(word);
                }
                else
                {
                    current.Clear();
                    current.Append(candidate);
                }
            }
            lines.Add(current.ToString());
        }
        // Split always returns at least one element, so this branch never runs on the shown
        // inputs.
        if (lines.Count == 0) lines.Add(string.Empty);
        return lines;
    }

    public readonly record struct NoteBox(double WidthFraction, double HeightFraction, double FontFraction, string DisplayText, IReadOnlyList<string> Lines);
}
