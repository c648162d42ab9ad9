/*
 * Computes where a cover goes over existing page text and where replacement text sits, and orders
 * positions within extracted text. The cover is the covered rectangle padded by CoverPadding. Both
 * ReplacementRect overloads start from that padded area and cap the width at the room left before
 * the page's right edge.
 */
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Marks;

public static class TextEditGeometry
{
    public const double CoverPadding = 1.5;

    public static RectD CoverRect(RectD covered) => covered.Inset(-CoverPadding, -CoverPadding);

    /// <summary>
    /// The width is the larger of the cover width (covered.Width + 3, both paddings) and the text
    /// width plus insets. It is then capped at the room, which is never below 8.
    /// </summary>
    public static RectD ReplacementRect(string text, RectD covered, RectD pageBox, TextFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        var textWidth = font.RectWidth(text ?? "");
        var x = covered.MinX - CoverPadding;
        var roomWidth = Math.Max(8, pageBox.MaxX - x - NoteLayout.PageEdgeGap);
        var width = Math.Min(Math.Max(covered.Width + 3, textWidth + 2 * NoteLayout.WrapInset + 4), roomWidth);
        return new(x, covered.MinY - CoverPadding, width, covered.Height + 3);
    }

    /// <summary>
    /// The left edge sits WrapInset left of the origin, MaxY lies at origin.Y + BaselineFromTop,
    /// and the height reaches at least down to the cover's MinY. ReplacementOrigin reverses this,
    /// so feeding the returned box back to it gives the same origin.
    /// </summary>
    public static RectD ReplacementRect(string text, RectD covered, RectD pageBox, TextFont font, PointD origin)
    {
        ArgumentNullException.ThrowIfNull(font);
        text ??= "";
        var cover = CoverRect(covered);
        var x = origin.X - NoteLayout.WrapInset;
        var roomWidth = Math.Max(8, pageBox.MaxX - x - NoteLayout.PageEdgeGap);
        var width = Math.Min(Math.Max(cover.MaxX - x, font.RectWidth(text) + 2 * NoteLayout.WrapInset + 4), roomWidth);
        var baseline = origin.Y + font.BaselineFromTop;
        var height = Math.Max(baseline - cover.MinY, NoteLayout.Height(text, font, width));
        return new(x, baseline - height, width, height);
    }

    public static PointD ReplacementOrigin(RectD box, TextFont font)
    {
        ArgumentNullException.ThrowIfNull(font);
        return new(box.MinX + NoteLayout.WrapInset, box.MaxY - font.BaselineFromTop);
    }

    public static string NewPairId() => Guid.NewGuid().ToString().ToUpperInvariant();
}

public readonly record struct TextPosition(int Page, int Index) : IComparable<TextPosition>
{
    /// <summary>
    /// Positions sort by page first, then by index within the page.
    /// </summary>
    public int CompareTo(TextPosition other) => Page == other.Page ? Index.CompareTo(other.Index) : Page.CompareTo(other.Page);

    public static bool operator <(TextPosition a, TextPosition b) => a.CompareTo(b) < 0;
    public static bool operator >(TextPosition a, TextPosition b) => a.CompareTo(b) > 0;
    public static bool operator <=(TextPosition a, TextPosition b) => a.CompareTo(b) <= 0;
    public static bool operator >=(TextPosition a, TextPosition b) => a.CompareTo(b) >= 0;
}

public sealed record TextSegment(int PageIndex, RectD Bounds, string Text);
