using System.Globalization;
using Galvorix.Core.Color;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Pdf;

/// <summary>A placed text group's committed style tuple: the face (empty = system
/// default), the size in points, and the ink as a hex string. Two tuples are the
/// same style unless the face, size, or ink differ. The ink string is normalised
/// on construction.
/// </summary>
public sealed record PlacedTextStyle
{
    /// <summary>
    /// The face is normalised before storage, so every system-default spelling becomes the empty
    /// string and compares equal under Equals.
    /// </summary>
    public PlacedTextStyle(string face, double size, string ink)
    {
        Face = MacFaces.IsSystemName(face) ? "" : face;
        Size = size;
        // An ink that fails to normalise falls back to black rather than throwing, so a tuple
        // always carries a usable ink string.
        Ink = TextInk.Normalize(ink) ?? "#000000";
    }

    /// <summary>Stored face name — empty string means the system default.</summary>
    public string Face { get; init; }

    public double Size { get; init; }

    /// <summary>Normalised "#RRGGBB" hex string.</summary>
    public string Ink { get; init; }

    public bool IsSystem => Face.Length == 0;

    /// <summary>The face string to stash on the member's font token; the system
    /// default is written as ".AppleSystemUIFont".</summary>
    public string StoredFace => IsSystem ? ".AppleSystemUIFont" : Face;

    /// <summary>
    /// Black is the fallback when the stored ink cannot be parsed, matching the constructor's
    /// default.
    /// </summary>
    public Rgb24 Color => Rgb24.Parse(Ink) ?? Rgb24.Black;

    public PlacedTextStyle WithFace(string face) => new(face, Size, Ink);

    public PlacedTextStyle WithSize(double size) => new(Face, size, Ink);

    public PlacedTextStyle WithInk(string ink) => new(Face, Size, ink);

    /// <summary>The stored face and the size key, joined by '|'.</summary>
    public string FontKey => StoredFace + "|" + SizeKey(Size);

    /// <summary>Whole sizes print without decimals, others with two.</summary>
    public static string SizeKey(double size)
        => size == Math.Round(size)
            ? ((long)size).ToString(CultureInfo.InvariantCulture)
            : size.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Inverse of <see cref="FontKey"/>. Malformed keys and sizes outside
    /// 1..400 return null.
    /// </summary>
    public static (string Face, double Size)? ParseFontKey(string? key)
    {
        // A null or bar-less key is treated as malformed and gives null rather than throwing.
        if (key is null) return null;
        int bar = key.IndexOf('|');
        if (bar < 0) return null;
        // Only the text after the first bar is parsed as the size; everything before it is the
        // face.
        if (!double.TryParse(key.AsSpan(bar + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double size))
            return null;
        // NaN, infinities and sizes outside 1..400 are rejected, so a parsed key never yields an
        // unusable size.
        if (!double.IsFinite(size) || size is < 1 or > 400) return null;
        string face = key[..bar];
        // The face is normalised the same way the constructor does, so a round trip through
        // FontKey returns "" for the system default.
        return (MacFaces.IsSystemName(face) ? "" : face, size);
    }

    /// <summary>Sizes within 0.01pt of each other are equal; face and ink are exact.
    /// </summary>
    public bool Equals(PlacedTextStyle? other)
        => other is not null
            && Face == other.Face
            && Math.Abs(Size - other.Size) < 0.01
            && Ink == other.Ink;

    /// <remarks>Size is rounded to two decimals before hashing.</remarks>
    public override int GetHashCode() => HashCode.Combine(Face, Math.Round(Size, 2), Ink);

    /// <summary>
    /// The default style for a new group is the system face at 13pt in black.
    /// </summary>
    public static PlacedTextStyle Fresh { get; } = new("", 13, "#000000");
}

/// <summary>One painted line of a group: its layout line index, its cached text,
/// and its annotation rect.
/// </summary>
public sealed record PlacedTextMember(int Line, string Contents, RectD Rect);

/// <summary>A placed text group — the tool's unit of selection, editing, and movement.
///
/// <para>The group has one style (face, size, ink), one lane geometry, one
/// alignment and an optional border, shared by every member line.</para>
///
/// <para><b>Identity</b> is an uppercase GUID string, or an id carrying the
/// <see cref="LegacyIdPrefix"/> for groups without a stamped identity.</para>
/// </summary>
public sealed record PlacedTextGroup
{
    public required int PageIndex { get; init; }

    /// <summary>Uppercase GUID string, or a "legacy:" prefixed id.</summary>
    public required string Id { get; init; }

    /// <summary>The id of the group this one was derived from, if any.</summary>
    public string? SourceId { get; init; }

    /// <summary>\n-joined overall text of the group.</summary>
    public required string Text { get; init; }

    public required PlacedTextStyle Style { get; init; }

    public required TextLaneSpec Lanes { get; init; }

    /// <summary>The group's painted lines.</summary>
    public required IReadOnlyList<PlacedTextMember> Members { get; init; }

    /// <summary>True when the group keeps its existing appearance.</summary>
    public bool KeepsAppearance { get; init; }

    /// <summary>The group's one border, or null.</summary>
    public TextBorder? Border { get; init; }

    public TextBoxAlignment Alignment { get; init; }

    /// <summary>True when the lanes carry an authored width.</summary>
    public bool WidthSet { get; init; }

    /// <summary>A new GUID in its dashed form, uppercased.</summary>
    public static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();

    /// <summary>True when the id carries the <see cref="LegacyIdPrefix"/>.</summary>
    public bool IsLegacy => Id.StartsWith(LegacyIdPrefix, StringComparison.Ordinal);

    public const string LegacyIdPrefix = "legacy:";

    /// <summary>Union of the members' rects.
    /// </summary>
    public RectD Bounds => Members.Aggregate(RectD.Null, static (acc, m) => acc.Union(m.Rect));

    /// <summary>The group's border frame around the member rects, or null when
    /// there is no border, no member, or the frame is empty.
    /// </summary>
    public RectD? BorderFrame
    {
        get
        {
            // A group with no border or no members has no frame, so callers can test for null
            // alone.
            if (Border is null || Members.Count == 0) return null;
            var frame = TextBorderGeometry.Frame(
                Members.Select(m => (m.Line, m.Rect)), Lanes, WidthSet, Border.Weight);
            // An empty frame is reported as null rather than as a degenerate rect.
            return frame.IsNull ? null : frame;
        }
    }

    /// <summary>The group with a new border. Setting a border on a legacy group
    /// <b>mints a new id</b> and keeps the old one as the source id.</summary>
    public PlacedTextGroup WithBorder(TextBorder? border)
    {
        // An unchanged border returns the same instance, so even a legacy group keeps its id.
        if (Equals(Border, border)) return this;
        // Only adding a border to a legacy group mints an id; clearing a border keeps the legacy
        // id.
        if (border is not null && IsLegacy)
            return this with { Border = border, Id = NewId(), SourceId = Id };
        return this with { Border = border };
    }

    /// <summary>Every lane and member rect offset by (dx, dy) — the whole group moves.
    /// </summary>
    public PlacedTextGroup Translated(double dx, double dy) => this with
    {
        Lanes = Lanes.Shift(dx, dy),
        Members = Members.Select(m => m with { Rect = m.Rect.Offset(dx, dy) }).ToList(),
    };
}

/// <summary>Group construction: lays the text out over the group's lanes and turns
/// each laid-out line into a member with its rect.
/// </summary>
public static class PlacedTextBuilder
{
    /// <summary>Text inset from the rect's left edge, in pt.</summary>
    public const double TextInset = 2;

    /// <summary>Extra rect width on the right, in pt.</summary>
    public const double WidthSlack = 3;

    /// <summary>Padding around a group rect, in pt.
    /// </summary>
    public const double BoxPadding = 6;

    /// <summary>Rect of a laid-out line: width is the line's rect width plus both
    /// insets and the slack; height is the font pitch plus 6.</summary>
    public static RectD LineRect(LaidOutLine line, TextFont font)
        => LineRect(line.StartX, line.BottomY, line.RectWidth,
            font.Pitch, font.BaselineInset, font.BaselineFromTop);

    /// <summary>Scalar overload: start X and width already chosen.</summary>
    public static RectD LineRect(double startX, double bandBottom, double rectWidth,
        double fontPitch, double baselineInset, double baselineFromTop)
    {
        // The top is the band bottom raised by the baseline inset and the baseline distance from
        // the top.
        double top = bandBottom + baselineInset + baselineFromTop;
        // For example, a 15pt pitch gives a rect 21pt tall.
        double height = fontPitch + 6;

        // A 100pt line starting at x=50 gives a rect from x=48 that is 107pt wide: 2 + 100 + 2 +
        // 3.
        return new RectD(startX - TextInset, top - height,
            rectWidth + TextInset + TextInset + WidthSlack, height);
    }

    /// <summary>The glyph origin for <paramref name="rect"/>: the inset left edge
    /// and the baseline below the rect's top.</summary>
    public static (double X, double Y) GlyphOrigin(RectD rect, TextFont font)
        => (rect.MinX + TextInset, rect.MaxY - font.BaselineFromTop);

    /// <summary>Where glyphs of a line may end inside <paramref name="rect"/>.</summary>
    public static double TextEndX(RectD rect) => rect.MaxX - TextInset - WidthSlack;

    /// <summary>Lays <paramref name="text"/> out over the lanes and builds the group.
    /// An unresolved face falls back to the catalog's system face.</summary>
    public static PlacedTextGroup Build(int pageIndex, string id, string text,
        PlacedTextStyle style, TextLaneSpec lanes, RectD pageBounds,
        FontCatalog catalog, TextBoxAlignment alignment, bool widthSet,
        string? sourceId = null, TextBorder? border = null)
    {
        var face = catalog.Resolve(style.Face);
        // The style's face is cleared with the fallback, so the committed style names the face
        // that was actually used.
        if (face is null) { face = catalog.System; style = style.WithFace(""); }
        var font = new TextFont(face, style.Size);

        var laid = LaneTextLayout.Layout(text, font, lanes, pageBounds, alignment, widthSet);

        return new PlacedTextGroup
        {
            PageIndex = pageIndex,
            Id = id,
            SourceId = sourceId,
            Text = text,
            Style = style,
            Lanes = lanes,
            Members = laid.Select(l => new PlacedTextMember(l.Band, l.Text, LineRect(l, font))).ToList(),
            KeepsAppearance = false,
            Border = border,
            Alignment = alignment,
            WidthSet = widthSet,
        };
    }

    /// <summary>Rebuilds an existing group with new text, style and lanes. A legacy
    /// group gets a new id and keeps its old id as the source id.
    /// </summary>
    public static PlacedTextGroup Relayout(PlacedTextGroup group, string text,
        PlacedTextStyle style, TextLaneSpec lanes, RectD pageBounds, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(group);
        // A legacy id is replaced and becomes the source id; a stamped id keeps both its id and
        // its existing source id.
        var (id, source) = group.IsLegacy ? (PlacedTextGroup.NewId(), (string?)group.Id) : (group.Id, group.SourceId);
        return Build(group.PageIndex, id, text, style, lanes, pageBounds, catalog,
            group.Alignment, group.WidthSet, source, group.Border);
    }

    /// <summary>Realign one group's lines within its lanes, keeping text, style and
    /// lanes unchanged.
    /// </summary>
    public static PlacedTextGroup Realigned(PlacedTextGroup group,
        TextBoxAlignment alignment, RectD pageBounds, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(group);
        // The same instance is returned when nothing changes, which avoids a relayout and, for
        // legacy groups, a fresh id.
        if (group.Alignment == alignment) return group;
        // The alignment is set before Relayout, because Build reads it from the group that is
        // passed in.
        return Relayout(group with { Alignment = alignment },
            group.Text, group.Style, group.Lanes, pageBounds, catalog);
    }

    /// <summary>Left alignment with the lanes' lines aligned left.</summary>
    public static PlacedTextGroup AlignedLinesLeft(PlacedTextGroup group,
        RectD pageBounds, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(group);
        return Relayout(group with { Alignment = TextBoxAlignment.Left },
            group.Text, group.Style, group.Lanes.AlignLinesLeft(), pageBounds, catalog);
    }

    /// <summary>
    /// For example, "\r\n  a \t\n\n" becomes "  a"; leading spaces on a line are kept, and blank
    /// lines between text lines survive.
    /// </summary>
    public static string CommitTrim(string text)
    {
        // Trim trailing spaces and tabs per line, then strip leading / trailing empty lines.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n').Select(l => l.TrimEnd(' ', '\t')).ToList();
        while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // The result always uses \n line breaks, whatever breaks the input used.
        return string.Join("\n", lines);
    }
}
