using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Shapes;

/// <summary>
/// Geometry for a page shape, in page points (origin at the left of the page, y growing
/// UP — the same space the renderer draws).
///
/// Pure functions: no renderer and no session behind them, so they can be tested with
/// plain numbers.
/// </summary>
public static class ShapeGeometry
{
    /// <summary>What a shape takes when a click leaves none of its own.</summary>
    public const double DefaultSide = 72;
    /// <summary>
    /// A non-uniform closed shape's default height; DefaultRect keeps DefaultSide as the width, so
    /// the plain-click box is 72 by 48.
    /// </summary>
    public const double DefaultShortSide = 48;

    /// <summary>A side driven below this on a grab is refused, not collapsed to zero.</summary>
    public const double MinimumSide = 8;

    /// <summary>A press-and-release that never reached this is a click.</summary>
    public const double ClickSlop = 3;

    /// <summary>How close, in view points, a point must come to ink to start a move.</summary>
    public const double LineReach = 6;

    /// <summary>The ratio between a star's inner and outer radius.</summary>
    public const double StarInnerRatio = 0.382;

    /// <summary>Never shorter than this, so a very thin arrow is still a visible arrow.</summary>
    public const double MinimumHeadLength = 6;

    /// <summary>The shortest a drag the user meant to draw is kept. Anything shorter carries
    /// no usable direction; the press falls back to the default.</summary>
    public const double MinimumDrawn = 2;

    /// <summary>The size of a selected shape's handle, in view points, and the slop either
    /// side of it that still catches a press.</summary>
    public const double HandleSize = 11;
    public const double HandleSlop = 3;

    /// <summary>How far a press must slip before it moves a shape.</summary>
    public const double MoveSlop = 2;

    /// <summary>
    /// Forces a point into the page.
    /// </summary>
    public static PointD Clamped(PointD point, RectD page) =>
        new(
            Math.Min(Math.Max(point.X, page.MinX), page.MaxX),
            Math.Min(Math.Max(point.Y, page.MinY), page.MaxY));

    /// <summary>
    /// Fits a box to the page WITHOUT changing its size more than the page forces: a shape a
    /// click dropped at the page's edge, or a move that would otherwise carry part of it off,
    /// ends on the page.
    /// </summary>
    public static RectD Fitted(RectD rect, RectD page)
    {
        // The size shrinks only when the page itself is smaller, so a 100-wide box on an 80-wide
        // page ends 80 wide and flush with the left edge.
        var width = Math.Min(rect.Width, page.Width);
        var height = Math.Min(rect.Height, page.Height);

        // The inner Min pulls the box back from the far edge first; the outer Max then wins at the
        // near edge, which only matters once the width has been cut to the page's.
        var x = Math.Max(page.MinX, Math.Min(rect.MinX, page.MaxX - width));
        var y = Math.Max(page.MinY, Math.Min(rect.MinY, page.MaxY - height));

        return new RectD(x, y, width, height);
    }

    /// <summary>
    /// The rectangle a drag holding Shift (or a shape that is always square) draws: both
    /// sides equal to the longer of the two, kept on the page, grown from the corner pressed.
    /// Otherwise the rectangle spanned by the press and the pointer.
    /// </summary>
    public static RectD DraftRect(
        ShapeKind kind,
        PointD pressed,
        PointD pointer,
        bool shift,
        RectD page)
    {
        // Both points are clamped first, so the reach below is never negative and the rectangle
        // never starts off the page.
        var a = Clamped(pressed, page);
        var b = Clamped(pointer, page);
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;

        if (kind.IsUniform() || shift)
        {
            // The reach is measured in the direction the pointer went, so a square grown leftward
            // from x = 50 on a page starting at 0 can be at most 50 across.
            var reachX = dx < 0 ? a.X - page.MinX : page.MaxX - a.X;
            var reachY = dy < 0 ? a.Y - page.MinY : page.MaxY - a.Y;
            // The longer drag side, capped by the room both ways; e.g. dx = 30, dy = -10 with 20
            // of room below gives a 20-point square running right and down.
            var side = Math.Max(
                0,
                Math.Min(
                    Math.Min(Math.Max(Math.Abs(dx), Math.Abs(dy)), reachX),
                    reachY));

            // A zero delta counts as positive, so a drag along one axis still grows the square up
            // or right.
            dx = dx < 0 ? -side : side;
            dy = dy < 0 ? -side : side;
        }

        // Min and Abs normalise a drag in any direction into a rectangle with positive width and
        // height.
        return new RectD(
            Math.Min(a.X, a.X + dx),
            Math.Min(a.Y, a.Y + dy),
            Math.Abs(dx),
            Math.Abs(dy));
    }

    /// <summary>
    /// The two ends of a line or an arrow being dragged out: both kept inside the line's
    /// room on the page, and on Shift the pointer's end snapped to whole 45-degree steps
    /// about the pressed end, then pulled back so the line still fits.
    /// </summary>
    public static (PointD Start, PointD End) DraftLine(
        PointD pressed,
        PointD pointer,
        bool shift,
        double weight,
        RectD page)
    {
        // Ends are kept inside the room, not the page, so the stroke and any arrowhead drawn past
        // an end still land on the page.
        var room = LineRoom(page, weight);
        var start = Clamped(pressed, room);
        var end = Clamped(pointer, room);

        if (shift)
        {
            // The snap keeps the length but can turn the end off the room; KeptInside shortens it
            // along the snapped direction, and the final clamp absorbs rounding at the edge.
            end = Clamped(KeptInside(room, start, Snapped45(end, start)), room);
        }

        return (start, end);
    }

    /// <summary>
    /// What a shape being dragged out looks like right now, in page points — for a line or an
    /// arrow, what <see cref="DraftLine"/> computes for it; otherwise the rectangle dragged out.
    /// </summary>
    public static ShapeDraft Draft(
        ShapeKind kind,
        PointD pressed,
        PointD pointer,
        bool shift,
        double weight,
        RectD page)
    {
        if (!kind.IsLine())
        {
            return new ShapeDraft.Box(
                DraftRect(kind, pressed, pointer, shift, page));
        }

        var (start, end) = DraftLine(pressed, pointer, shift, weight, page);
        return new ShapeDraft.Ends(start, end);
    }

    /// <summary>What a drag of any kind ended as: kept once it is at least
    /// <see cref="MinimumDrawn"/> across (a rectangle's each way, a line's two ends apart by
    /// their full length); otherwise the shape drops at its default, so a click still draws.</summary>
    public static ShapeDraft Released(ShapeKind kind, ShapeDraft draft, PointD pressed, double weight, RectD page)
    {
        // Both sides must reach MinimumDrawn; a long drag that is flat in either direction falls
        // through to the default shape.
        if (draft is ShapeDraft.Box { Rect.Width: >= MinimumDrawn, Rect.Height: >= MinimumDrawn } box)
        {
            return box;
        }

        // A line counts by its full length, so a purely horizontal drag is kept even though it has
        // no height.
        if (draft is ShapeDraft.Ends ends
            && Hypot(ends.End.X - ends.Start.X, ends.End.Y - ends.Start.Y) >= MinimumDrawn)
        {
            return ends;
        }

        // The kind, not the draft's case, picks the fallback, so a click always yields the shape's
        // own default.
        if (kind.IsLine())
        {
            var (defaultStart, defaultEnd) = DefaultLine(pressed, weight, page);
            return new ShapeDraft.Ends(defaultStart, defaultEnd);
        }

        return new ShapeDraft.Box(DefaultRect(kind, pressed, page));
    }

    /// <summary>Whether movement has carried a press past what a click excuses
    /// (<see cref="ClickSlop"/> view points).</summary>
    public static bool IsDrag(double viewDx, double viewDy) => Hypot(viewDx, viewDy) >= ClickSlop;

    /// <summary>
    /// The point at the same distance from the anchor, turned to the nearest whole
    /// 45-degree step.
    /// </summary>
    public static PointD Snapped45(PointD point, PointD anchor)
    {
        var dx = point.X - anchor.X;
        var dy = point.Y - anchor.Y;
        var length = Hypot(dx, dy);
        // A zero-length vector has no angle; the point is returned unchanged.
        if (length <= 0)
        {
            return point;
        }

        var step = Math.PI / 4;
        // Rounding away from zero sends an exact 22.5-degree midpoint to the step further from the
        // x axis; a result of plus or minus pi both mean pointing left.
        var angle = Math.Round(Math.Atan2(dy, dx) / step, MidpointRounding.AwayFromZero) * step;
        return new PointD(anchor.X + length * Math.Cos(angle), anchor.Y + length * Math.Sin(angle));
    }

    /// <summary>
    /// The end pulled back toward the anchor, along the same direction, until it lies inside
    /// the page.
    /// </summary>
    public static PointD KeptInside(RectD page, PointD anchor, PointD end)
    {
        var dx = end.X - anchor.X;
        var dy = end.Y - anchor.Y;
        // Starts at 1, so an end already inside is left where it is; each axis may only shorten
        // the fraction.
        var fraction = 1.0;

        if (dx > 0)
        {
            fraction = Math.Min(fraction, (page.MaxX - anchor.X) / dx);
        }
        else if (dx < 0)
        {
            fraction = Math.Min(fraction, (page.MinX - anchor.X) / dx);
        }

        if (dy > 0)
        {
            fraction = Math.Min(fraction, (page.MaxY - anchor.Y) / dy);
        }
        else if (dy < 0)
        {
            fraction = Math.Min(fraction, (page.MinY - anchor.Y) / dy);
        }

        // The clamp to [0, 1] covers an anchor already outside the page, where an axis ratio can
        // come out negative or above 1.
        fraction = Math.Max(0, Math.Min(1, fraction));
        return new PointD(anchor.X + dx * fraction, anchor.Y + dy * fraction);
    }

    /// <summary>
    /// A click on a closed shape: centred on the click, square for a uniform shape or a star,
    /// otherwise wider than tall, and fitted to the page.
    /// </summary>
    public static RectD DefaultRect(ShapeKind kind, PointD centre, RectD page)
    {
        // Stars count as square here alongside uniform kinds; other closed shapes get a 72 by 48
        // box.
        var height = kind.IsUniform() || kind == ShapeKind.Star ? DefaultSide : DefaultShortSide;
        return Fitted(
            new RectD(centre.X - DefaultSide / 2, centre.Y - height / 2, DefaultSide, height),
            page);
    }

    /// <summary>
    /// A click on a line or an arrow: a level line centred on the click, kept inside the
    /// line's room on the page.
    /// </summary>
    public static (PointD Start, PointD End) DefaultLine(PointD centre, double weight, RectD page)
    {
        var room = LineRoom(page, weight);
        // Halving the capped length keeps the default line no longer than the room is wide.
        var half = Math.Min(DefaultSide, room.Width) / 2;

        var minX = centre.X - half;
        var maxX = centre.X + half;
        // A line that overruns one side is slid over by the same amount, keeping its length; the
        // two checks run in order, so the right edge has the last word.
        if (minX < room.MinX)
        {
            maxX += room.MinX - minX;
            minX = room.MinX;
        }

        if (maxX > room.MaxX)
        {
            minX -= maxX - room.MaxX;
            maxX = room.MaxX;
        }

        // Only y is clamped; the line is always level at the click's height, or at the nearest
        // height inside the room.
        var y = Math.Min(Math.Max(centre.Y, room.MinY), room.MaxY);

        return (new PointD(minX, y), new PointD(maxX, y));
    }

    /// <summary>How far, from a line's own ends outward, the line's bounds run: room for the
    /// stroke and an arrowhead, plus a small margin.</summary>
    public static double LinePad(double weight)
    {
        // The weight is clamped by the catalog first, so the pad is never computed from an
        // out-of-range weight.
        var w = ShapeStyleCatalog.ClampedWeight(weight);
        // The larger of the stroke allowance and the arrowhead's half width plus the weight, plus
        // 4; a weight of 2 gives max(3, 3 + 2) + 4 = 9.
        return Math.Max(1.5 * w, HeadHalfWidth(w) + w) + 4;
    }

    /// <summary>How long, along the line, an arrowhead is drawn for a given weight — three of
    /// its widths, at least six points.</summary>
    public static double HeadLength(double weight) =>
        Math.Max(3 * ShapeStyleCatalog.ClampedWeight(weight), MinimumHeadLength);

    /// <summary>Half the arrowhead's own width.</summary>
    public static double HeadHalfWidth(double weight) => HeadLength(weight) / 2;

    /// <summary>
    /// The rectangle a line's own geometry can occupy: the span of its two ends, padded by
    /// <see cref="LinePad"/> on every side.
    /// </summary>
    public static RectD LineBounds(PointD start, PointD end, double weight)
    {
        var pad = LinePad(weight);
        return new RectD(
            Math.Min(start.X, end.X) - pad,
            Math.Min(start.Y, end.Y) - pad,
            Math.Abs(end.X - start.X) + 2 * pad,
            Math.Abs(end.Y - start.Y) + 2 * pad);
    }

    /// <summary>
    /// The rectangle one of a line's ends may sit inside: the page inset by the line's pad,
    /// so the line's bounds stay on the page; the whole page if the inset leaves nothing.
    /// </summary>
    public static RectD LineRoom(RectD page, double weight)
    {
        var pad = LinePad(weight);
        var width = page.Width - 2 * pad;
        var height = page.Height - 2 * pad;
        // A page too small to inset hands back the whole page, so the ends are still clamped
        // somewhere rather than into an empty rectangle.
        if (width <= 0 || height <= 0)
        {
            return page;
        }

        return new RectD(page.X + pad, page.Y + pad, width, height);
    }

    /// <summary>
    /// What moving one of a selected line's two ends to a drag leaves: the dragged end under
    /// the pointer clamped into the line's room, and — on Shift — along whole 45-degree steps
    /// about the end that is not being moved, then pulled back so the line still fits.
    /// </summary>
    public static (PointD Start, PointD End) MovedLineEnd(
        PointD start,
        PointD end,
        bool movingStart,
        PointD pointer,
        bool shift,
        double weight,
        RectD page)
    {
        var room = LineRoom(page, weight);
        // The end not being dragged never moves, and it anchors the Shift snap.
        var anchor = movingStart ? end : start;
        var dragged = Clamped(pointer, room);

        if (shift)
        {
            // The same snap, pull-back and clamp as DraftLine, about the fixed end rather than the
            // pressed one.
            dragged = Clamped(KeptInside(room, anchor, Snapped45(dragged, anchor)), room);
        }

        return movingStart ? (dragged, end) : (start, dragged);
    }

    /// <summary>
    /// A corner resize: the corner opposite the one grabbed holds still while the grabbed
    /// corner follows the pointer, each side kept on the page and no shorter than
    /// <see cref="MinimumSide"/> where the page leaves room for it; <paramref name="uniform"/>
    /// keeps both sides equal.
    /// </summary>
    public static RectD Resized(RectD start, FrameCorner corner, PointD pointer, bool uniform, RectD page)
    {
        // The pointer is clamped to the page first, so the grabbed corner can never be placed off
        // the page.
        var at = Clamped(pointer, page);
        var dragsLeft = corner is FrameCorner.TopLeft or FrameCorner.BottomLeft;
        var dragsBottom = corner is FrameCorner.BottomLeft or FrameCorner.BottomRight;

        // The anchor is the corner opposite the one grabbed; it stays fixed through the whole
        // resize.
        var anchorX = dragsLeft ? start.MaxX : start.MinX;
        var anchorY = dragsBottom ? start.MaxY : start.MinY;

        // How far the dragged corner may still travel, each way, before it leaves the page.
        var reachX = Math.Max(0, dragsLeft ? anchorX - page.MinX : page.MaxX - anchorX);
        var reachY = Math.Max(0, dragsBottom ? anchorY - page.MinY : page.MaxY - anchorY);

        // The minimum side, unless the page leaves less room than that.
        var minimumX = Math.Min(MinimumSide, reachX);
        var minimumY = Math.Min(MinimumSide, reachY);

        // A pointer dragged past the anchor gives a negative span, which the minimum turns into
        // MinimumSide, so the rectangle never flips across its anchor.
        var width = Math.Max(
            Math.Min(dragsLeft ? anchorX - at.X : at.X - anchorX, reachX),
            minimumX);
        var height = Math.Max(
            Math.Min(dragsBottom ? anchorY - at.Y : at.Y - anchorY, reachY),
            minimumY);

        if (uniform)
        {
            // Square on the longer side, capped by both reaches, never below the smaller minimum,
            // so the square still fits the page.
            height = width = Math.Max(
                Math.Min(Math.Min(Math.Max(width, height), reachX), reachY),
                Math.Min(minimumX, minimumY));
        }

        // For a left or bottom grab the rectangle grows back from the anchor, so the anchor stays
        // its right or top edge.
        return new RectD(
            dragsLeft ? anchorX - width : anchorX,
            dragsBottom ? anchorY - height : anchorY,
            width,
            height);
    }

    /// <summary>
    /// Which of a shape's four corners is nearest the point; on a tie, the first of
    /// bottom-left, bottom-right, top-left, top-right.
    /// </summary>
    public static FrameCorner NearestCorner(RectD box, PointD pagePoint)
    {
        var corners = new (FrameCorner Corner, double X, double Y)[]
        {
            (FrameCorner.BottomLeft, box.MinX, box.MinY),
            (FrameCorner.BottomRight, box.MaxX, box.MinY),
            (FrameCorner.TopLeft, box.MinX, box.MaxY),
            (FrameCorner.TopRight, box.MaxX, box.MaxY),
        };

        var best = corners[0];
        var bestHypot = Hypot(best.X - pagePoint.X, best.Y - pagePoint.Y);

        for (var index = 1; index < corners.Length; index++)
        {
            var candidate = corners[index];
            var candidateHypot = Hypot(candidate.X - pagePoint.X, candidate.Y - pagePoint.Y);
            // Strict less-than keeps the earlier corner on a tie, which gives the documented
            // bottom-left-first order.
            if (candidateHypot < bestHypot)
            {
                best = candidate;
                bestHypot = candidateHypot;
            }
        }

        return best.Corner;
    }

    /// <summary>
    /// Where the shape's corner handles sit on screen, in view points: one handle centred on
    /// each corner.
    /// </summary>
    public static IReadOnlyList<RectD> CornerHandleRects(RectD selectionInView)
    {
        var r = selectionInView;
        return new RectD[]
        {
            new(r.MinX - HandleSize / 2, r.MinY - HandleSize / 2, HandleSize, HandleSize),
            new(r.MaxX - HandleSize / 2, r.MinY - HandleSize / 2, HandleSize, HandleSize),
            new(r.MinX - HandleSize / 2, r.MaxY - HandleSize / 2, HandleSize, HandleSize),
            new(r.MaxX - HandleSize / 2, r.MaxY - HandleSize / 2, HandleSize, HandleSize),
        };
    }

    /// <summary>Whether a view point falls on one of a shape's corner handles, including
    /// <see cref="HandleSlop"/>.</summary>
    public static bool HitsCornerHandle(RectD selectionInView, PointD viewPoint)
        => CornerHandleRects(selectionInView).Any(h => HandleHit(h, viewPoint));

    /// <summary>
    /// Which of a line's two ends a view point grabs: true for the start, false for the end,
    /// null when it grabs neither. The start wins where both handles overlap.
    /// </summary>
    public static bool? PickLineEnd(PointD startView, PointD endView, PointD viewPoint)
    {
        var (startHandle, endHandle) = LineHandleRects(startView, endView);
        // The start is tested first, so it wins where the two handles overlap on a short line.
        if (HandleHit(startHandle, viewPoint))
        {
            return true;
        }

        if (HandleHit(endHandle, viewPoint))
        {
            return false;
        }

        return null;
    }

    /// <summary>Where a line's two handles sit on screen, in view points: one grab point at
    /// each end.</summary>
    public static (RectD Start, RectD End) LineHandleRects(PointD startView, PointD endView)
    {
        static RectD Disc(PointD centre) => new(
            centre.X - HandleSize / 2,
            centre.Y - HandleSize / 2,
            HandleSize,
            HandleSize);

        return (Disc(startView), Disc(endView));
    }

    /// <summary>Whether a view point falls inside a handle's own rectangle plus
    /// <see cref="HandleSlop"/>.</summary>
    public static bool HandleHit(RectD handle, PointD viewPoint)
    {
        // A negative inset grows the handle by the slop on every side, giving an 11 + 2 × 3 =
        // 17-point target.
        return handle.Inset(-HandleSlop, -HandleSlop).Contains(viewPoint.X, viewPoint.Y);
    }

    /// <summary>The ten outline points of a five-pointed star, outer point at the top, alternating
    /// outer and inner, stretched to fill the rectangle less the inset.</summary>
    public static IReadOnlyList<PointD> StarPoints(RectD rect, double inset)
    {
        var raw = new PointD[10];
        for (var step = 0; step < 10; step++)
        {
            // Starts at the top and steps 36 degrees clockwise; even steps are outer points, odd
            // steps inner.
            var angle = Math.PI / 2 - step * Math.PI / 5;
            var radius = step % 2 == 0 ? 1.0 : StarInnerRatio;
            raw[step] = new PointD(radius * Math.Cos(angle), radius * Math.Sin(angle));
        }

        // The unit star is wider than it is tall and sits off-centre vertically, so it is
        // stretched by its own extents rather than by the unit circle.
        var minX = raw.Min(p => p.X);
        var maxX = raw.Max(p => p.X);
        var minY = raw.Min(p => p.Y);
        var maxY = raw.Max(p => p.Y);

        var boundsW = rect.Width - 2 * inset;
        var boundsH = rect.Height - 2 * inset;

        // A rectangle left with no room after the inset collapses the star to ten copies of its
        // middle, keeping the count the callers expect.
        if (boundsW <= 0 || boundsH <= 0 || maxX <= minX || maxY <= minY)
        {
            return Enumerable.Repeat(new PointD(rect.MidX, rect.MidY), 10).ToList();
        }

        var boundsX = rect.X + inset;
        var boundsY = rect.Y + inset;

        return raw.Select(p => new PointD(
            boundsX + (p.X - minX) / (maxX - minX) * boundsW,
            boundsY + (p.Y - minY) / (maxY - minY) * boundsH))
            .ToList();
    }

    /// <summary>
    /// Where a five-pointed star's own centre lies, which is not the centre of its bounding
    /// rectangle: the outline of <see cref="StarPoints"/> reaches higher above its centre than
    /// below it. A degenerate rectangle falls back to its middle.
    /// </summary>
    public static PointD StarCentre(RectD rect, double inset)
    {
        // These are the extremes of the unit star from StarPoints, taken in closed form, so the
        // centre agrees with the same stretch StarPoints applies.
        var minX = -Math.Cos(Math.PI / 10);  // outer point, left
        var maxX = Math.Cos(Math.PI / 10);   // outer point, right
        var minY = -Math.Cos(Math.PI / 5);   // outer points, bottom
        var maxY = 1.0;                      // outer point, top

        var boundsW = rect.Width - 2 * inset;
        var boundsH = rect.Height - 2 * inset;

        if (boundsW <= 0 || boundsH <= 0)
        {
            return new PointD(rect.MidX, rect.MidY);
        }

        var boundsX = rect.X + inset;
        var boundsY = rect.Y + inset;

        return new PointD(
            boundsX + (0 - minX) / (maxX - minX) * boundsW,
            boundsY + (0 - minY) / (maxY - minY) * boundsH);
    }

    /// <summary>
    /// <see cref="LineReach"/> view points expressed in page points. <paramref name="scale"/>
    /// is view points per page point; it is never taken below 0.01.
    /// </summary>
    public static double Reach(double scale) => LineReach / Math.Max(scale, 0.01);

    /// <summary>Straight-line distance from a point to a whole segment, the segment's length
    /// included rather than only its infinite line — without that clamp a point just past either
    /// end of a line would still count as hitting it.</summary>
    public static double Distance(PointD p, PointD a, PointD b)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var lengthSq = vx * vx + vy * vy;
        // A zero-length segment is just a point, and dividing by its length would give NaN.
        if (lengthSq <= 0)
        {
            return Hypot(p.X - a.X, p.Y - a.Y);
        }

        // t is the projection clamped to [0, 1], so the nearest point is always on the segment
        // itself.
        var t = Math.Max(0, Math.Min(1, ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lengthSq));
        return Hypot(p.X - (a.X + t * vx), p.Y - (a.Y + t * vy));
    }

    /// <summary>
    /// Whether a point, in the same coordinate space the two ends are measured in, falls on a
    /// line: within half the line's weight of it, or within the reach, whichever is larger.
    /// </summary>
    public static bool LineHit(PointD point, PointD start, PointD end, double weight, double reach)
        => Distance(point, start, end) <= Math.Max(weight / 2, reach);

    /// <summary>
    /// Whether a point falls on a closed shape's own ink: an unfilled outline only the band of
    /// its own stroke (with the reach's slop inward and outward); a filled shape anywhere inside
    /// its bounds plus the reach. Measures against the stroke's centreline: the rectangle inset
    /// by half the weight, clamped so a heavy outline on a small shape never inverts it.
    /// </summary>
    public static bool ClosedHit(PointD point, ShapeKind kind, RectD rect, bool filled, double weight, double reach)
    {
        if (filled)
        {
            // Filled shapes, stars and ellipses included, hit on their bounding rectangle, so the
            // corners outside an ellipse also count.
            return rect.Inset(-reach, -reach).Contains(point.X, point.Y);
        }

        // Capped at half of each side so a heavy stroke on a small shape never gives a negative
        // inset size.
        var inset = Math.Min(Math.Min(weight / 2, rect.Width / 2), rect.Height / 2);
        var centre = rect.Inset(inset, inset);
        return EdgeDistance(point, kind, centre) <= Math.Max(weight / 2, reach);
    }

    /// <summary>Distance from a point to a shape's own outline (an ellipse's, measured along
    /// the ray from its centre; a star's, taken as its own ten-point polygon; anything else,
    /// its bounding rectangle).</summary>
    public static double EdgeDistance(PointD point, ShapeKind kind, RectD rect)
    {
        switch (kind)
        {
            case ShapeKind.Circle:
            case ShapeKind.Oval:
            {
                var semiX = rect.Width / 2;
                var semiY = rect.Height / 2;
                var dx = point.X - rect.MidX;
                var dy = point.Y - rect.MidY;
                var radius = Hypot(dx, dy);

                // A flat ellipse has no outline to scale to; the distance to its middle is used
                // instead.
                if (semiX <= 0 || semiY <= 0)
                {
                    return radius;
                }

                // At the exact middle the ray has no direction; the nearer semi-axis is the
                // distance.
                if (radius <= 0)
                {
                    return Math.Min(semiX, semiY);
                }

                // Scale takes the point's radius onto the ellipse along the same ray; this only
                // approximates the true nearest distance, most loosely on thin ellipses.
                var scale = 1 / Math.Sqrt(dx * dx / (semiX * semiX) + dy * dy / (semiY * semiY));
                return Math.Abs(radius - radius * scale);
            }
            case ShapeKind.Star:
            {
                // Zero inset here because ClosedHit has already moved the rectangle to the
                // stroke's centreline.
                var points = StarPoints(rect, 0);
                var best = double.PositiveInfinity;
                for (var step = 0; step < points.Count; step++)
                {
                    best = Math.Min(best, Distance(point, points[step], points[(step + 1) % points.Count]));
                }

                return best;
            }
            default:
            {
                // Any other kind is measured against the rectangle's four edges as a closed
                // outline.
                var points = new[]
                {
                    new PointD(rect.MinX, rect.MinY),
                    new PointD(rect.MaxX, rect.MinY),
                    new PointD(rect.MaxX, rect.MaxY),
                    new PointD(rect.MinX, rect.MaxY),
                };

                var best = double.PositiveInfinity;
                for (var step = 0; step < points.Length; step++)
                {
                    best = Math.Min(best, Distance(point, points[step], points[(step + 1) % points.Length]));
                }

                return best;
            }
        }
    }

    internal static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
}
