using Galvorix.Core.Geometry;

namespace Galvorix.Core.Forms;

/// <summary>A row of text on a page.</summary>
/// <remarks>
/// Glyphs in a row are ordered left to right and space-separated. Reading order
/// across rows is not inferred: a column of figures is three rows, not one
/// paragraph.
/// </remarks>
public sealed record TextLine(string Text, RectD Bounds, IReadOnlyList<TextGlyph> Glyphs);

/// <summary>
/// The geometric reading of a <see cref="TextLayer"/>: the lines a rectangle
/// covers and the line under a point. Pure.
/// </summary>
public static class TextLayerQueries
{
    /// <summary>
    /// The vertical slack, in points, within which two glyphs count as being on
    /// one line. Small: it absorbs baseline and font differences, not a previous
    /// line.
    /// </summary>
    public const double LineTolerance = 3;

    /// <summary>
    /// How large a gap opened by nothing but spacing between two glyphs must be,
    /// relative to character size, to count as a space. Justified text runs
    /// unequal gaps; a word boundary is reliably larger than those.
    /// </summary>
    public const double WordGapShare = 0.15;

    /// <summary>
    /// The lines whose glyphs' centers lie inside the rectangle's half-open box.
    /// </summary>
    public static IReadOnlyList<TextLine> LinesIn(this ITextLayer text, RectD rect)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A null rectangle covers nothing.
        if (rect.IsNull) return [];

        var inside = new List<TextGlyph>();
        foreach (var g in text.Glyphs)
        {
            // Glyphs with no box or no text have no position to test and no text to add.
            if (g.Box.IsNull || string.IsNullOrEmpty(g.Text)) continue;
            var (cx, cy) = (g.Box.MidX, g.Box.MidY);
            // Half-open bounds: a glyph whose center lies on a shared edge falls in only one of
            // two adjoining rectangles.
            if (cx >= rect.MinX && cx < rect.MaxX && cy >= rect.MinY && cy < rect.MaxY)
                inside.Add(g);
        }
        return Group(inside);
    }

    /// <summary>The lines of the rectangle, joined the way find-on-page matches them.</summary>
    public static string TextIn(this ITextLayer text, RectD rect) =>
        string.Join("\n", text.LinesIn(rect).Select(l => l.Text));

    /// <summary>The line whose bounds cover the point, if any; the closest by center when several do.</summary>
    public static TextLine LineAt(this ITextLayer text, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(text);

        TextLine best = null;
        // Each call groups the whole page again. Nothing is cached between calls.
        foreach (var line in Group(text.Glyphs.Where(g => !g.Box.IsNull && !string.IsNullOrEmpty(g.Text)).ToList()))
        {
            if (!line.Bounds.Contains(x, y)) continue;
            // Line bounds can overlap where a descender reaches into the next line. The nearer
            // center wins, and on a tie the earlier, higher line stays.
            if (best is null || Math.Abs(line.Bounds.MidY - y) < Math.Abs(best.Bounds.MidY - y))
                best = line;
        }
        return best;
    }

    /// <summary>
    /// Lines are bands of glyphs whose centers lie within the tolerance of the
    /// band's first glyph, top to bottom. Left to right within a line. The
    /// tolerance is measured between glyph *centers*, because ascenders and
    /// descenders make boxes ragged on one line and a descender can overlap the
    /// next line's caps band.
    /// </summary>
    private static IReadOnlyList<TextLine> Group(List<TextGlyph> glyphs)
    {
        if (glyphs.Count == 0) return [];

        // Top to bottom, because PDF y grows upward.
        var byHeight = glyphs.OrderByDescending(g => g.Box.MidY).ToList();
        var lines = new List<TextLine>();

        for (int i = 0; i < byHeight.Count;)
        {
            double anchor = byHeight[i].Box.MidY;
            int j = i + 1;
            // Every glyph is measured against the band's first glyph, not the one before it. A
            // slow drift down the page therefore cannot chain one line into the next. With anchor
            // 700, glyphs at 698 and 697 join, and one at 696.9 starts a new line.
            while (j < byHeight.Count && anchor - byHeight[j].Box.MidY <= LineTolerance)
                j++;

            lines.Add(MakeLine(byHeight.GetRange(i, j - i)));
            i = j;
        }
        return lines;
    }

    private static TextLine MakeLine(List<TextGlyph> glyphs)
    {
        // Horizontal order, then a space wherever the check finds one is due.
        var ordered = glyphs.OrderBy(g => g.Box.MinX).ToList();

        var text = new System.Text.StringBuilder();
        var bounds = RectD.Null;

        // A whitespace glyph leaves a pending space; otherwise a gap wider than
        // the share of the font size opens one.
        bool pendingSpace = false;
        TextGlyph? previous = null;

        foreach (var g in ordered)
        {
            // Whitespace glyphs still widen the bounds, so a trailing space counts toward the
            // line's box.
            bounds = bounds.Union(g.Box);
            if (string.IsNullOrWhiteSpace(g.Text))
            {
                // A space before any text is dropped, so lines never begin with one. Repeated
                // whitespace glyphs leave only one pending space.
                if (text.Length > 0) pendingSpace = true;
                previous = g;
                continue;
            }

            if (text.Length > 0)
            {
                bool gap = previous is { } p
                    && g.Box.MinX - p.Box.MaxX > WordGapShare * Math.Max(Math.Max(p.FontSize, g.FontSize), 1);
                if (pendingSpace || gap) text.Append(' ');
            }
            text.Append(g.Text);
            pendingSpace = false;
            previous = g;
        }

        // Glyphs keeps every glyph, whitespace included, in left-to-right order.
        return new TextLine(text.ToString(), bounds, ordered);
    }
}
