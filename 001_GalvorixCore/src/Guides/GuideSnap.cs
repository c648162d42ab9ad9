using Galvorix.Core.Geometry;

namespace Galvorix.Core.Guides;

/// <summary>
/// One guide line from <see cref="Start"/> to <see cref="End"/>: vertical when
/// <see cref="IsVertical"/>, else horizontal. <see cref="Kind"/> tells an edge line from a
/// spacing line.
/// </summary>
public readonly record struct GuideSegment(
    GuideKind Kind, double StartX, double StartY, double EndX, double EndY, bool IsVertical)
{
    public (double X, double Y) Start => (StartX, StartY);
    public (double X, double Y) End => (EndX, EndY);

    /// <summary>A line at <paramref name="x"/> running <paramref name="from"/> … <paramref name="to"/>.</summary>
    public static GuideSegment Vertical(GuideKind kind, double x, double from, double to)
        => new(kind, x, from, x, to, true);

    /// <summary>A line at <paramref name="y"/> running <paramref name="from"/> … <paramref name="to"/>.</summary>
    public static GuideSegment Horizontal(GuideKind kind, double y, double from, double to)
        => new(kind, from, y, to, y, false);

    public override string ToString() =>
        IsVertical ? $"|{Kind} x={StartX:R} {StartY:R}..{EndY:R}" : $"-{Kind} y={StartY:R} {StartX:R}..{EndX:R}";
}

/// <summary>
/// One snap evaluation: the correction the pointer needs, the guides to draw, and the axes
/// that snapped.
/// </summary>
public sealed class GuideResult(double dx, double dy, IReadOnlyList<GuideSegment> segments, GuideAxes snapped)
    : IEquatable<GuideResult>
{
    public double Dx { get; } = dx;
    public double Dy { get; } = dy;
    public IReadOnlyList<GuideSegment> Segments { get; } = segments;
    public GuideAxes Snapped { get; } = snapped;

    /// <summary>No correction and no guides.</summary>
    public static readonly GuideResult None = new(0, 0, [], GuideAxes.None);

    /// <summary>
    /// Segments are compared in order, so the same guides in another order are not equal.
    /// </summary>
    public bool Equals(GuideResult? other) =>
        other is not null && Dx.Equals(other.Dx) && Dy.Equals(other.Dy) && Snapped == other.Snapped
        && Segments.SequenceEqual(other.Segments);
    public override bool Equals(object? obj) => Equals(obj as GuideResult);
    /// <summary>
    /// Only the segment count goes into the hash, which keeps it consistent with the
    /// order-sensitive Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Dx, Dy, Snapped, Segments.Count);

    public override string ToString() =>
        $"GuideResult(dx {Dx:R}, dy {Dy:R}, {Snapped}, [{string.Join(", ", Segments)}])";
}
