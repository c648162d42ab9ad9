using System.Globalization;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Marks;

/// <summary>
/// The block of text named by dragging across a page — the range between two caret
/// positions in the document's reading order, and the visual line segments it covers.
///
/// A caret is a (page, index) position and positions order by page first, so a block
/// can straddle a page turn.
///
/// This type is Core code with no rendering: the caller feeds it the page's text and the
/// pointer's page points, which is what makes it unit-testable.
/// </summary>
public sealed class TextBlockSelection
{
    /// <summary>
    /// The Text tool's resting gesture hints, for pointer and touch devices.
    /// </summary>
    public const string DesktopHint = "Click a word to edit or delete it, or drag across text to select a block.";
    /// <summary>
    /// The touch wording says press and drag because on touch a plain drag may scroll instead of
    /// selecting.
    /// </summary>
    public const string TouchHint = "Tap a word to edit or delete it, or press and drag across text to select a block.";

    /// <summary>The Text tool's status for a tap where no text can be found.</summary>
    public const string NoTextMessage = "No selectable text here — run Make Searchable first.";

    /// <summary>
    /// A pointer travel shorter than this, in page points, still counts as a click on a word rather
    /// than a drag.
    /// </summary>
    public const double DragThreshold = 4d;   // page points

    /// <summary>The number of grapheme clusters a block's title shows.</summary>
    public const int TitleLimit = 60;

    /// <summary>How far, in page points, a glyph's midline may lie from its line's first
    /// ink before it starts a new line.</summary>
    public const double LineTolerance = 3d;

    /// <summary>
    /// Segments must be non-empty, since Anchor reads Segments[^1]; Between returns null before it
    /// would construct an empty block.
    /// </summary>
    private TextBlockSelection(TextPosition start, TextPosition end, IReadOnlyList<TextSegment> segments)
    {
        Start = start;
        End = end;
        Segments = segments;
        // Text is trimmed once the segments are joined, so leading and trailing blanks of the
        // block vanish while inner line breaks stay.
        Text = string.Join("\n", segments.Select(s => s.Text)).Trim();
    }

    /// <summary>The range's endpoints, in reading order.</summary>
    public TextPosition Start { get; }
    public TextPosition End { get; }

    /// <summary>The lines the range covers, in reading order. The block's anchor is the last.</summary>
    public IReadOnlyList<TextSegment> Segments { get; }

    /// <summary>The block's text: its segments' text joined with line breaks and trimmed.</summary>
    public string Text { get; }

    /// <summary>
    /// A block that crosses a page turn always has at least two segments, because LineSegments
    /// closes a line whenever the page changes.
    /// </summary>
    public bool IsSingleLine => Segments.Count == 1;
    public int LineCount => Segments.Count;

    /// <summary>The block's anchor: its last line.</summary>
    public TextSegment Anchor => Segments[^1];

    /// <summary>The list row's title: the block's opening and its line count
    /// (<see cref="TitleFor"/>).</summary>
    public string Title => TitleFor(Text, Segments.Count);

    /// <summary>The display name of an edit scope: a word, a line, or otherwise a block.</summary>
    public static string ScopeName(TextEditScope scope) =>
        scope switch
        {
            TextEditScope.Word => "word",
            TextEditScope.Line => "line",
            _ => "block",
        };

    /// <summary>Is (<paramref name="x"/>, <paramref name="y"/>) on one of this block's
    /// segments, on its page? Each segment is grown by 1.5 points for the test.</summary>
    public bool Contains(int pageIndex, double x, double y) =>
        Segments.Any(s => s.PageIndex == pageIndex && s.Bounds.Inset(-1.5, -1.5).Contains(x, y));

    /// <summary>One cover mark per segment, in reading order, each with a fresh id and the
    /// segment's cover rect (<see cref="TextEditGeometry.CoverRect"/>).</summary>
    public IReadOnlyList<CoverMark> Covers()
        => Segments.Select(s => new CoverMark
        {
            Id = Mark.NewId(),
            PageIndex = s.PageIndex,
            Rect = TextEditGeometry.CoverRect(s.Bounds),
        }).ToList();

    /// <summary>A block's title: its text collapsed to single spaces and capped at
    /// <see cref="TitleLimit"/> grapheme clusters, line count appended for a block of
    /// more than one line.</summary>
    public static string TitleFor(string text, int lines)
    {
        // Splitting on a null separator array splits on any whitespace, so line breaks, tabs and
        // runs of spaces all collapse to single spaces.
        var flat = string.Join(" ", (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The cap counts grapheme clusters, so a cluster is kept or cut whole: a title ends
        // on a complete character, never a lone surrogate or a code point with its
        // combining mark left off.
        var clusters = StringInfo.ParseCombiningCharacters(flat);
        // clusters[TitleLimit] is the start offset of the 61st cluster, so the slice keeps exactly
        // 60 whole clusters; a trailing space is dropped before the ellipsis.
        var shown = clusters.Length <= TitleLimit ? flat : flat[..clusters[TitleLimit]].TrimEnd(' ') + "…";
        var quoted = "“" + shown + "”";
        // A line count of zero or one gives only the quoted text, with no count appended.
        return lines <= 1 ? quoted : $"{quoted} · {lines} lines";
    }

    /// <summary>
    /// The block named by a drag: the reading-order range between the two caret
    /// positions (either direction names the same block) and its visual lines.
    /// </summary>
    /// <param name="pages">The document's pages in page order.</param>
    /// <remarks>
    /// The later caret is exclusive: the block ends at the glyph before it, stepping back
    /// across pages as needed, and an earlier caret past a page's last glyph moves to the
    /// next page's first. Null when a page is out of range or the drag owns no text.
    /// </remarks>
    public static TextBlockSelection? Drag(
        IReadOnlyList<ITextLayer> pages,
        int startPage, PointD start, int endPage, PointD end)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // Either page being out of range yields null rather than throwing, so a stray pointer off
        // the document is simply ignored.
        if (startPage < 0 || startPage >= pages.Count || endPage < 0 || endPage >= pages.Count)
        {
            return null;
        }
        // A glyphless page at either end gives no caret, and the whole drag then names no block.
        if (CaretAt(pages[startPage], start) is not int startIndex ||
            CaretAt(pages[endPage], end) is not int endIndex)
        {
            return null;
        }
        (TextPosition a, TextPosition b) =
            new TextPosition(startPage, startIndex) <= new TextPosition(endPage, endIndex)
                ? (new TextPosition(startPage, startIndex), new TextPosition(endPage, endIndex))
                : (new TextPosition(endPage, endIndex), new TextPosition(startPage, startIndex));

        // Caret boundaries are turned into inclusive glyph positions here, which is the form
        // Between takes.
        var first = a;
        // A caret at or past a page's glyph count moves to index 0 of the next page; an empty page
        // is skipped the same way.
        while (first.Page < pages.Count && first.Index >= pages[first.Page].Glyphs.Count)
        {
            first = new TextPosition(first.Page + 1, 0);
        }
        // The later caret is exclusive. For example, caret 5 becomes glyph 4, and caret 0 steps
        // back to the previous page's last glyph.
        var last = new TextPosition(b.Page, b.Index - 1);
        // A previous page with no glyphs gives index -1, so the loop keeps stepping back; it stops
        // at page -1 if no glyph lies before.
        while (last.Page >= 0 && last.Index < 0)
        {
            last = last.Page - 1 >= 0
                ? new TextPosition(last.Page - 1, pages[last.Page - 1].Glyphs.Count - 1)
                : new TextPosition(-1, -1);
        }
        // first > last means the two carets sat on the same boundary, a zero-width drag, which
        // names no block.
        if (first.Page >= pages.Count || last.Page < 0 || first > last)
        {
            return null;
        }
        return Between(pages, first, last);
    }

    /// <summary>
    /// The caret boundary nearest (<paramref name="point"/>) on one page, as a glyph index:
    /// the boundary before the nearest glyph when the point is left of its box's midline,
    /// otherwise after it. Null on a glyphless page.
    /// </summary>
    public static int? CaretAt(ITextLayer page, PointD point)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (NearestCharacter(page, point) is not int nearest)
        {
            return null;
        }
        // A point exactly on the midline counts as after the glyph.
        return point.X < page.Glyphs[nearest].Box.MidX ? nearest : nearest + 1;
    }

    /// <summary>
    /// The block between two positions: the glyphs from <paramref name="a"/> through
    /// <paramref name="b"/>, inclusive, grouped into visual lines in reading order
    /// (<see cref="LineSegments"/>). The positions may come in either order. Null when the
    /// range holds no visible text.
    /// </summary>
    /// <param name="pages">The document's pages in page order.</param>
    public static TextBlockSelection? Between(
        IReadOnlyList<ITextLayer> pages, TextPosition a, TextPosition b)
    {
        ArgumentNullException.ThrowIfNull(pages);
        (TextPosition start, TextPosition end) = a <= b ? (a, b) : (b, a);
        // Collect the range's glyphs page by page.
        var glyphs = new List<(int Page, TextGlyph Glyph)>();
        // Indices are clamped to each page's bounds, so a position past a page's end or before
        // page 0 just yields fewer glyphs, never an exception.
        for (int pageIndex = Math.Max(0, start.Page); pageIndex <= end.Page && pageIndex < pages.Count; pageIndex++)
        {
            IReadOnlyList<TextGlyph> page = pages[pageIndex].Glyphs;
            int first = pageIndex == start.Page ? start.Index : 0;
            int last = pageIndex == end.Page ? end.Index : page.Count - 1;
            for (int i = Math.Max(0, first); i <= last && i < page.Count; i++)
            {
                glyphs.Add((pageIndex, page[i]));
            }
        }
        IReadOnlyList<TextSegment> segments = LineSegments(glyphs);
        // A range of only whitespace or box-less glyphs produces no segment, and so no block.
        if (segments.Count == 0)
        {
            return null;
        }
        return new TextBlockSelection(start, end, segments);
    }

    /// <summary>
    /// The block re-derived for a pointer that moved on: the character nearest
    /// (<paramref name="click"/>) on (<paramref name="page"/>) becomes the new end when it
    /// lies at or after Start, otherwise the new start with End kept. Null when the page is
    /// out of range or has no character.
    /// </summary>
    /// <param name="pages">The document's pages in page order.</param>
    public TextBlockSelection? Extending(IReadOnlyList<ITextLayer> pages, int page, PointD click)
    {
        ArgumentNullException.ThrowIfNull(pages);
        if (page < 0 || page >= pages.Count || NearestCharacter(pages[page], click) is not int index)
        {
            return null;
        }
        // This is a glyph index, not a caret boundary, so it is included as an endpoint, unlike
        // the exclusive end Drag computes.
        var point = new TextPosition(page, index);
        // When the new point lies before Start, End is kept and the block grows backwards;
        // otherwise Start stays the fixed end.
        return point < Start ? Between(pages, point, End) : Between(pages, Start, point);
    }

    /// <summary>
    /// The character nearest (<paramref name="point"/>) on <paramref name="page"/>, as a
    /// glyph index: the character whose box contains the point when one does, otherwise
    /// the nearest box. Boxes with neither width nor height are not candidates for the
    /// nearest box. Null when the page has no usable glyph.
    /// </summary>
    public static int? NearestCharacter(ITextLayer page, PointD point)
    {
        ArgumentNullException.ThrowIfNull(page);
        IReadOnlyList<TextGlyph> glyphs = page.Glyphs;
        // A containing box wins outright, in glyph order, even when another box's weighted
        // distance would be smaller.
        for (int i = 0; i < glyphs.Count; i++)
        {
            var box = glyphs[i].Box;
            if (!box.IsNull && box.Contains(point.X, point.Y))
            {
                return i;
            }
        }
        int? best = null;
        double bestDistance = double.MaxValue;
        for (int i = 0; i < glyphs.Count; i++)
        {
            var box = glyphs[i].Box;
            // A box with zero width and zero height has no extent to aim at, so it is skipped; a
            // box with only one extent still competes.
            if (box.IsNull || (box.Width <= 0 && box.Height <= 0))
            {
                continue;
            }
            // Weighted gaps: vertical distance counts four times horizontal, so a press
            // beside a line resolves to a character on that line rather than one on the
            // line above or below.
            double horizontal = Math.Max(Math.Max(box.MinX - point.X, 0), point.X - box.MaxX);
            double vertical = Math.Max(Math.Max(box.MinY - point.Y, 0), point.Y - box.MaxY);
            // For example, a point 10 points beside a glyph on its own line scores 10, while one 3
            // points above a glyph scores 12, so the glyph on its own line wins.
            double distance = horizontal + 4 * vertical;
            // A strict comparison means ties keep the earlier glyph in text order.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Whether a pointer sweep from (<paramref name="press"/>) to its latest position
    /// (<paramref name="pointer"/>) reaches any of <paramref name="lines"/>, the sweep taken
    /// as the box between the two points grown by <paramref name="slack"/>.
    /// </summary>
    public static bool DragTouches(IReadOnlyList<RectD> lines, PointD press, PointD pointer, double slack = 2)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // FromEdges accepts the two points in either order, so a drag up or left builds the same
        // swept box.
        var swept = RectD.FromEdges(press.X, press.Y, pointer.X, pointer.Y).Inset(-slack, -slack);
        return lines.Any(l => !l.IsNull && l.Intersects(swept));
    }

    /// <summary>
    /// Whether a page carries any selectable text: a non-blank glyph with a box.
    /// </summary>
    public static bool PageHasText(ITextLayer page)
        => page.Glyphs.Any(g => !string.IsNullOrWhiteSpace(g.Text) && !g.Box.IsNull);

    /// <summary>
    /// Visual lines from glyphs in text order: a change of page ends a line, and so does a
    /// non-blank glyph whose midline lies more than <see cref="LineTolerance"/> from the
    /// line's first ink. Glyphs without a box are skipped; each line becomes one segment
    /// (blank lines yield none).
    /// </summary>
    public static IReadOnlyList<TextSegment> LineSegments(IReadOnlyList<(int Page, TextGlyph Glyph)> glyphsInTextOrder)
    {
        ArgumentNullException.ThrowIfNull(glyphsInTextOrder);
        var segments = new List<TextSegment>();
        var line = new List<TextGlyph>();
        int linePage = -1;
        double? anchor = null;
        void Close()
        {
            if (line.Count > 0 && Segment(linePage, line) is TextSegment segment)
            {
                segments.Add(segment);
            }
            line.Clear();
            anchor = null;
        }
        foreach ((int page, TextGlyph glyph) in glyphsInTextOrder)
        {
            if (glyph.Box.IsNull)
            {
                continue;
            }
            bool blank = string.IsNullOrWhiteSpace(glyph.Text);
            // Closing on a page change keeps every segment on one page, which Contains and Covers
            // rely on.
            if (page != linePage)
            {
                Close();
                linePage = page;
            }
            else if (!blank && anchor is double y && Math.Abs(glyph.Box.MidY - y) > LineTolerance)
            {
                Close();
            }
            // The line's anchor is its first non-blank glyph, so leading spaces do not fix the
            // line's height.
            if (!blank && anchor == null)
            {
                anchor = glyph.Box.MidY;
            }
            line.Add(glyph);
        }
        Close();
        return segments;
    }

    /// <summary>
    /// One line's segment: the union of its glyph boxes from the first to the last non-blank
    /// glyph, and its text. Runs of whitespace glyphs become one space, and a space is also
    /// inserted where the gap after the previous glyph is wider than 0.15 of the font size.
    /// Null for a blank line or a box under half a point in either direction.
    /// </summary>
    private static TextSegment? Segment(int page, List<TextGlyph> glyphs)
    {
        // Blank glyphs at either end are left out of both the box and the text, so a segment's
        // bounds hug its ink.
        int first = glyphs.FindIndex(g => !string.IsNullOrWhiteSpace(g.Text));
        int last = glyphs.FindLastIndex(g => !string.IsNullOrWhiteSpace(g.Text));
        if (first < 0)
        {
            return null;
        }
        var union = RectD.Null;
        var text = new System.Text.StringBuilder();
        TextGlyph? previous = null;
        for (int i = first; i <= last; i++)
        {
            var glyph = glyphs[i];
            union = union.Union(glyph.Box);
            if (string.IsNullOrWhiteSpace(glyph.Text))
            {
                if (text.Length > 0 && text[^1] != ' ')
                {
                    text.Append(' ');
                }
                previous = glyph;
                continue;
            }
            // The gap is measured from the previous glyph, blank or not. The Math.Max with 1
            // floors the font size, so a zero size still needs a gap over 0.15 points.
            if (previous is TextGlyph gap && text.Length > 0 && text[^1] != ' ' &&
                glyph.Box.MinX - gap.Box.MaxX > 0.15 * Math.Max(Math.Max(gap.FontSize, glyph.FontSize), 1))
            {
                // A visibly wide gap after the previous glyph reads as a word break.
                text.Append(' ');
            }
            text.Append(glyph.Text);
            previous = glyph;
        }
        // A sliver under half a point on either side gives no segment, so it cannot be selected or
        // covered.
        if (union.Width < 0.5 || union.Height < 0.5)
        {
            return null;
        }
        return new TextSegment(page, union, text.ToString());
    }
}
