using Galvorix.Core.Geometry;

namespace Galvorix.Core.Text;

/// <summary>Encode/decode rules for a text box's horizontal alignment value and its width-set advisory.
/// Decoding is total: a missing or unrecognized value decodes to <see cref="TextBoxAlignment.Left"/>, which
/// is never stamped (see <see cref="Encode"/>). Values are matched exactly but ASCII-case-insensitively after
/// <see cref="TextBorderCodec.TrimSpaces"/>.</summary>
public static class TextBoxAlignmentCodec
{
    /// <summary>The token for <see cref="TextBoxAlignment.Center"/>. The empty / absent value means 'left'.</summary>
    public const string CenterValue = "center";

    /// <summary>The token for <see cref="TextBoxAlignment.Right"/>.</summary>
    public const string RightValue = "right";

    /// <summary>The name of <see cref="TextBoxAlignment.Left"/> (never stamped; what <see cref="Name"/> reports).</summary>
    public const string LeftValue = "left";

    /// <summary>The width-set advisory value ('1' = the width was deliberately set).</summary>
    public const string WidthSetValue = "1";

    /// <summary>Canonical token for <paramref name="alignment"/>, or <see langword="null"/> for
    /// <see cref="TextBoxAlignment.Left"/>.</summary>
    public static string? Encode(TextBoxAlignment alignment) => alignment switch
    {
        TextBoxAlignment.Center => CenterValue,
        TextBoxAlignment.Right => RightValue,
        _ => null,
    };

    /// <summary>The name of <paramref name="alignment"/>: its <see cref="Encode"/> token, or
    /// <see cref="LeftValue"/> for Left.</summary>
    public static string Name(TextBoxAlignment alignment) => Encode(alignment) ?? LeftValue;

    /// <summary>Decoded <see cref="TextBoxAlignment"/> of <paramref name="raw"/> (trimmed, one
    /// ASCII-case-insensitive exact compare); a missing or unrecognized value decodes to
    /// <see cref="TextBoxAlignment.Left"/>.</summary>
    public static TextBoxAlignment Decode(string? raw)
    {
        if (raw is null) return TextBoxAlignment.Left;
        // Trim, then an ASCII-case-insensitive exact compare, so 'Center'/'CENTER' still select Center;
        // an unknown word decodes to Left.
        var trimmed = TextBorderCodec.TrimSpaces(raw);
        // Both tokens are all lowercase, which EqualsIgnoringAsciiCase needs because it lowers
        // only its first argument.
        if (EqualsIgnoringAsciiCase(trimmed, CenterValue)) return TextBoxAlignment.Center;
        if (EqualsIgnoringAsciiCase(trimmed, RightValue)) return TextBoxAlignment.Right;
        return TextBoxAlignment.Left;
    }

    /// <summary><see cref="WidthSetValue"/> for an explicitly set width, otherwise <see langword="null"/>.</summary>
    public static string? EncodeWidthSet(bool widthSet) => widthSet ? WidthSetValue : null;

    /// <summary>The width-set advisory: exactly the <see cref="WidthSetValue"/> token is true.</summary>
    public static bool DecodeWidthSet(string? raw) => raw == WidthSetValue;

    /// <summary>Ordinal ASCII-case-insensitive equality against an all-lowercase token without allocating a
    /// lowered copy.</summary>
    private static bool EqualsIgnoringAsciiCase(string a, string lowerWord)
    {
        if (a.Length != lowerWord.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            char c = a[i];
            // Only ASCII A–Z are folded, so the result does not depend on culture, for example the
            // Turkish dotted and dotless I.
            if (c is >= 'A' and <= 'Z') c = (char)(c + 32);
            if (c != lowerWord[i]) return false;
        }
        return true;
    }
}

/// <summary>The alignment geometry shared by the renderer and the canvas chrome: given each drawn line's lane,
/// unrounded advance, the alignment mode and the width-set advisory, the start <c>X</c> of every line.
///
/// <para>All drawn lines share one target edge; an aligned line is shifted rightwards from its lane origin
/// towards it, so no line ever starts left of its own lane origin.</para></summary>
public static class TextBoxAlignmentLayout
{
    /// <summary>Float slack below which a line is treated as already reaching its target (no shift).</summary>
    private const double NoSlack = 1e-9;

    /// <summary>The widest drawn line's advance edge (<c>StartX(band) + advance</c>);
    /// <see langword="null"/> when there are no lines.</summary>
    public static double? BlockEnd(IReadOnlyList<(int Band, double Advance)> lines, TextLaneSpec lanes)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(lanes);
        double? end = null;
        foreach ((int band, double advance) in lines)
        {
            double raw = lanes.Lane(band).StartX + advance;
            // The widest line sets one shared edge for the whole block, so unequal lines centre or
            // right-align against each other rather than against their lanes.
            if (end is null || raw > end.Value) end = raw;
        }
        return end;
    }

    /// <summary>The target <c>EndX</c> for the line at <paramref name="band"/>: the lane's own <c>EndX</c> when the
    /// width was deliberately set, otherwise <paramref name="blockEnd"/> clamped into the lane. Without a
    /// <paramref name="blockEnd"/> the lane's <c>StartX</c> is returned.</summary>
    public static double AlignEnd(int band, TextLaneSpec lanes, double? blockEnd, bool widthSet)
    {
        ArgumentNullException.ThrowIfNull(lanes);
        TextLane lane = lanes.Lane(band);
        // A width that was deliberately set aligns to the lane's full extent, whatever the text
        // length.
        if (widthSet) return lane.EndX;
        if (blockEnd is not { } raw) return lane.StartX;
        // The clamp keeps the target inside the lane: in a narrower lane, the block's edge is
        // capped at that lane's EndX.
        return Math.Max(lane.StartX, Math.Min(lane.EndX, raw));
    }

    /// <summary>The shifted start <c>X</c> for one line: the lane origin when the box is left-aligned or the line
    /// already reaches its target <paramref name="alignEnd"/>; otherwise shifted rightwards by the remaining slack
    /// (all of it for Right, half of it for Center).</summary>
    public static double StartX(TextBoxAlignment alignment, double laneStart, double alignEnd, double advance)
    {
        if (alignment == TextBoxAlignment.Left) return laneStart;
        double slack = alignEnd - laneStart - advance;
        // The negated comparison also returns the lane origin for NaN slack, as well as for zero
        // or negative slack, so a line is never moved left.
        if (!(slack > NoSlack)) return laneStart;
        return alignment == TextBoxAlignment.Center
            ? laneStart + slack / 2d
            : laneStart + slack;
    }

    /// <summary>The per-drawn-line start <c>X</c>, in drawn order: <see cref="StartX"/> of each line against its
    /// <see cref="AlignEnd"/>.</summary>
    public static IReadOnlyList<double> StartXs(IReadOnlyList<(int Band, double Advance)> lines, TextLaneSpec lanes,
                                                TextBoxAlignment alignment, bool widthSet)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(lanes);
        var starts = new double[lines.Count];
        double? blockEnd = BlockEnd(lines, lanes);
        for (int i = 0; i < lines.Count; i++)
        {
            (int band, double advance) = lines[i];
            double laneStart = lanes.Lane(band).StartX;
            starts[i] = StartX(alignment, laneStart, AlignEnd(band, lanes, blockEnd, widthSet), advance);
        }
        return starts;
    }

    /// <summary>The caret's <c>X</c> on line <paramref name="band"/>, from its lane's start and its target
    /// edge.</summary>
    public static double CaretX(int band, IReadOnlyList<(int Band, double Advance)> lines, TextLaneSpec lanes,
                                TextBoxAlignment alignment, bool widthSet)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(lanes);
        // Only the start and the target edge are used; the line's own advance does not affect the
        // caret X.
        return CaretX(alignment, lanes.Lane(band).StartX,
            AlignEnd(band, lanes, BlockEnd(lines, lanes), widthSet));
    }

    /// <summary>The caret's <c>X</c> for a line with a resolved target edge: the lane start for Left, the midpoint
    /// for Center and the target edge for Right.</summary>
    public static double CaretX(TextBoxAlignment alignment, double laneStart, double alignEnd) =>
        alignment switch
        {
            TextBoxAlignment.Center => (laneStart + alignEnd) / 2d,
            TextBoxAlignment.Right => alignEnd,
            _ => laneStart,
        };

    /// <summary><see langword="true"/> for <see cref="TextBoxAlignment.Left"/> only.</summary>
    public static bool OffersFavorites(TextBoxAlignment alignment) => alignment == TextBoxAlignment.Left;

    /// <summary>The lane's horizontal extent united with <paramref name="band"/>, over the band's vertical
    /// extent.</summary>
    public static RectD LaneBox(RectD band, TextLane lane) => RectD.FromEdges(
        Math.Min(lane.StartX, band.MinX), band.MinY,
        Math.Max(lane.EndX, band.MaxX), band.MaxY);
}
