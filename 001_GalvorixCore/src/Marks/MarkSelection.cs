using Galvorix.Core.Geometry;
using Galvorix.Core.Shapes;

namespace Galvorix.Core.Marks;

/// <summary>Selection by the pen's stroke, not by a bounding rect: a thin ink stroke's rect is its whole diagonal, which the eraser would grab far off the stroke.</summary>
public static class MarkSelection
{
    /// <summary>
    /// Marks other than highlights and ink are never hit here.
    /// </summary>
    public static bool Hits(Mark mark, PointD point, double reach) => mark switch
    {
        HighlightMark h => h.Bounds.Contains(point.X, point.Y),
        InkMark ink => HitsInk(ink, point, reach),
        _ => false,
    };

    private static bool HitsInk(InkMark ink, PointD point, double reach)
    {
        // A zero or negative weight is treated as 1 point so a stroke stays hittable.
        var weight = ink.Weight > 0 ? ink.Weight : 1;
        foreach (var path in ink.Paths)
        {
            // A single-point path is a dot, which has no segment to hit, so it is tested by
            // distance to that point against half the weight or the reach, whichever is larger.
            if (path.Count == 1 && Math.Sqrt(Math.Pow(path[0].X - point.X, 2) + Math.Pow(path[0].Y - point.Y, 2)) <= Math.Max(weight / 2, reach)) return true;
            for (var i = 1; i < path.Count; i++) if (ShapeGeometry.LineHit(point, path[i - 1], path[i], weight, reach)) return true;
        }
        return false;
    }

    /// <summary>The rect a mark covers on the page: an ink mark's is its paths' rect, widened by half the stroke weight.</summary>
    public static RectD Outline(Mark mark)
    {
        if (mark is not InkMark ink) return mark.Bounds;
        var pts = ink.Paths.SelectMany(p => p).ToList();
        // With no points there is nothing to measure, so the mark's own bounds stand in.
        if (pts.Count == 0) return ink.Bounds;
        var half = (ink.Weight > 0 ? ink.Weight : 1) / 2;
        return RectD.FromEdges(pts.Min(p => p.X) - half, pts.Min(p => p.Y) - half, pts.Max(p => p.X) + half, pts.Max(p => p.Y) + half);
    }

    /// <summary>The paths shifted by the delta the page allows, and the shift that applied. The rect and the paths are shifted together.</summary>
    public static (InkMark Moved, PointD Applied) MovedInk(InkMark ink, PointD delta, RectD page)
    {
        ArgumentNullException.ThrowIfNull(ink);
        var outline = Outline(ink);
        var moved = MarkNudge.Moved(outline, delta, page);
        // The shift actually applied can be smaller than the delta when the page edge stops the
        // outline, and the paths follow that shift, not the request.
        var applied = new PointD(moved.X - outline.X, moved.Y - outline.Y);
        var paths = ink.Paths.Select(p => (IReadOnlyList<PointD>)p.Select(q => q.Offset(applied.X, applied.Y)).ToList()).ToList();
        // With no stored file rect, the bounds are shifted instead, so the rect and the paths stay
        // together.
        return (ink with { Paths = paths, FileRect = (ink.FileRect ?? ink.Bounds).Offset(applied.X, applied.Y) }, applied);
    }

    /// <summary>The mark in another palette colour.</summary>
    public static Mark Recoloured(Mark mark, string hex) => mark switch
    {
        HighlightMark h => h with { Ink = hex },
        InkMark ink => ink with { Ink = hex },
        _ => mark,
    };
}
