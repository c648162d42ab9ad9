using Galvorix.Core.Geometry;

namespace Galvorix.Core.Shapes;

/// <param name="ops">The outline, as an ordered list of <see cref="ShapePathOp"/>. <see cref="Translated"/> hands back a fresh instance, never a mutation.</param>
public sealed class ShapePath(IReadOnlyList<ShapePathOp> ops)
{
    /// <summary>The outline as an ordered list of <see cref="ShapePathOp"/>. An empty list is no outline at all: the empty path.</summary>
    public IReadOnlyList<ShapePathOp> Ops { get; } = ops;

    /// <summary>True when there is no outline at all — no segment, not even a dot-with-no-movement.</summary>
    public bool IsEmpty => Ops.Count == 0;

    /// <summary>The same outline shifted by <paramref name="dx"/> along X and <paramref name="dy"/> along Y.</summary>
    public ShapePath Translated(double dx, double dy) =>
        new([.. Ops.Select(o =>
        {
            var shifted = o;

            shifted.P1 = o.P1.Offset(dx, dy);
            shifted.P2 = o.P2.Offset(dx, dy);
            shifted.P3 = o.P3.Offset(dx, dy);

            return shifted;
        })]);

    /// <summary>Flatten every <see cref="ShapePathVerb.CurveTo"/> into enough straight steps as the <paramref name="tolerance"/> asks, so the rest of
    /// the code handles one shape of outline. The second tuple item says which subpaths were closed: their start joined back to their end.</summary>
    public IReadOnlyList<(IReadOnlyList<PointD> Points, bool Closed)> Flatten(double tolerance = 0.01)
    {
        // Each entry is one subpath's points plus whether a Close ended it; an empty Ops list
        // yields an empty result.
        var subpaths = new List<(IReadOnlyList<PointD> Points, bool Closed)>();
        List<PointD>? current = null;
        // current0 is the start of the open subpath, which Close returns the pen to; current1 is
        // the pen's place, where the next segment starts.
        var current0 = default(PointD);
        var current1 = default(PointD);

        foreach (var o in Ops)
        {
            switch (o.Verb)
            {
                case ShapePathVerb.MoveTo:

                    // A MoveTo with nothing drawn since the previous MoveTo leaves only a
                    // one-point list, which is still kept as an open subpath.
                    if (current != null && current.Count > 0)
                    {
                        subpaths.Add((current, false));
                    }

                    // A MoveTo always starts a fresh list, so consecutive subpaths never share
                    // points.
                    current = [o.P1];
                    current0 = current1 = o.P1;
                    break;
                case ShapePathVerb.LineTo:

                    (current ??= [current1]).Add(o.P1);
                    current1 = o.P1;
                    break;
                case ShapePathVerb.CurveTo:

                    // FlattenCubic appends only the points after the start, so the start has to be
                    // in the list first.
                    current ??= [current1];
                    FlattenCubic(current1, o.P1, o.P2, o.P3, tolerance, current);
                    current1 = o.P3;
                    break;
                case ShapePathVerb.Close:

                    // Close adds no closing point; the closing edge is implied by the Closed flag
                    // and by readers that wrap the last point to the first.
                    if (current != null && current.Count > 0)
                    {
                        subpaths.Add((current, true));
                    }

                    current = null;
                    current1 = current0;
                    break;
            }
        }

        // A subpath still open when the ops run out is kept, flagged not closed.
        if (current != null && current.Count > 0)
        {
            subpaths.Add((current, false));
        }

        return subpaths;
    }

    /// <summary>Flattens the cubic <c>p0..p3</c> into short straight runs appended to <paramref name="into"/>, taking just enough steps that no stretch reaches away from its
    /// chord by more than <paramref name="tolerance"/>. The first point is assumed to have been added already.</summary>
    private static void FlattenCubic(PointD p0, PointD p1, PointD p2, PointD p3, double tolerance, List<PointD> into)
    {
        // The larger second difference of the control polygon bounds how far the curve bends from
        // its chord.
        var reach = Math.Max(
            ShapeGeometry.Hypot(p0.X - 2 * p1.X + p2.X, p0.Y - 2 * p1.Y + p2.Y),
            ShapeGeometry.Hypot(p1.X - 2 * p2.X + p3.X, p1.Y - 2 * p2.Y + p3.Y));
        // For example, reach 100 with tolerance 0.01 gives sqrt(0.75 × 100 / 0.01) = sqrt(7500) ≈
        // 86.6, so 87 steps. The 1e-9 floor stops a zero or negative tolerance from dividing by
        // zero, and a straight cubic (reach 0) still gets one step.
        var steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(0.75d * reach / Math.Max(tolerance, 1e-9d))));

        // 4096 steps is far past any honest tolerance; the cap only keeps a malformed coordinate from looping forever.
        steps = Math.Min(steps, 4096);

        // Starting at step 1 skips t = 0, whose point is the caller's already-added start; step ==
        // steps lands exactly on p3.
        for (var step = 1; step <= steps; ++step)
        {
            var t = (double)step / steps;
            var inv = 1 - t;
            var inv2 = inv * inv;
            var inv3 = inv2 * inv;
            var t2 = t * t;
            var t3 = t2 * t;

            into.Add(new PointD(
                (inv3 * p0.X) + (3 * inv2 * t * p1.X) + (3 * inv * t2 * p2.X) + (t3 * p3.X),
                (inv3 * p0.Y) + (3 * inv2 * t * p1.Y) + (3 * inv * t2 * p2.Y) + (t3 * p3.Y)));
        }
    }

    /// <summary>The outline's bounds in its own space: every vertex on every subpath, flattened on the way, with no annotation padding added.</summary>
    public RectD Bounds
    {
        get
        {
            // A fine tolerance, because bounds are read geometrically: a coarser one shrinks the curves.
            var bounds = RectD.Null;

            // RectD.Null is the seed, so an empty path comes back as RectD.Null rather than a zero
            // rectangle at the origin.
            foreach (var (points, _) in Flatten(0.0005))
            {
                foreach (var p in points)
                {
                    // Every point is unioned as a zero-size rectangle, so a lone point or a
                    // straight line still widens the bounds.
                    bounds = bounds.Union(new RectD(p.X, p.Y, 0, 0));
                }
            }

            return bounds;
        }
    }

    /// <summary>True when <paramref name="point"/> counts as inside the outline.
    /// The winding number, adding every subpath: a subpath wound the other way turns it back <c>false</c>.</summary>
    public bool Contains(PointD point)
    {
        var turns = 0;

        // A fine tolerance: with a coarse one the chords through a curve miss points the outline really covers.
        foreach (var (points, _) in Flatten(0.001))
        {
            // The modulo wraps the last point back to the first, so open subpaths are tested as if
            // closed.
            for (var i = 0; i < points.Count; ++i)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];

                // An edge counts only when it crosses the point's horizontal line. The half-open
                // test (<= below, > above) counts a vertex lying exactly on that line once, not
                // twice.
                if (a.Y <= point.Y)
                {
                    // An upward crossing with the point on its left adds one turn; a downward
                    // crossing with the point on its right takes one away.
                    if (b.Y > point.Y && Cross(a, b, point) > 0)
                    {
                        ++turns;
                    }
                }
                else if (b.Y <= point.Y && Cross(a, b, point) < 0)
                {
                    --turns;
                }
            }
        }

        // This is the nonzero rule: overlapping subpaths wound the same way stay inside, and equal
        // and opposite windings cancel to outside.
        return turns != 0;
    }

    /// <summary>Positive when <paramref name="p"/> is on the left of the line from <paramref name="a"/> to <paramref name="b"/>.</summary>
    private static double Cross(PointD a, PointD b, PointD p) =>
        ((b.X - a.X) * (p.Y - a.Y)) - ((p.X - a.X) * (b.Y - a.Y));

    /// <summary>The shared "nothing to draw" path.</summary>
    public static ShapePath Empty { get; } = new([]);

    /// <summary>The counterpart of PDF path construction (PDF 32000-1 §8.5.2.1): <see cref="ShapePathVerb.MoveTo"/> starts a subpath, which <see cref="ShapePathVerb.Close"/> can end by joining back to the subpath's own start.</summary>
    public sealed class Builder
    {
        private readonly List<ShapePathOp> _ops = [];
        /// <summary>
        /// The pen starts at default(PointD), and Close leaves it where it was rather than moving
        /// it back to the subpath's start.
        /// </summary>
        private PointD _current;

        /// <summary>The pen's place, the point the next segment starts from; the origin before anything is drawn.</summary>
        public PointD Current => _current;

        /// <summary>How many operators have been added.</summary>
        public int Count => _ops.Count;

        /// <summary>Opens a new sub-path at <paramref name="p"/>.</summary>
        public Builder MoveTo(PointD p)
        {
            _ops.Add(new ShapePathOp(ShapePathVerb.MoveTo, p, default, default));
            _current = p;

            return this;
        }

        /// <summary>A straight segment from the current point to <paramref name="p"/>.</summary>
        public Builder LineTo(PointD p)
        {
            _ops.Add(new ShapePathOp(ShapePathVerb.LineTo, p, default, default));
            _current = p;

            return this;
        }

        /// <summary>A cubic Bezier from the current point to <paramref name="p"/>, pulled by the control points <paramref name="c1"/> and <paramref name="c2"/>.</summary>
        public Builder CurveTo(PointD c1, PointD c2, PointD p)
        {
            // CurveTo stores the control points in P1 and P2 and the end point in P3, which is the
            // layout Flatten and Translated read.
            _ops.Add(new ShapePathOp(ShapePathVerb.CurveTo, c1, c2, p));
            _current = p;

            return this;
        }

        /// <summary>Ends the sub-path by joining its current point back to its start with a straight segment.</summary>
        public Builder Close()
        {
            // The Close op carries no point; its P1 to P3 are default.
            _ops.Add(new ShapePathOp(ShapePathVerb.Close, default, default, default));
            return this;
        }

        /// <summary>Approximates the arc of <paramref name="radius"/> about <paramref name="centre"/>, starting at angle <paramref name="from"/> (radians)
        /// and turning by <paramref name="sweep"/>, with cubic Beziers.</summary>
        public Builder ArcTo(PointD centre, double radius, double from, double sweep)
        {
            // A negative radius is dropped here too, and so is a NaN sweep only if it also fails
            // the comparison; a zero sweep adds nothing.
            if (radius <= 0 || sweep == 0)
            {
                // A useless arc: the builder keeps nothing from it.
                return this;
            }

            // One cubic from 4/3·tan(θ/4) per quarter turn at most.
            var steps = Math.Max(1, (int)Math.Ceiling((Math.Abs(sweep) / (Math.PI / 2)) - 1e-9));
            var step = sweep / steps;

            // A negative step makes k negative, which flips the tangent direction for clockwise
            // arcs. For a quarter turn, k ≈ 0.5523 × radius.
            var k = 4.0 / 3 * Math.Tan(step / 4) * radius;
            var theta = from;

            for (var i = 0; i < steps; ++i)
            {
                var end = theta + step;

                var a = new PointD(centre.X + (radius * Math.Cos(theta)), centre.Y + (radius * Math.Sin(theta)));
                var b = new PointD(centre.X + (radius * Math.Cos(end)), centre.Y + (radius * Math.Sin(end)));

                // The control points lie along the tangents at both ends.
                var c1 = new PointD(a.X - (k * Math.Sin(theta)), a.Y + (k * Math.Cos(theta)));
                var c2 = new PointD(b.X + (k * Math.Sin(end)), b.Y - (k * Math.Cos(end)));

                // The curves start from whatever point the pen holds, and ArcTo moves the pen to
                // each arc point b in turn.
                CurveTo(c1, c2, b);
                theta = end;
            }

            return this;
        }

        /// <summary>The finished outline; an empty one comes back an empty outline.</summary>
        public ShapePath Build() => _ops.Count == 0 ? Empty : new([.. _ops]);
    }
}
