using System.Globalization;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Text;

/// <summary>One laid-out text line: the substring of the source text it covers (trailing whitespace removed),
/// the start <see cref="StartX"/> of its run, its rounded advance <see cref="Width"/>, its rounded painted width
/// <see cref="RectWidth"/>, its band position <see cref="BottomY"/>, the index of the first character it covers
/// (<see cref="CharStart"/>) and its unrounded advance <see cref="Advance"/>.</summary>
/// <param name="Band">0-based lane index, top of block downwards.</param>
/// <param name="Text">The line's text, trailing whitespace removed.</param>
/// <param name="StartX">The line's run origin: the lane's <c>StartX</c> under left alignment, otherwise the
/// start given by <see cref="TextBoxAlignmentLayout.StartXs"/>.</param>
/// <param name="Width">The advance rounded up, at least 1.</param>
/// <param name="RectWidth">The font's painted width of the line rounded up, at least 1.</param>
/// <param name="BottomY">The band's Y position as given by the lane spec.</param>
/// <param name="CharStart">Index of the first character this line covers (indexes the source text).</param>
/// <param name="Advance">The unrounded advance of the line's text (<see cref="Width"/> is its rounding).</param>
public sealed record LaidOutLine(
    int Band, string Text, double StartX, double Width, double RectWidth, double BottomY, int CharStart, double Advance)
{
    /// <summary>The line's painting baseline in <paramref name="font"/>'s metrics.</summary>
    public double Baseline(TextFont font) => BottomY + font.BaselineInset;
}

/// <summary>One source fragment of a laid-out line: the half-open UTF-16 range <c>[CharStart, CharEnd)</c>, its
/// lane and whether it ended on a source line break rather than a soft (width-driven) wrap.</summary>
public readonly record struct LineFragment(int Band, int CharStart, int CharEnd, bool HardBreak);

/// <summary>
/// Places wrapped lane text: line text with its source range, run origin, widths and band positions. Widths
/// come from the supplied <see cref="TextFont"/>'s shaping and measuring. The number of lines is bounded by the
/// (≤ 400) resolved band count.
/// </summary>
public static class LaneTextLayout
{
    /// <summary>The lane-layout maximum number of bands.</summary>
    public const int MaxBands = 400;

    /// <summary>The number of bands <paramref name="spec"/> provides in <paramref name="page"/> at
    /// <paramref name="pitch"/>: at least 1 and at most <see cref="MaxBands"/>; 1 when the count is not finite.</summary>
    public static int BandCount(TextLaneSpec spec, double pitch, RectD page)
    {
        // The pitch is added so that the first band itself counts: for example, a first bottom at
        // 700, a page floor at 0 and a pitch of 14 give floor(714 / 14) = 51 bands.
        double raw = (spec.FirstBottomY + pitch - page.MinY) / pitch;
        // A zero pitch or NaN edges make the ratio infinite or NaN, and casting that to int is not
        // meaningful, so a single band is returned instead.
        if (!double.IsFinite(raw)) return 1;
        return Math.Max(1, Math.Min(MaxBands, (int)Math.Floor(raw)));
    }

    /// <summary>
    /// The wrapped fragments of <paramref name="text"/>, in reading order, at most one per available band: a
    /// fragment per soft wrap and per source paragraph. Text that needs more bands than are available is cut
    /// off; an empty paragraph still takes its own band.
    /// </summary>
    public static IReadOnlyList<LineFragment> Fragments(string text, TextFont font, TextLaneSpec spec, RectD page)
    {
        double pitch = spec.ResolvedPitch(font);
        int bands = BandCount(spec, pitch, page);
        var fragments = new List<LineFragment>();
        if (text.Length == 0) return fragments;

        // Per-char advances: each shaped cluster's advance, attributed to the cluster's first char.
        var advances = new double[text.Length];
        // ci walks the source in UTF-16 units, so each cluster's advance lands on its first char
        // and the later chars of a cluster keep 0.
        int ci = 0;
        foreach (ShapedGlyph g in font.Shape(text))
        {
            advances[ci] = g.Advance;
            ci += g.Text.Length;
        }

        int band = 0;
        int start = 0;
        // The `<=` lets a start placed just past a trailing break reach the empty-paragraph
        // branch, which then stops without adding a row.
        while (start <= text.Length && band < bands)
        {
            int nl = text.IndexOf('\n', start);
            bool hard = nl >= 0;
            int paraEnd = hard ? nl : text.Length;

            // A blank line between two breaks gets a zero-length hard fragment, so its band is
            // still consumed and later paragraphs keep their vertical position.
            if (start == paraEnd)
            {
                // An empty paragraph: its row is just the break that follows it. Text ending in `\n` opens no
                // further row.
                if (hard) fragments.Add(new LineFragment(band++, start, start, HardBreak: true));
                start = paraEnd + 1;
                if (hard) continue;
                break;
            }

            int i = start;
            while (i < paraEnd && band < bands)
            {
                // Each band may have its own lane width, and a negative width is treated as 0,
                // which still lets BreakLine take one character per band.
                double bandAdvance = Math.Max(0d, spec.Lane(band).Width);
                int end = BreakLine(text, advances, i, paraEnd, bandAdvance);
                bool hardEnd = end >= paraEnd;
                // Only the last fragment of a paragraph that ends at a `\n` is marked hard; a soft
                // wrap and the final unterminated paragraph are not.
                fragments.Add(new LineFragment(band++, i, end, HardBreak: hardEnd && hard));
                i = end;
            }
            // Without a following `\n` this was the last paragraph; continuing would look for a
            // break past the end of the text.
            if (!hard) break;
            start = paraEnd + 1;
        }
        return fragments;
    }

    /// <summary>
    /// The drawn lines of <paramref name="text"/> in <paramref name="spec"/>, in reading order: each of the
    /// <see cref="Fragments"/> with trailing whitespace removed (lines left empty are dropped), placed at the lane
    /// origin – or, for a non-left <paramref name="alignment"/>, at the start given by
    /// <see cref="TextBoxAlignmentLayout.StartXs"/> – with widths measured by <paramref name="font"/>.
    /// </summary>
    public static IReadOnlyList<LaidOutLine> Layout(string text, TextFont font, TextLaneSpec spec, RectD page,
                                                    TextBoxAlignment alignment,
                                                    bool widthSet)
    {
        var lines = new List<LaidOutLine>();
        double pitch = spec.ResolvedPitch(font);

        foreach (LineFragment f in Fragments(text, font, spec, page))
        {
            // Trimming happens after breaking, so the spaces that made a break opportunity are not
            // measured or drawn, but CharStart still indexes the untrimmed source.
            string line = TrimTrailingWhitespace(text.Substring(f.CharStart, f.CharEnd - f.CharStart));
            // A fragment made only of whitespace, or an empty paragraph, still uses its band but
            // produces no drawn line, so band numbers may skip.
            if (line.Length == 0) continue;

            double advance = font.Width(line);
            // Width and RectWidth are rounded up to at least 1 so that a glyph with zero advance
            // still has a visible box, while alignment uses the unrounded Advance.
            double width = Math.Max(1, TextFont.Ceil(advance));
            double rectWidth = Math.Max(1, TextFont.Ceil(font.RectWidth(line)));
            lines.Add(new LaidOutLine(f.Band, line, spec.Lane(f.Band).StartX, width, rectWidth, spec.BottomY(f.Band, pitch), f.CharStart, advance));
        }

        // Left alignment keeps the lane origins set above, so StartXs is computed only for Center
        // and Right.
        if (alignment == TextBoxAlignment.Left || lines.Count == 0) return lines;
        IReadOnlyList<double> starts = TextBoxAlignmentLayout.StartXs(
            lines.Select(l => (l.Band, l.Advance)).ToList(), spec, alignment, widthSet);
        return lines.Select((l, i) => l with { StartX = starts[i] }).ToList();
    }

    /// <summary>
    /// Removes a line's trailing whitespace.
    /// </summary>
    private static string TrimTrailingWhitespace(string s)
    {
        int e = s.Length;
        while (e > 0 && char.IsWhiteSpace(s[e - 1])) e--;
        return s.Substring(0, e);
    }

    /// <summary>
    /// The exclusive end index of the line starting at <paramref name="start"/> (inside a paragraph ending at
    /// <paramref name="paraEnd"/>) against lane width <paramref name="laneWidth"/>: greedy, breaking at the last
    /// break opportunity that fit, or before the first character that does not fit when there is none. At least
    /// one character is always taken.
    ///
    /// <para><b>Break opportunities</b>: after a run of spaces, before and after an ideographic character, and
    /// after a `-` between two letters.</para>
    /// </summary>
    private static int BreakLine(string text, double[] advances, int start, int paraEnd, double laneWidth)
    {
        // The tolerance stops rounding error in summed advances from pushing an exact fit onto the
        // next line.
        const double eps = 1e-6;

        double width = 0;
        int lastBreak = -1, i = start;
        while (i < paraEnd)
        {
            char ch = text[i];
            // One character, or a surrogate pair whose advance is carried by its first char.
            int len = char.IsHighSurrogate(ch) && i + 1 < paraEnd && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
            double adv = advances[i];

            if (IsSpace(ch))
            {
                width += adv;
                i += len;
                // Spaces past the lane edge are still taken into the line, so a break never leaves
                // leading spaces on the next line; they are trimmed from the drawn text later.
                while (i < paraEnd && IsSpace(text[i])) { width += advances[i]; i++; }
                lastBreak = i;
                continue;
            }
            // The break is recorded before the width check, so a character that overflows can
            // still break right in front of itself.
            if (i > start && (IsIdeographic(text, i) || IsIdeographic(text, i - 1) || HyphenBreakBefore(text, i)))
            {
                lastBreak = i;
            }
            // The `i > start` guard makes sure at least one character is always taken, so a band
            // narrower than any glyph still advances.
            if (width + adv > laneWidth + eps && i > start)
            {
                // When there is no break opportunity the word is split at the first character that
                // overflows.
                return lastBreak > start ? lastBreak : i;
            }
            width += adv;
            i += len;
        }
        return paraEnd;
    }

    /// <summary>
    /// Whether <paramref name="c"/> is break-opportunity whitespace: tab, space, NBSP, U+3000 ideographic space,
    /// or any other whitespace character except LF and CR.
    /// </summary>
    private static bool IsSpace(char c) =>
        c is '\t' or ' ' or '\u00A0' or '\u3000' ||
        (c != '\n' && char.IsWhiteSpace(c) && c != '\r');

    /// <summary>
    /// Whether a break may go before index <paramref name="i"/> because it follows a `-` between two letters.
    /// </summary>
    private static bool HyphenBreakBefore(string text, int i) =>
        i >= 2 && text[i - 1] == '-' && char.IsLetter(text[i - 2]) && char.IsLetter(text[i]);

    /// <summary>
    /// Whether <paramref name="text"/>'s character at index <paramref name="i"/> (or the surrogate pair it
    /// starts) is an ideographic/syllabic character that permits a break on either side: CJK Unified
    /// Ideographs and Extension A, CJK Compatibility Ideographs, the supplementary ideographic plane,
    /// Hangul Syllables, or Hiragana/Katakana.
    /// </summary>
    private static bool IsIdeographic(string text, int i)
    {
        if (i < 0 || i >= text.Length) return false;
        // A lone high surrogate is tested as its own code unit, which falls outside every range
        // below.
        int cp = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
            ? char.ConvertToUtf32(text[i], text[i + 1])
            : text[i];
        return cp is (>= 0x4E00 and <= 0x9FFF)
            or (>= 0x3400 and <= 0x4DBF)
            or (>= 0xF900 and <= 0xFAFF)
            or (>= 0x20000 and <= 0x2FFFF)
            or (>= 0xAC00 and <= 0xD7AF)
            or (>= 0x3040 and <= 0x30FF);
    }

    /// <summary>
    /// The highlight rectangle for a line painted in top-left (y-down) space: the painted rectangle
    /// <paramref name="painted"/>, vertically unioned with the font's rounded-up ascender above and descender below
    /// the baseline <paramref name="baselineYDown"/>.
    /// </summary>
    public static RectD HighlightRect(RectD painted, double baselineYDown, TextFont font)
    {
        // Ascender and descender are rounded up before the union so the highlight always covers
        // the full line height, even over a short glyph run.
        double minY = Math.Min(painted.MinY, baselineYDown - TextFont.Ceil(font.Ascender));
        double maxY = Math.Max(painted.MaxY, baselineYDown + TextFont.Ceil(-font.Descender));
        // The height is clamped at 0 so an inverted painted rectangle cannot give a negative
        // height.
        return new RectD(painted.MinX, minY, painted.Width, Math.Max(0, maxY - minY));
    }

    /// <summary>The invariant-culture decimal text of <paramref name="v"/>.</summary>
    internal static string Invariant(double v) => v.ToString(CultureInfo.InvariantCulture);
}
