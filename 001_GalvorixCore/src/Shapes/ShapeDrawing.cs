using System;
using System.Collections.Generic;
using System.Linq;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Shapes;

/// <summary>
/// The per-shape drawings — pure geometry in PDF points, with no knowledge
/// of the canvas or the PDF being edited. Two results per shape, kept apart because
/// they are needed apart: the outline, for hit-testing and selection; and the thing
/// that actually reaches the PDF (see <see cref="ShapePaint"/>).
/// </summary>
public static class ShapeDrawing
{
    /// <summary>Bézier constant for a 90° arc: 4·(√2 − 1) / 3.</summary>
    private const double Kappa = 0.5522847498307936;

    /// <summary>
    /// What a shape looks like, given where it is and how it is styled.
    /// </summary>
    public static ShapePaint? For(ShapeKind kind, ShapeDraft geometry, ShapeStyle style)
        => geometry switch
        {
            ShapeDraft.Box box => Closed(kind, box.Rect, style),
            ShapeDraft.Ends ends => Line(kind, ends.Start, ends.End, style),
            _ => null
        };

    /// <summary>A closed outline in a rectangle — rectangle, ellipse or star.</summary>
    public static ShapePaint? Closed(ShapeKind kind, RectD rect, ShapeStyle style)
    {
        // Returns null for a zero, negative or null rectangle, and the caller then paints nothing.
        if (rect.Width <= 0 || rect.Height <= 0 || rect.IsNull)
        {
            return null;
        }

        // The weight is capped at the smaller side. For a 6 × 20 rectangle with weight 10 it drops
        // to 6, so the stroke inset of 3 meets in the middle and never turns the outline inside
        // out.
        double weight = Math.Min(Math.Min(style.Weight, rect.Width), rect.Height);
        if (!style.Filled)
        {
            return new ShapePaint(ShapePaintMode.Stroke, StrokePath(kind, rect, weight),
                weight, LineJoin(kind), style.Color, style.Opacity);
        }

        // The filled region is the outline, grown by half the weight — and no
        // half-width path covers a corner that tapers to a point.
        return new ShapePaint(ShapePaintMode.Fill, FilledRegion(kind, rect, weight),
            0, ShapeLineJoin.Miter, style.Color, style.Opacity);
    }

    /// <summary>A line or an arrow, from one end to the other.</summary>
    public static ShapePaint? Line(ShapeKind kind, PointD start, PointD end, ShapeStyle style)
    {
        // Two equal end points give no direction for a line or an arrowhead, so there is nothing
        // to paint.
        if (ShapeGeometry.Hypot(end.X - start.X, end.Y - start.Y) <= 0)
        {
            return null;
        }

        // An arrow's stroke weight is 0 because its width is already part of the region.
        if (kind == ShapeKind.Arrow)
        {
            // Both parts as one fill, so one fill opacity: shaft and head cannot
            // shade differently where they overlap.
            return new ShapePaint(ShapePaintMode.Fill,
                ArrowRegion(start, end, style.Weight), 0,
                ShapeLineJoin.Miter, style.Color, style.Opacity);
        }

        ShapePath path = new ShapePath.Builder().MoveTo(start).LineTo(end).Build();
        return new ShapePaint(ShapePaintMode.Stroke, path, style.Weight,
            ShapeLineJoin.Miter, style.Color, style.Opacity);
    }

    /// <summary>
    /// How a shape's corners are drawn. A star's are sharp points, which a round
    /// join keeps from spiking out; every other shape's corners are mitered.
    /// </summary>
    public static ShapeLineJoin LineJoin(ShapeKind kind) => kind == ShapeKind.Star
        ? ShapeLineJoin.Round
        : ShapeLineJoin.Miter;

    /// <summary>
    /// The centre-line of a closed shape's outline, inset by half the weight so the
    /// stroke stays inside the shape's rectangle.
    /// </summary>
    public static ShapePath StrokePath(ShapeKind kind, RectD rect, double weight)
    {
        double inset = weight / 2;
        return kind switch
        {
            ShapeKind.Oval or ShapeKind.Circle => Ellipse(Inset(rect, inset)),
            ShapeKind.Star => Polygon(ShapeGeometry.StarPoints(rect, inset)),
            _ => Polygon(new[]
            {
                new PointD(Inset(rect, inset).MinX, Inset(rect, inset).MinY),
                new PointD(Inset(rect, inset).MaxX, Inset(rect, inset).MinY),
                new PointD(Inset(rect, inset).MaxX, Inset(rect, inset).MaxY),
                new PointD(Inset(rect, inset).MinX, Inset(rect, inset).MaxY)
            })
        };
    }

    /// <summary>
    /// The filled region of a closed shape. For a star this is the outline grown by
    /// half the stroke weight and closed — <see cref="StrokePath"/> of a filled star
    /// leaves small triangular wedge notches at each point, which it has no tool to
    /// close. A rectangle's region is the rectangle itself.
    /// </summary>
    public static ShapePath FilledRegion(ShapeKind kind, RectD rect, double weight)
    {
        // A negative weight is treated as zero, so the region never shrinks inside the rectangle.
        double outset = Math.Max(0, weight / 2);
        return kind switch
        {
            ShapeKind.Oval or ShapeKind.Circle => OffsetEllipse(rect, outset),
            ShapeKind.Star => OffsetStar(rect, outset),
            _ => Polygon(new[]
            {
                new PointD(rect.MinX, rect.MinY),
                new PointD(rect.MaxX, rect.MinY),
                new PointD(rect.MaxX, rect.MaxY),
                new PointD(rect.MinX, rect.MaxY)
            })
        };
    }

    /// <summary>
    /// The arrow head as its own closed triangle, with its tip on <paramref name="end"/>.
    /// </summary>
    public static ShapePath ArrowHead(PointD start, PointD end, double weight)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double length = ShapeGeometry.Hypot(dx, dy);
        if (length <= 0)
        {
            return ShapePath.Empty;
        }

        double ux = dx / length;
        double uy = dy / length;
        double headLength = ShapeGeometry.HeadLength(weight);
        double halfWidth = ShapeGeometry.HeadHalfWidth(weight);
        PointD headBase = new(end.X - ux * headLength, end.Y - uy * headLength);
        // (−uy, ux) is the unit vector turned 90° left, so left and right lie halfWidth to either
        // side of the base.
        PointD left = new(headBase.X - uy * halfWidth, headBase.Y + ux * halfWidth);
        PointD right = new(headBase.X + uy * halfWidth, headBase.Y - ux * halfWidth);

        return new ShapePath.Builder()
            .MoveTo(left)
            .LineTo(end)
            .LineTo(right)
            .Close()
            .Build();
    }

    /// <summary>
    /// A rectangle covering the stroke from one end of a line to the other — the
    /// line's own stroke geometry, used only for hit-testing.
    /// </summary>
    public static ShapePath LineStrokeRegion(PointD start, PointD end, double weight)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double length = ShapeGeometry.Hypot(dx, dy);
        if (length <= 0)
        {
            return ShapePath.Empty;
        }

        // Half the clamped weight either side of the line gives a rectangle exactly as wide as the
        // stroke, with flat ends at both points.
        double r = ShapeStyleCatalog.ClampedWeight(weight) / 2;
        double perpX = -dy / length * r;
        double perpY = dx / length * r;
        return Polygon(new[]
        {
            new PointD(start.X - perpX, start.Y - perpY),
            new PointD(end.X - perpX, end.Y - perpY),
            new PointD(end.X + perpX, end.Y + perpY),
            new PointD(start.X + perpX, start.Y + perpY)
        });
    }

    /// <summary>
    /// An arrow — the shaft and its head as one closed outline, so a translucent
    /// fill leaves no seam between them that it would shade twice.
    /// </summary>
    public static ShapePath ArrowRegion(PointD start, PointD end, double weight)
    {
        IReadOnlyList<PointD> vertices = ArrowRegionPoints(start, end, weight);
        // Returns an empty path for a zero-length arrow, because Polygon needs at least one point.
        return vertices.Count == 0 ? ShapePath.Empty : Polygon(vertices);
    }

    /// <summary>
    /// The vertices <see cref="ArrowRegion"/> joins.
    /// </summary>
    public static IReadOnlyList<PointD> ArrowRegionPoints(PointD start, PointD end, double weight)
    {
        // The weight is clamped before it sizes the head. Head and shaft are then sized from the
        // same value, so they stay in proportion.
        double w = ShapeStyleCatalog.ClampedWeight(weight);
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        double len = ShapeGeometry.Hypot(dx, dy);
        if (len <= 0)
        {
            return Array.Empty<PointD>();
        }

        double ax = dx / len;
        double ay = dy / len;
        double px = -ay;
        double py = ax;
        double headLen = ShapeGeometry.HeadLength(w);
        double halfHead = headLen / 2;
        double halfShaft = w / 2;

        // The shoulder is the centre of the head's base, headLen back from the tip. Each flank
        // sits half a head length to one side, so the head's base is as wide as it is long.
        PointD shoulder = new(end.X - headLen * ax, end.Y - headLen * ay);
        PointD flank = new(shoulder.X + halfHead * px, shoulder.Y + halfHead * py);
        PointD tip = end;
        PointD otherFlank = new(shoulder.X - halfHead * px, shoulder.Y - halfHead * py);

        // The incentre of the head's triangle (tip, flank, otherFlank): each vertex
        // weighted by the length of the side opposite it.
        double a = Dist(flank, otherFlank);
        double b = Dist(tip, otherFlank);
        double c = Dist(tip, flank);
        double perimeter = a + b + c;
        PointD incentre = new(
            (a * tip.X + b * flank.X + c * otherFlank.X) / perimeter,
            (a * tip.Y + b * flank.Y + c * otherFlank.Y) / perimeter);

        double area = Math.Abs((flank.X - tip.X) * (otherFlank.Y - tip.Y)
            - (otherFlank.X - tip.X) * (flank.Y - tip.Y)) / 2;
        double inradius = 2 * area / perimeter;

        // Scaling the head about its incentre moves every side outward by half
        // the shaft's weight.
        double scale = (inradius + halfShaft) / inradius;

        PointD Grow(PointD at) => new(incentre.X + scale * (at.X - incentre.X),
            incentre.Y + scale * (at.Y - incentre.Y));
        PointD growTip = Grow(tip);
        PointD growFlank = Grow(flank);
        PointD growOther = Grow(otherFlank);

        // An arrow no longer than its head plus half a weight has no room for a shaft, so only the
        // grown head is returned.
        if (len <= headLen + halfShaft)
        {
            return new[] { growOther, growTip, growFlank };
        }

        // The shaft runs from the start to half a weight behind the shoulder.
        return new[]
        {
            new PointD(start.X - halfShaft * px, start.Y - halfShaft * py),
            new PointD(shoulder.X - halfShaft * ax - halfShaft * px, shoulder.Y - halfShaft * ay - halfShaft * py),
            growOther, growTip, growFlank,
            new PointD(shoulder.X - halfShaft * ax + halfShaft * px, shoulder.Y - halfShaft * ay + halfShaft * py),
            new PointD(start.X + halfShaft * px, start.Y + halfShaft * py)
        };
    }

    private static double Dist(PointD a, PointD b) => ShapeGeometry.Hypot(a.X - b.X, a.Y - b.Y);

    private static RectD Inset(RectD r, double d) => new(
        r.X + d, r.Y + d, Math.Max(0, r.Width - 2 * d), Math.Max(0, r.Height - 2 * d));

    private static ShapePath Polygon(IReadOnlyList<PointD> points)
    {
        // points must not be empty: points[0] is read before anything else.
        var builder = new ShapePath.Builder().MoveTo(points[0]);
        for (int i = 1; i < points.Count; i++)
        {
            builder.LineTo(points[i]);
        }

        return builder.Close().Build();
    }

    /// <summary>An ellipse, as four Bézier quadrants inscribed in <paramref name="r"/>.</summary>
    public static ShapePath Ellipse(RectD r)
    {
        double cx = r.MidX, cy = r.MidY, rx = r.Width / 2, ry = r.Height / 2;
        // With Kappa, a quarter-ellipse with rx = 10 has control arms of about 5.52. This keeps
        // the midpoint of each quadrant on the true ellipse.
        double ox = Kappa * rx, oy = Kappa * ry;
        return new ShapePath.Builder()
            .MoveTo(new PointD(cx + rx, cy))
            .CurveTo(new PointD(cx + rx, cy + oy), new PointD(cx + ox, cy + ry), new PointD(cx, cy + ry))
            .CurveTo(new PointD(cx - ox, cy + ry), new PointD(cx - rx, cy + oy), new PointD(cx - rx, cy))
            .CurveTo(new PointD(cx - rx, cy - oy), new PointD(cx - ox, cy - ry), new PointD(cx, cy - ry))
            .CurveTo(new PointD(cx + ox, cy - ry), new PointD(cx + rx, cy - oy), new PointD(cx + rx, cy))
            .Close()
            .Build();
    }

    /// <summary>
    /// The region a disc of radius <paramref name="d"/> sweeps around the ellipse
    /// inset by d — its outer edge on the rectangle. An ellipse too thin to be inset
    /// collapses to a segment, and its region to a capsule.
    /// </summary>
    public static ShapePath OffsetEllipse(RectD rect, double d)
    {
        double cx = rect.MidX, cy = rect.MidY;
        double a = Math.Max(0, rect.Width / 2 - d), b = Math.Max(0, rect.Height / 2 - d);
        if (d <= 0)
        {
            return Ellipse(rect);
        }

        // A semi-axis that is all but gone leaves a segment, not an ellipse.
        const double degenerate = 1e-7;
        // The cutoff scales with d, so for d above 1 a semi-axis under d × 1e-7 counts as gone; at
        // d = 0.5 the cutoff stays 1e-7.
        if (a < degenerate * Math.Max(1, d) || b < degenerate * Math.Max(1, d))
        {
            PointD first = a < degenerate * Math.Max(1, d) ? new PointD(cx, cy - b) : new PointD(cx - a, cy);
            PointD last = a < degenerate * Math.Max(1, d) ? new PointD(cx, cy + b) : new PointD(cx + a, cy);
            return Capsule(first, last, d);
        }

        // The offset of an ellipse is not itself an ellipse, so the exact parametric
        // offset curve is fitted with Bézier arcs, split until each stays close to it.
        PointD Point(double t)
        {
            double ct = Math.Cos(t), st = Math.Sin(t);
            // The ellipse's normal at t is (b·cos t, a·sin t) over this length. Moving each point
            // d along it gives the exact offset. Both semi-axes are above the cutoff here, so the
            // length cannot be zero.
            double denom = Math.Sqrt(b * b * ct * ct + a * a * st * st);
            return new PointD(cx + a * ct + d * b * ct / denom, cy + b * st + d * a * st / denom);
        }

        (double X, double Y) Derivative(double t)
        {
            double ct = Math.Cos(t), st = Math.Sin(t);
            double aa = a * a * st * st + b * b * ct * ct;
            double root = Math.Sqrt(aa);
            // The derivative of the offset point is the ellipse's tangent (−a·sin t, b·cos t)
            // scaled by this one factor, so it keeps the ellipse's direction and only changes
            // speed.
            double factor = 1 + d * a * b / (aa * root);
            return (-a * st * factor, b * ct * factor);
        }

        void Arc(double t0, double t1, int depth, ShapePath.Builder builder)
        {
            PointD p0 = Point(t0), p1 = Point(t1);
            (double X, double Y) derivative0 = Derivative(t0), derivative1 = Derivative(t1);
            // Control points one third of the span along each end's derivative give a cubic that
            // matches the curve's position and velocity at both ends.
            double step = (t1 - t0) / 3;
            PointD c1 = new(p0.X + derivative0.X * step, p0.Y + derivative0.Y * step);
            PointD c2 = new(p1.X - derivative1.X * step, p1.Y - derivative1.Y * step);

            // A recursion cap: past 30 halvings the span is closed with a straight line rather
            // than split again, so a bad sample cannot recurse without end.
            if (depth >= 30)
            {
                builder.LineTo(p1);
                return;
            }

            // Three interior samples, not one: a curve that folds back on itself can
            // hold its deviation down at the midpoint while the rest of it strays far.
            double worst = 0;
            foreach (double split in new[] { 0.25, 0.5, 0.75 })
            {
                PointD exact = Point(t0 + (t1 - t0) * split);
                double u = 1 - split;
                double bx = u * u * u * p0.X + 3 * u * u * split * c1.X
                    + 3 * u * split * split * c2.X + split * split * split * p1.X;
                double by = u * u * u * p0.Y + 3 * u * u * split * c1.Y
                    + 3 * u * split * split * c2.Y + split * split * split * p1.Y;
                worst = Math.Max(worst, ShapeGeometry.Hypot(bx - exact.X, by - exact.Y));
            }

            // The tolerance is 0.003 points, well below anything visible on the page. A span that
            // misses it is halved and each half fitted again.
            if (worst > 0.003)
            {
                double mid = (t0 + t1) / 2;
                Arc(t0, mid, depth + 1, builder);
                Arc(mid, t1, depth + 1, builder);
            }
            else
            {
                builder.CurveTo(c1, c2, p1);
            }
        }

        var builder = new ShapePath.Builder().MoveTo(Point(0));
        // The curve starts at t = 0 and is fitted in eight spans of π/4. Each span starts where
        // the one before ended, so the outline closes back on Point(0).
        for (int i = 0; i < 8; i++)
        {
            Arc(i * Math.PI / 4, (i + 1) * Math.PI / 4, 0, builder);
        }

        return builder.Close().Build();
    }

    /// <summary>
    /// The region swept by a disc of radius <paramref name="d"/> moving from
    /// <paramref name="p"/> to <paramref name="q"/> — a stadium: two straight sides
    /// joined by half-circle ends, or a full circle where the two ends coincide.
    /// </summary>
    private static ShapePath Capsule(PointD p, PointD q, double d)
    {
        double length = Dist(p, q);
        if (length <= 1e-12)
        {
            // The ends coincide, so the capsule becomes a full circle of radius d.
            return new ShapePath.Builder().MoveTo(new PointD(p.X + d, p.Y)).ArcTo(p, d, 0, 2 * Math.PI).Close().Build();
        }

        double ux = (q.X - p.X) / length, uy = (q.Y - p.Y) / length;
        // This is the angle of the left normal (−uy, ux). The arc at q starts half a turn from it,
        // on the right side, where the outline begins.
        double start = Math.Atan2(ux, -uy);

        return new ShapePath.Builder()
            .MoveTo(new PointD(q.X + uy * d, q.Y - ux * d))
            .ArcTo(q, d, start - Math.PI, Math.PI)
            .LineTo(new PointD(p.X - uy * d, p.Y + ux * d))
            .ArcTo(p, d, start, Math.PI)
            .Close()
            .Build();
    }

    /// <summary>
    /// The star's outline grown by <paramref name="d"/> — used for the filled region,
    /// which <see cref="StrokePath"/> leaves a wedge notch in at each point.
    /// </summary>
    /// <remarks>
    /// The offset of a polygon by d is the region swept by a disc of radius d
    /// centred on it: a straight band along each edge, plus an arc about each
    /// outward vertex.
    /// </remarks>
    public static ShapePath OffsetStar(RectD rect, double d)
    {
        IReadOnlyList<PointD> vertices = ShapeGeometry.StarPoints(rect, d);
        // With no growth, the star's own vertices are the region.
        if (d <= 0)
        {
            return Polygon(vertices);
        }

        PointD first = vertices[0];
        // If every vertex sits on one point, the grown region is just a disc of radius d.
        if (vertices.All(p => Dist(p, first) < 1e-9))
        {
            return new ShapePath.Builder()
                .MoveTo(new PointD(first.X + d, first.Y))
                .ArcTo(first, d, 0, 2 * Math.PI)
                .Close()
                .Build();
        }

        // OutwardNormal takes the right-hand normal of each side. That points outward only on a
        // counter-clockwise outline, so a clockwise star is reversed first.
        List<PointD> outline = SignedArea(vertices) < 0
            ? vertices.Reverse().ToList()
            : vertices.ToList();
        // If the simple offset fails, the envelope fallback is used. It needs a point to sweep
        // directions from, and the star's centre is used for that.
        return SimpleOffset(outline, d) ?? EnvelopeOffset(outline, d, ShapeGeometry.StarCentre(rect, d));
    }

    private static double SignedArea(IReadOnlyList<PointD> p)
    {
        double area = 0;
        for (int i = 0; i < p.Count; i++)
        {
            PointD a = p[i], b = p[(i + 1) % p.Count];
            area += a.X * b.Y - b.X * a.Y;
        }

        return area / 2;
    }

    private static (double X, double Y) OutwardNormal(PointD a, PointD b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double length = ShapeGeometry.Hypot(dx, dy);
        // This is the right-hand unit normal of the side, or (0, 0) for a side of zero length.
        return length <= 0 ? (0, 0) : (dy / length, -dx / length);
    }

    /// <summary>
    /// The straightforward offset — every side a copy moved d outward, an arc about
    /// each outward corner and a single point at each inward one — or null where a
    /// side is degenerate or the moved sides would run backwards past one another.
    /// </summary>
    private static ShapePath? SimpleOffset(IReadOnlyList<PointD> p, double d)
    {
        int n = p.Count;
        var normal = new (double X, double Y)[n];
        for (int i = 0; i < n; i++)
        {
            normal[i] = OutwardNormal(p[i], p[(i + 1) % n]);
            // A zero normal means two vertices coincide, so that side has no direction to offset
            // along.
            if (normal[i] is (0, 0))
            {
                return null;
            }
        }

        var a = new PointD[n];
        var b = new PointD[n];
        bool[] outward = new bool[n];
        for (int i = 0; i < n; i++)
        {
            PointD prev = p[(i - 1 + n) % n], v = p[i], next = p[(i + 1) % n];
            var n1 = normal[(i - 1 + n) % n];
            var n2 = normal[i];
            double cross = (v.X - prev.X) * (next.Y - v.Y) - (v.Y - prev.Y) * (next.X - v.X);
            // On a counter-clockwise outline a positive cross product is a left turn, which is a
            // convex corner. That corner gets an arc, and any other corner gets a single mitre
            // point.
            outward[i] = cross > 0;
            if (outward[i])
            {
                a[i] = new PointD(v.X + d * n1.X, v.Y + d * n1.Y);
                b[i] = new PointD(v.X + d * n2.X, v.Y + d * n2.Y);
            }
            else
            {
                double dot = n1.X * n2.X + n1.Y * n2.Y;
                // When 1 + dot is near zero the two normals point opposite ways, so the sides fold
                // back on each other and the mitre point runs off to infinity.
                if (1 + dot < 1e-12)
                {
                    return null;
                }

                // Where the two moved sides meet: on the bisector of the two normals.
                PointD vertex = new(v.X + d * (n1.X + n2.X) / (1 + dot),
                    v.Y + d * (n1.Y + n2.Y) / (1 + dot));
                a[i] = vertex;
                b[i] = vertex;
            }
        }

        for (int i = 0; i < n; i++)
        {
            PointD edge1 = p[i], edge2 = p[(i + 1) % n];
            double edgeX = edge2.X - edge1.X, edgeY = edge2.Y - edge1.Y;
            PointD from = b[i], to = a[(i + 1) % n];
            // A moved side whose start lies past its end against the original side's direction has
            // been overrun by its neighbours' offsets. The simple outline would cross itself, so
            // null hands the work to the envelope.
            if ((to.X - from.X) * edgeX + (to.Y - from.Y) * edgeY < -1e-9)
            {
                return null;
            }
        }

        var builder = new ShapePath.Builder();
        builder.MoveTo(b[0]);
        for (int k = 1; k <= n; k++)
        {
            int i = k % n;
            builder.LineTo(a[i]);
            if (outward[i])
            {
                var n1 = normal[(i - 1 + n) % n];
                var n2 = normal[i];
                double startAngle = Math.Atan2(n1.Y, n1.X);
                double sweep = Math.Atan2(n2.Y, n2.X) - startAngle;
                // Both loops bring the turn from n1 to n2 into (0, 2π]. At a convex corner of a
                // counter-clockwise outline that is the short counter-clockwise arc.
                while (sweep <= 0)
                {
                    sweep += 2 * Math.PI;
                }

                while (sweep > 2 * Math.PI)
                {
                    sweep -= 2 * Math.PI;
                }

                builder.ArcTo(p[i], d, startAngle, sweep);
            }
        }

        return builder.Close().Build();
    }

    /// <summary>
    /// The sweep of a disc of radius <paramref name="d"/>, traced along
    /// <paramref name="p"/>, as a region: a rounded buffer of the polygon.
    /// </summary>
    /// <remarks>
    /// Every side contributes its two copies moved d to either side, and every corner
    /// a circle of radius d about it. Seen from <paramref name="centre"/>, the boundary
    /// in each direction is the piece reaching farthest along it. Directions are
    /// sampled at 4096 steps; where the farthest piece changes, the handover is found
    /// by bisection, and each span is drawn as its piece's own geometry — a straight
    /// line for a side, an arc for a corner.
    /// </remarks>
    private static ShapePath EnvelopeOffset(IReadOnlyList<PointD> p, double d, PointD centre)
    {
        int n = p.Count;
        var pieces = new List<Piece>();
        for (int i = 0; i < n; i++)
        {
            PointD a = p[i], b = p[(i + 1) % n];
            var normal = OutwardNormal(a, b);
            pieces.Add(new SegmentPiece(
                new PointD(a.X + d * normal.X, a.Y + d * normal.Y),
                new PointD(b.X + d * normal.X, b.Y + d * normal.Y)));
            pieces.Add(new SegmentPiece(
                new PointD(a.X - d * normal.X, a.Y - d * normal.Y),
                new PointD(b.X - d * normal.X, b.Y - d * normal.Y)));
            pieces.Add(new CirclePiece(a, d));
        }

        const int steps = 4096;
        var owner = new int[steps];
        for (int k = 0; k < steps; k++)
        {
            owner[k] = Argmax(2 * Math.PI * k / steps, out _, pieces, centre);
        }

        // Between two steps with different winners, bisect for the direction where
        // the new winner overtakes the old one.
        var handovers = new List<(double Phi, int Rival)>();
        for (int k = 0; k < steps; k++)
        {
            int previous = owner[(k - 1 + steps) % steps];
            if (owner[k] == previous)
            {
                continue;
            }

            double lo = 2 * Math.PI * (k - 1) / steps;
            double hi = 2 * Math.PI * k / steps;
            // Sixty halvings shrink a 2π/4096 interval far below double precision, so the handover
            // is found as exactly as a double can hold it.
            for (int t = 0; t < 60; t++)
            {
                double mid = (lo + hi) / 2;
                double lower = Support(pieces[previous], mid, centre);
                double upper = Support(pieces[owner[k]], mid, centre);
                // A tie keeps the old winner, so lo always stays on the side the previous piece
                // owns.
                if (lower >= upper)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            handovers.Add(((lo + hi) / 2, owner[k]));
        }

        // With no handover, a single piece wins every direction. The plain polygon is returned.
        if (handovers.Count == 0)
        {
            return Polygon(p);
        }

        // Each span's rim is its piece's own geometry: a side is a straight line to
        // the next handover, a corner an arc about that corner.
        var builder = new ShapePath.Builder();
        builder.MoveTo(EnvelopePoint(handovers[0].Rival, handovers[0].Phi, pieces, centre));
        for (int k = 0; k < handovers.Count; k++)
        {
            var (phi, rival) = handovers[k];
            double nextPhi = k + 1 < handovers.Count
                ? handovers[k + 1].Phi
                : handovers[0].Phi + 2 * Math.PI;
            PointD next = EnvelopePoint(rival, nextPhi, pieces, centre);

            if (pieces[rival] is SegmentPiece)
            {
                builder.LineTo(next);
                continue;
            }

            var circle = (CirclePiece)pieces[rival];
            PointD from = EnvelopePoint(rival, phi, pieces, centre);
            double startAngle = Math.Atan2(from.Y - circle.Centre.Y, from.X - circle.Centre.X);
            double sweep = Math.Atan2(next.Y - circle.Centre.Y, next.X - circle.Centre.X) - startAngle;
            // Sweeps are kept in [0, 2π), so every arc runs counter-clockwise from one handover to
            // the next.
            while (sweep < 0)
            {
                sweep += 2 * Math.PI;
            }

            while (sweep >= 2 * Math.PI)
            {
                sweep -= 2 * Math.PI;
            }

            builder.ArcTo(circle.Centre, circle.Radius, startAngle, sweep);
        }

        return builder.Close().Build();
    }

    private abstract record Piece;

    private sealed record SegmentPiece(PointD A, PointD B) : Piece;

    private sealed record CirclePiece(PointD Centre, double Radius) : Piece;

    private static PointD EnvelopePoint(int piece, double phi, List<Piece> pieces, PointD centre)
    {
        double r = Support(pieces[piece], phi, centre);
        if (double.IsNegativeInfinity(r))
        {
            // The rival may not reach this exact direction, for example just past a segment's end.
            // The farthest piece's distance is used there instead, so the point stays on the
            // envelope.
            Argmax(phi, out r, pieces, centre);
        }

        return new PointD(centre.X + r * Math.Cos(phi), centre.Y + r * Math.Sin(phi));
    }

    private static int Argmax(double phi, out double r, List<Piece> pieces, PointD centre)
    {
        int best = -1;
        r = double.NegativeInfinity;
        for (int i = 0; i < pieces.Count; i++)
        {
            double s = Support(pieces[i], phi, centre);
            // A piece wins only by more than 1e-12. On a tie the lower index keeps the direction,
            // so ties cannot make the owner flicker between samples.
            if (s > r + 1e-12)
            {
                r = s;
                best = i;
            }
        }

        return best;
    }

    /// <summary>
    /// How far along direction phi from <paramref name="centre"/> the ray meets
    /// <paramref name="piece"/> — a segment where the ray crosses it, a circle at its
    /// far crossing; negative infinity where the ray misses it.
    /// </summary>
    private static double Support(Piece piece, double phi, PointD centre)
    {
        double cos = Math.Cos(phi), sin = Math.Sin(phi);
        switch (piece)
        {
            case SegmentPiece segment:
                {
                    double vx = segment.B.X - segment.A.X;
                    double vy = segment.B.Y - segment.A.Y;
                    // The cross of the ray direction and the side's direction. It is zero when the
                    // ray runs parallel to the side, and then the ray never crosses it.
                    double denominator = cos * vy - sin * vx;
                    if (Math.Abs(denominator) < 1e-15)
                    {
                        break;
                    }

                    double fromX = segment.A.X - centre.X, fromY = segment.A.Y - centre.Y;
                    // Cramer's rule on centre + r·(cos, sin) = A + along·(B − A). r is the
                    // distance along the ray and along is the fraction of the way from A to B.
                    double r = (fromX * vy - fromY * vx) / denominator;
                    double along = (fromX * sin - fromY * cos) / denominator;
                    // The small slack keeps a ray that passes exactly through an end of the side
                    // from missing both neighbouring pieces.
                    if (along >= -1e-12 && along <= 1 + 1e-12 && r >= 0)
                    {
                        return r;
                    }

                    break;
                }

            case CirclePiece circle:
                {
                    double offsetX = circle.Centre.X - centre.X, offsetY = circle.Centre.Y - centre.Y;
                    double along = offsetX * cos + offsetY * sin;
                    double square = offsetX * offsetX + offsetY * offsetY - along * along;
                    double gap = circle.Radius * circle.Radius - square;
                    if (gap < 0)
                    {
                        break;
                    }

                    // Taking the larger root gives the far crossing. This is the rim point as seen
                    // from a centre that may lie inside the circle.
                    double r = along + Math.Sqrt(gap);
                    if (r >= 0)
                    {
                        return r;
                    }

                    break;
                }
        }

        return double.NegativeInfinity;
    }
}
