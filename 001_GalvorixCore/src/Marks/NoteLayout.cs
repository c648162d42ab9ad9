/*
 * Lays out note text inside rectangular boxes by wrapping it to a width, measuring the height, and
 * fitting the box to the page. Lines does the wrapping, Height counts its lines, and every sizing
 * decision rests on Height. Tightened and ForDrag work out how much room the page leaves beside a
 * box or a fixed anchor. They pass that room to Fit, which widens the box first and shrinks the
 * font only after that, building fonts at trial sizes through the fontAt callback.
 */
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Marks;

public static class NoteLayout
{
    public const double WrapInset = 2;
    public const double BoxPadding = 6;
    public const double TextInset = 4;
    public const double MinNoteWidth = 24;
    public const double PageEdgeGap = 2;
    public const double MinFontSize = 4;
    public const double MaxFontSize = 400;
    public const double PlacementWidth = 180;
    public const double NoteSize = 13;

    /// <summary>
    /// Words keep their trailing spaces and are appended while the trimmed line still fits; an
    /// empty paragraph yields an empty line. A word wider than the room is cut into fitting pieces,
    /// each on its own line, and its last piece starts the next line. The room is the box width
    /// less WrapInset per side, never below 1, so a 20-wide box wraps at 16.
    /// </summary>
    public static IReadOnlyList<string> Lines(string text, TextFont font, double boxWidth)
    {
        ArgumentNullException.ThrowIfNull(font);
        var room = Math.Max(1, boxWidth - 2 * WrapInset);
        var lines = new List<string>();
        foreach (var paragraph in Normalize(text).Split('\n'))
        {
            if (paragraph.Length == 0) { lines.Add(""); continue; }
            var current = "";
            foreach (var word in Words(paragraph))
            {
                var candidate = current + word;
                if (Fits(candidate, font, room)) { current = candidate; continue; }
                if (current.Length > 0) { lines.Add(current); current = ""; }
                var remaining = word;
                while (!Fits(remaining, font, room))
                {
                    var cut = LongestFittingPrefix(remaining, font, room);
                    lines.Add(remaining.Substring(0, cut));
                    remaining = remaining.Substring(cut);
                }
                current = remaining;
            }
            lines.Add(current);
        }
        return lines;
    }

    public static string Normalize(string text) => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// Empty text is measured as one space, so it still gets one line; three lines at a pitch of 12
    /// give 3 × 12 + 6 = 42.
    /// </summary>
    public static double Height(string text, TextFont font, double boxWidth)
        => Math.Max(1, Lines(text.Length == 0 ? " " : text, font, boxWidth).Count) * font.Pitch + BoxPadding;

    /// <summary>
    /// Takes the widest unwrapped paragraph, rounds it up and adds TextInset per side, then clamps
    /// the result between MinNoteWidth and maxWidth; a widest paragraph of 50.3 gives 51 + 8 = 59.
    /// </summary>
    public static double NaturalWidth(string text, TextFont font, double maxWidth)
    {
        var width = 0d;
        foreach (var paragraph in Normalize(text.Length == 0 ? " " : text).Split('\n'))
            width = Math.Max(width, font.RectWidth(paragraph));
        return Math.Min(Math.Max(MinNoteWidth, TextFont.Ceil(width) + 2 * TextInset), Math.Max(MinNoteWidth, maxWidth));
    }

    public static RectD PlacementBox(PointD point, TextFont font)
    {
        var height = Height("", font, PlacementWidth);
        // The given point becomes the box's MaxY edge, under a one-line height at PlacementWidth.
        return new(point.X, point.Y - height, PlacementWidth, height);
    }

    /// <summary>
    /// Unless the user sized the box, its width shrinks to the natural width. The room height runs
    /// from the box's MaxY to the page's MinY, so MaxY stays put. The clamps fall back to the
    /// page's MinX or MinY when the box is larger than the page.
    /// </summary>
    public static (RectD Box, double FontSize) Tightened(RectD box, string text, TextFont font, RectD pageBox, bool userSized, Func<double, TextFont> fontAt)
    {
        ArgumentNullException.ThrowIfNull(fontAt);
        var roomWidth = Math.Max(MinNoteWidth, pageBox.MaxX - box.MinX - PageEdgeGap);
        var width = userSized ? box.Width : Math.Min(NaturalWidth(text, font, roomWidth), box.Width);
        var (fittedWidth, height, fittedSize) = Fit(text, font, width, roomWidth, box.MaxY - pageBox.MinY, fontAt);
        var x = box.MinX;
        var y = box.MaxY - height;
        x = Math.Min(Math.Max(x, pageBox.MinX), Math.Max(pageBox.MaxX - fittedWidth, pageBox.MinX));
        y = Math.Min(Math.Max(y, pageBox.MinY), Math.Max(pageBox.MaxY - height, pageBox.MinY));
        return (new(x, y, fittedWidth, height), fittedSize);
    }

    public static (RectD Box, double FontSize) ForDrag(string text, TextFont font, RectD box, RectD anchor, MarkCorner corner, RectD pageBox, Func<double, TextFont> fontAt)
    {
        ArgumentNullException.ThrowIfNull(fontAt);
        // The corner decides which anchor edges stay fixed, and room is measured from those edges
        // to the opposite page sides; any unlisted corner keeps anchor.MaxX and anchor.MinY.
        var (roomWidth, roomHeight) = corner switch
        {
            MarkCorner.BottomRight => (pageBox.MaxX - anchor.MinX - PageEdgeGap, anchor.MaxY - pageBox.MinY),
            MarkCorner.TopRight => (pageBox.MaxX - anchor.MinX - PageEdgeGap, pageBox.MaxY - anchor.MinY),
            MarkCorner.BottomLeft => (anchor.MaxX - pageBox.MinX - PageEdgeGap, anchor.MaxY - pageBox.MinY),
            _ => (anchor.MaxX - pageBox.MinX - PageEdgeGap, pageBox.MaxY - anchor.MinY),
        };
        var (width, height, fittedSize) = Fit(text, font, box.Width, roomWidth, roomHeight, fontAt);
        var rect = corner switch
        {
            MarkCorner.BottomRight => new RectD(anchor.MinX, anchor.MaxY - height, width, height),
            MarkCorner.BottomLeft => new RectD(anchor.MaxX - width, anchor.MaxY - height, width, height),
            MarkCorner.TopRight => new RectD(anchor.MinX, anchor.MinY, width, height),
            _ => new RectD(anchor.MaxX - width, anchor.MinY, width, height),
        };
        return (rect, fittedSize);
    }

    /// <summary>
    /// The square root of the area ratio balances width and height changes; 100×50 resized to
    /// 200×100 gives a ratio of 4 and a scale of 2.
    /// </summary>
    public static double BoxScale(RectD start, RectD end)
    {
        if (start.Width <= 0 || start.Height <= 0) return 1;
        var areaRatio = end.Width / start.Width * (end.Height / start.Height);
        return areaRatio > 0 ? Math.Sqrt(areaRatio) : 1;
    }

    public static double ScaledSize(double startSize, RectD start, RectD end)
        => Math.Min(MaxFontSize, Math.Max(MinFontSize, startSize * BoxScale(start, end)));

    public static double FirstBaselineFromTop(TextFont font) => font.BaselineFromTop;

    /// <summary>
    /// If the text fits at the given width, that width is kept. Otherwise 14 halvings search for
    /// the narrowest width up to the room that fits. If none fits, the full room width is used and
    /// the font size is searched between MinFontSize and the requested size. MinFontSize is never
    /// tested, so the returned height is capped at roomHeight.
    /// </summary>
    private static (double Width, double Height, double Size) Fit(string text, TextFont font, double width, double roomWidth, double roomHeight, Func<double, TextFont> fontAt)
    {
        var roomW = Math.Max(MinNoteWidth, roomWidth);
        var boxWidth = Math.Min(Math.Max(MinNoteWidth, width), roomW);
        var height = Height(text, font, boxWidth);
        if (height <= roomHeight) return (boxWidth, height, font.RequestedSize);
        if (roomW > boxWidth)
        {
            var lo = boxWidth; var hi = roomW;
            for (var i = 0; i < 14; i++)
            {
                var middle = (lo + hi) / 2;
                if (Height(text, font, middle) <= roomHeight) hi = middle; else lo = middle;
            }
            if (Height(text, font, hi) <= roomHeight) return (hi, Height(text, font, hi), font.RequestedSize);
            boxWidth = roomW;
        }
        var small = MinFontSize; var large = Math.Max(MinFontSize, font.RequestedSize);
        for (var i = 0; i < 14; i++)
        {
            var middle = (small + large) / 2;
            if (Height(text, fontAt(middle), boxWidth) <= roomHeight) small = middle; else large = middle;
        }
        var fitted = fontAt(small);
        height = Height(text, fitted, boxWidth);
        return (boxWidth, Math.Min(height, roomHeight), small);
    }

    /// <summary>
    /// Trailing spaces are ignored, and the 1e-9 slack absorbs rounding when a width equals the
    /// room.
    /// </summary>
    private static bool Fits(string s, TextFont font, double room)
        => font.RectWidth(s.TrimEnd(' ')) <= room + 1e-9;

    /// <summary>
    /// Starting at one character guarantees each call cuts something, so the splitting loop in
    /// Lines always makes progress.
    /// </summary>
    private static int LongestFittingPrefix(string s, TextFont font, double room)
    {
        var cut = 1;
        for (var i = 2; i <= s.Length; i++)
        {
            if (char.IsLowSurrogate(s[i - 1]) && i - 1 > 0) continue;
            if (!Fits(s[..i], font, room)) break;
            cut = i;
        }
        // Never strand a high surrogate.
        if (cut < s.Length && char.IsHighSurrogate(s[cut - 1])) cut = Math.Min(s.Length, cut + 1);
        return cut;
    }

    /// <summary>
    /// Joining the pieces rebuilds the paragraph exactly; leading spaces come out as a piece of
    /// their own.
    /// </summary>
    private static IEnumerable<string> Words(string paragraph)
    {
        var index = 0;
        while (index < paragraph.Length)
        {
            var start = index;
            while (index < paragraph.Length && paragraph[index] != ' ') index++;
            while (index < paragraph.Length && paragraph[index] == ' ') index++;
            yield return paragraph[start..index];
        }
    }
}
