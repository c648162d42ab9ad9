/*
 * Holds freehand strokes as separate point lists with a colour and weight, and derives bounds from
 * a fixed file rectangle or from the points' padded extent. Translation shifts every point and the
 * rectangle together; content comparison walks strokes point by point, then checks weight, ink
 * ignoring case, and bounds.
 */
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Marks;

/// <summary>
/// Freehand strokes — a signature. Each stroke is its own polyline, so lifting the
/// pen ends a stroke without ending the mark.
/// </summary>
public sealed record InkMark : Mark
{
    public override MarkKind Kind => MarkKind.Ink;

    public required IReadOnlyList<IReadOnlyList<PointD>> Paths { get; init; }

    public required string Ink { get; init; }

    public double Weight { get; init; } = InkWeights.Medium;

    /// <summary>A fixed rectangle in file space. When set it is the mark's
    /// <see cref="Bounds"/>; otherwise the strokes' extent is.</summary>
    public RectD? FileRect { get; init; }

    public override RectD Bounds => FileRect ?? StrokeBounds;

    public RectD StrokeBounds
    {
        get
        {
            // Starting from opposite extremes lets the first point set all four edges; with no
            // points minX stays above maxX, which the next check turns into an empty rect.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var path in Paths)
                foreach (var p in path)
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                }

            if (minX > maxX) return new RectD(0, 0, 0, 0);
            // Weight 4 pads 2 per side, so points spanning x 10 to 30 give edges 8 to 32; weight 1
            // still pads 1.
            double outset = Math.Max(1, Weight / 2);
            return RectD.FromEdges(minX - outset, minY - outset, maxX + outset, maxY + outset);
        }
    }

    public override Mark Translated(double dx, double dy) => this with
    {
        Paths = Paths.Select(p => (IReadOnlyList<PointD>)p.Select(q => q.Offset(dx, dy)).ToList()).ToList(),
        FileRect = FileRect?.Offset(dx, dy),
    };

    public override bool SameContent(Mark other)
    {
        if (other is not InkMark o) return false;
        if (Paths.Count != o.Paths.Count) return false;
        // Strokes are matched by position, so identical strokes in another order count as
        // different content.
        for (int i = 0; i < Paths.Count; i++)
        {
            if (Paths[i].Count != o.Paths[i].Count) return false;
            for (int j = 0; j < Paths[i].Count; j++)
                if (!Near(Paths[i][j], o.Paths[i][j])) return false;
        }
        return Near(Weight, o.Weight) && string.Equals(Ink, o.Ink, StringComparison.OrdinalIgnoreCase)
               && Near(Bounds, o.Bounds);
    }

    public override string ToString() => $"ink p{PageIndex} {Bounds} {Ink} {F(Weight)}pt x{Paths.Count}";
}
