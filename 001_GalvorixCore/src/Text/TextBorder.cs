using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using Galvorix.Core.Shapes;

namespace Galvorix.Core.Text;

/// <summary>
/// The border under a text box: a stroke colour and an outer width. Ink is
/// normalised through <see cref="ShapeInk"/> and the width is clamped by
/// <see cref="ShapeStyleCatalog"/>, the same rules the drawing tools use.
/// </summary>
public sealed record TextBorder(string Ink, double Weight)
{
    /// <summary>The fresh border: black ink at the fresh weight.</summary>
    public static TextBorder Fresh { get; } = new(FreshInk, FreshWeight);

    public const string FreshInk = "#000000";
    public const double FreshWeight = 1d;   // 1pt

    // The two properties re-normalise uniformly: the synthesized copy-constructor
    // carries the backing fields across, so a `with` expression must not exempt this
    // declared property from the init-normalisation the constructor performed.
    public string Ink { get => _ink; init => _ink = NormalizeInk(value); }
    public double Weight { get => _weight; init => _weight = ShapeStyleCatalog.ClampedWeight(value); }

    /// <summary>
    /// These initialisers normalise the primary-constructor arguments; the init accessors above
    /// cover `with` copies, so both paths give the same normalised ink and clamped weight.
    /// </summary>
    private readonly string _ink = NormalizeInk(Ink);
    private readonly double _weight = ShapeStyleCatalog.ClampedWeight(Weight);

    /// <summary>
    /// A null ink falls back to the fresh black ink.
    /// </summary>
    public static TextBorder Create(string? ink, double weight) =>
        new(ink ?? FreshInk, weight);

    /// <summary>
    /// Falls back to black when the normalised ink does not parse.
    /// </summary>
    public Rgb24 Rgb => Rgb24.Parse(Ink) ?? Rgb24.Black;

    /// <summary>The border's encoded form, as <see cref="TextBorderCodec.Encode"/> writes it.</summary>
    public string Key => TextBorderCodec.Encode(this);

    public TextBorder WithInk(string ink) => this with { Ink = ink };
    public TextBorder WithWeight(double weight) => this with { Weight = weight };

    /// <summary>
    /// Weights within a hundredth count as equal because the codec writes only hundredths, so a
    /// border and its decoded copy compare equal.
    /// </summary>
    public bool Equals(TextBorder? other) =>
        other is not null
        && string.Equals(Ink, other.Ink, StringComparison.Ordinal)
        // the codec's own hundredth — round trips agree, so Equals agrees with it
        && Math.Abs(Weight - other.Weight) < 0.01;

    /// <summary>
    /// Only Ink feeds the hash: the tolerant weight comparison is not transitive, so a weight-based
    /// hash could split borders that Equals treats as equal.
    /// </summary>
    public override int GetHashCode() => System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Ink);

    public override string ToString() => Key;

    private static string NormalizeInk(string ink) =>
        ShapeInk.Normalized(ink) ?? FreshInk;

}

/// <summary>
/// How an inked border round-trips through text: the ink and the weight, the weight
/// written to the hundredth.
/// </summary>
public static class TextBorderCodec
{
    /// <summary>
    /// <c>#rrggbb|weight</c> — the ink and width joined by <c>|</c>, which cannot
    /// occur in a hex ink.
    /// </summary>
    public static string Encode(TextBorder border)
    {
        ArgumentNullException.ThrowIfNull(border);
        return border.Ink + "|" + WeightString(border.Weight);
    }

    /// <summary>An integral weight is a number with no tail, a fractional one at most two places.</summary>
    public static string WeightString(double weight)
    {
        // Rounded to the hundredth, so what is written is what decodes back.
        double rounded = Math.Round(weight * 100d, MidpointRounding.AwayFromZero);
        // Example: 1.5 rounds to 150, which is not a multiple of 100, so "1.50" is trimmed to
        // "1.5"; 2 becomes 200 and is written as "2". Trailing zeros are trimmed only on this
        // fractional branch, so "10" keeps its zero.
        return rounded % 100d == 0d
            ? ((long)(rounded / 100d)).ToString(CultureInfo.InvariantCulture)
            : (rounded / 100d).ToString("0.00", CultureInfo.InvariantCulture).TrimEnd('0');
    }

    /// <summary>The inked border a <see cref="Encode"/> string names; null for anything else.</summary>
    public static TextBorder? Decode(string? raw)
    {
        if (raw is null)
        {
            return null;
        }
        // The first pipe splits the string; any later pipe stays in the weight text and makes its
        // parse fail.
        int pipe = raw.IndexOf('|');
        if (pipe < 0)
        {
            return null;        // every borderless string ever written lands exactly here
        }
        string ink = TrimSpaces(raw[..pipe]);
        string rest = TrimSpaces(raw[(pipe + 1)..]);
        // A strict 7: only the full #rrggbb form is accepted.
        if (ink.Length != 7 || ink[0] != '#' || !ink[1..].All(Uri.IsHexDigit))
        {
            return null;
        }
        if (rest.Length == 0
            || !double.TryParse(rest,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out double weight)
            || !double.IsFinite(weight) || weight <= 0d)
        {
            return null;        // zero, negative and non-finite sizes are not borders
        }
        // The constructor still clamps the weight, so a decoded positive weight outside the
        // catalogue's range comes back clamped.
        return new TextBorder(ink, weight);
    }

    /// <summary>Trims spaces and tabs from both ends.</summary>
    internal static string TrimSpaces(string s)
    {
        int a = 0, b = s.Length;
        while (a < b && IsSpace(s[a])) a++;
        while (b > a && IsSpace(s[b - 1])) b--;
        return s[a..b];
    }

    private static bool IsSpace(char c) =>
        c is ' ' or '\t' || char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
}

/// <summary>
/// The border's own rectangle, built from the line rectangles of the laid-out text.
/// </summary>
public static class TextBorderGeometry
{
    /// <summary>Half a band, above and below.</summary>
    public const double PaddingPerBand = 0.5;
    /// <summary>Two frame edges closer than this are the same.</summary>
    public const double Tolerance = 0.01;

    private const double PdfTextInset = 2d;
    private const double WidthSlack = 3d;
    private const double BoxPadding = 6d;

    /// <summary>
    /// A line's text band — the line rectangle inset horizontally by the text inset and
    /// width slack, and vertically by the glyph rise on each side.
    /// </summary>
    public static RectD Band(RectD lineRect)
    {
        // Example: a line rectangle from x 0 to 100 gives a band from 2 to 95. The Max keeps the
        // band at least one point wide on very short lines.
        double left = lineRect.MinX + PdfTextInset,
               right = Math.Max(left + 1d, lineRect.MaxX - PdfTextInset - WidthSlack);
        const double GlyphRisePointsPerSide = 3d;
        // Example: y 0 to 20 gives a band from 3 to 17. A line shorter than 6pt collapses to zero
        // height rather than inverting.
        double bottom = lineRect.MinY + GlyphRisePointsPerSide,
               top = Math.Max(bottom, lineRect.MaxY - GlyphRisePointsPerSide);
        return RectD.FromEdges(left, bottom, right, top);
    }

    public static double Padding(double bandHeight) => Math.Max(0d, bandHeight) * PaddingPerBand;

    /// <summary>The border's frame — the union of every line's band, padded on every side by half the first band's height plus the stroke's weight.</summary>
    public static RectD Frame(IEnumerable<RectD> lineRects, double weight)
    {
        ArgumentNullException.ThrowIfNull(lineRects);
        RectD geometry = RectD.Null;
        RectD? first = null;
        foreach (var rect in lineRects)
        {
            var band = Band(rect);
            first ??= band;
            geometry = geometry.Union(band);
        }
        // With no lines there is nothing to frame, and the null rectangle stands for that case.
        if (first is null)
        {
            return RectD.Null;
        }
        // Padding follows the first band only. Example: a 14pt band with weight 1 pads by 7 + 1 =
        // 8 on every side, and the negative inset grows the rectangle.
        double padding = Padding(first.Value.Height) + ShapeStyleCatalog.ClampedWeight(weight);
        return geometry.Inset(-padding, -padding);
    }

    /// <summary>The frame around <paramref name="lines"/>' own lane rectangles when the box has a width; the plain <see cref="Frame"/> band rectangles when it does not.</summary>
    public static RectD Frame(
        IEnumerable<(int Index, RectD Rect)> lines, TextLaneSpec lanes, bool widthSet, double weight)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(lanes);
        if (!widthSet)
        {
            return Frame(lines.Select(l => l.Rect), weight);
        }
        RectD geometry = RectD.Null;
        RectD? first = null;
        foreach (var (index, rect) in lines)
        {
            var band = Band(rect);
            first ??= band;
            // With a set width, each band is widened to its own lane, so the frame spans the lanes
            // and not just the glyphs.
            geometry = geometry.Union(TextBoxAlignmentLayout.LaneBox(band, lanes.Lane(index)));
        }
        if (first is null)
        {
            return RectD.Null;
        }
        double padding = Padding(first.Value.Height) + ShapeStyleCatalog.ClampedWeight(weight);
        return geometry.Inset(-padding, -padding);
    }

    /// <summary>
    /// The stroke itself — the frame deflated by <c>weight / 2</c>, so its outer edge
    /// is the frame and its inner edge stays clear of the glyphs.
    /// </summary>
    public static RectD StrokeRect(RectD frame, double weight)
    {
        // Example: a 2pt weight insets by 1, so a stroke centred on this rectangle puts its outer
        // edge exactly on the frame.
        double inset = ShapeStyleCatalog.ClampedWeight(weight) / 2d;
        return frame.Inset(inset, inset);
    }

    /// <summary>
    /// The border's frame for the box's live text, from the editor layout's lines,
    /// lanes and width. Null when there is no border, no text yet, or the frame is empty.
    /// </summary>
    public static RectD? LiveFrame(TextEditorLayout layout, TextBorder? border)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (border is null || layout.Lines.Count == 0)
        {
            return null;
        }
        var lineRects = layout.Lines.Select(l =>
            (l.Band, Galvorix.Core.Pdf.PlacedTextBuilder.LineRect(l, layout.Font)));
        var frame = Frame(lineRects, layout.Lanes, layout.WidthSet, border.Weight);
        // A null union becomes null here, so callers have one "nothing to draw" value.
        return frame.IsNull ? null : frame;
    }

    /// <summary>Whether two frames are the same rectangle to the codec's own hundredth.</summary>
    public static bool Same(RectD a, RectD b) =>
        Math.Abs(a.MinX - b.MinX) < Tolerance
        && Math.Abs(a.MinY - b.MinY) < Tolerance
        && Math.Abs(a.MaxX - b.MaxX) < Tolerance
        && Math.Abs(a.MaxY - b.MaxY) < Tolerance;
}

/// <summary>
/// The text bar's own remembered border — the bar reads its starting value from here
/// and writes every applied ink and weight back.
/// </summary>
public sealed class TextBorderDefaults
{
    public const string InkKey = "galvorix.textBorder.ink";
    public const string WeightKey = "galvorix.textBorder.weight";

    public TextBorderDefaults(IPreferenceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    private readonly IPreferenceStore _store;

    public TextBorder Border
    {
        get
        {
            string? stored = _store.GetString(InkKey);
            string? ink = ShapeInk.Normalized(stored) ?? TextBorder.FreshInk;
            double weight = TextBorder.FreshWeight;
            // A stored weight that is missing, unparsable or outside 0.5–12 falls back to the
            // fresh 1pt weight; the ink falls back the same way.
            if (double.TryParse(_store.GetString(WeightKey),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
                && double.IsFinite(w) && w >= ShapeStyleCatalog.MinimumWeight && w <= ShapeStyleCatalog.MaximumWeight)
            {
                weight = w;
            }
            return new TextBorder(ink, weight);
        }
    }

    /// <summary>Remembers a border ink or border weight change; any other change writes nothing.</summary>
    public void Remember(TextStyleChange change)
    {
        if (change is TextStyleChange.BorderInk ink)
        {
            RememberInk(ink.Hex);
        }
        else if (change is TextStyleChange.BorderWeight weight)
        {
            RememberWeight(weight.Points);
        }
    }

    public void RememberInk(string? ink)
    {
        string? normalized = ShapeInk.Normalized(ink);
        // An ink that does not normalise writes nothing, so the previously remembered ink stays.
        if (normalized is not null)
        {
            _store.SetString(InkKey, normalized);
        }
    }

    public void RememberWeight(double weight)
    {
        // The "R" format writes a string that parses back to the same double.
        _store.SetString(WeightKey,
            ShapeStyleCatalog.ClampedWeight(weight).ToString("R", CultureInfo.InvariantCulture));
    }
}

/// <summary>The bar's own strings, kept out of its control code so the discipline is testable.</summary>
public static class TextBorderBar
{
    public static IReadOnlyList<TextInk.Swatch> Swatches => TextInk.Swatches;
    public const string Title = "Border";
    public const string Tooltip = "Border around the text box";
    public const string CustomColorTooltip = "Custom border color";
    public const string WeightTooltip = "Border weight";
    public const string ThinnerTooltip = "Thinner border";
    public const string ThickerTooltip = "Thicker border";

    /// <summary>The size the bar reserves in two rows, and in one.</summary>
    public static SizeD ReservedSize { get; } = new SizeD(680, 112);
    public static SizeD ReservedSizeOneRow { get; } = new SizeD(680, 76);

    /// <summary>The swatch's own menu label.</summary>
    public static string SwatchName(TextInk.Swatch swatch)
    {
        ArgumentNullException.ThrowIfNull(swatch);
        // Example: a swatch named "Red" is labelled "Red border".
        return swatch.Name + " border";
    }

    /// <summary>Which of <see cref="Swatches"/> the live border colour matches; null when none do.</summary>
    public static int? CurrentSwatch(TextBorder? border)
    {
        if (border is null)
        {
            return null;
        }
        for (int i = 0; i < TextInk.Swatches.Count; i++)
        {
            // This is an exact ordinal match against the normalised ink, so a swatch matches only
            // when its Hex is written in that same form.
            if (string.Equals(TextInk.Swatches[i].Hex, border.Ink, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return null;
    }

    /// <summary>The menu ladder, with the live weight inserted if it is custom.</summary>
    public static IReadOnlyList<double> MenuWeights(double current)
    {
        var values = ShapeStyleCatalog.Weights.ToList();
        // A non-finite or already-listed weight is not added, so the ladder never gains a
        // duplicate. The sort keeps the inserted value in ascending order.
        if (double.IsFinite(current) && !ShapeStyleCatalog.IsListedWeight(current))
        {
            values.Add(current);
            values.Sort();
        }
        return values;
    }

    public static string WeightTitle(double weight) => ShapeStyleCatalog.WeightTitle(weight);

    /// <summary>The adjacent ladder point; null when there is none.</summary>
    public static double? StepWeight(double weight, bool up) =>
        ShapeStyleCatalog.StepWeight(weight, up);
}

/// <summary>
/// One laid-out line's box on the editor's sheet: its band, its lane, the band's
/// bottom, where the text and the box end, the glyph height and where the text starts.
/// </summary>
public sealed record EditorLineBox(
    int Band,
    TextLane Lane,
    double BandBottom,
    double TextEndX,
    double BoxEndX,
    double GlyphHeight,
    double TextStartX)
{
    /// <summary>
    /// The line's glyph rectangle, from the lane's start to the box's end, at least
    /// one point wide.
    /// </summary>
    public RectD GlyphBox =>
        new(Lane.StartX, BandBottom, Math.Max(1, BoxEndX - Lane.StartX), GlyphHeight);
}
