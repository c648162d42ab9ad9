using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using Galvorix.Core.Shapes;

namespace Galvorix.Core.Pictures;

/// <summary>
///     A picture's own rectangular frame border: a plain stroke (ink, width) on its
///     frame rectangle, capped so a heavy weight on a tiny picture stays inside the frame's
///     own half-extent. The bake computes it from this model alone.
/// </summary>
public sealed record PictureBorder
{
    /// <summary>The fresh picture's border ink: black.</summary>
    public const string FreshInk = "#000000";

    private readonly double _weight;
    private readonly string _ink;

    /// <summary>
    ///     Creates the border, normalizing <paramref name="Ink" /> into the catalog's own
    ///     grammar (falling back to the fresh black ink when it is no colour at all) and
    ///     clamping <paramref name="Weight" /> to the catalog's render range.
    /// </summary>
    public PictureBorder(string Ink, double Weight)
    {
        _ink = NormalizeInk(Ink);
        _weight = ShapeStyleCatalog.ClampedWeight(Weight);
    }

    /// <summary>The picture's own default border (black, 2 pt).</summary>
    public static PictureBorder Fresh { get; } = new("#000000", 2);

    /// <summary>
    ///     Creates a border, a missing ink being plain black rather than a refusal.
    /// </summary>
    public static PictureBorder Create(string? ink, double weight) =>
        new(ink ?? FreshInk, weight);

    /// <summary>The border ink's normalized value.</summary>
    public string Ink
    {
        get => _ink;
        init => _ink = NormalizeInk(value);
    }

    /// <summary>The border stroke's full width in points, clamped to the catalog's render range.</summary>
    public double Weight
    {
        get => _weight;
        init => _weight = ShapeStyleCatalog.ClampedWeight(value);
    }

    /// <summary>
    ///     The ink as a PDF colour, black where the ink does not parse.
    /// </summary>
    public Rgb24 Rgb => Rgb24.Parse(Ink) ?? Rgb24.Black;

    /// <summary>
    ///     The stroke width actually stroked inside <paramref name="frame" />: the weight,
    ///     capped to the frame's own half-extent on the shorter side and zero for a frame
    ///     too small to carry any stroke at all.
    /// </summary>
    public static double EffectiveWeight(RectD frame, double weight)
    {
        // The negated comparisons also treat NaN extents as zero.
        if (!(frame.Width > 0) || !(frame.Height > 0) || !double.IsFinite(weight) || weight <= 0) return 0;
        return Math.Min(weight, Math.Min(frame.Width, frame.Height) / 2);
    }

    /// <summary>
    ///     The rectangle the stroke runs along: the frame inset by half the effective
    ///     weight, so the stroke's outer edge is the frame's own.
    /// </summary>
    public static RectD StrokeRect(RectD frame, double weight)
    {
        double w = EffectiveWeight(frame, weight);
        // Insetting by half the stroked width puts the stroke's outer edge on the frame; a 2 pt
        // border on a 100×50 frame runs along a 98×48 rectangle.
        return frame.Inset(w / 2, w / 2);
    }

    /// <summary>Equal inks, and weights within a hundredth of a point.</summary>
    public bool Equals(PictureBorder? other) =>
        other is not null && string.Equals(Ink, other.Ink, StringComparison.Ordinal)
                          && Math.Abs(Weight - other.Weight) < 0.01;

    /// <summary>
    /// Only the ink is hashed, because weights within 0.01 count as equal and could otherwise hash
    /// differently.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Ink);

    public void Deconstruct(out string Ink, out double Weight)
    {
        Ink = this.Ink;
        Weight = this.Weight;
    }

    /// <summary>
    /// Ink that does not normalize becomes black instead of being rejected.
    /// </summary>
    private static string NormalizeInk(string ink) => ShapeInk.Normalized(ink) ?? FreshInk;
}
