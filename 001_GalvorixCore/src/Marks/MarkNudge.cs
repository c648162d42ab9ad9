using Galvorix.Core.Geometry;

namespace Galvorix.Core.Marks;

/// <summary>
/// Arrow-key placement of a selected mark — the keyboard's answer to the imprecise
/// pointer. Pure model: a page delta per press, and the rect a mark would move to
/// clamped onto the page.
/// </summary>
public static class MarkNudge
{
    /// <summary>One press: a point in page space — never a view-space pixel, so the
    /// amount survives any zoom.</summary>
    public const double Step = 1;

    /// <summary>Shift's amount: ten presses' worth, so a long walk across the page
    /// stays a handful of keystrokes.</summary>
    public const double CoarseStep = 10;

    /// <summary>Which way an arrow points on screen, as a unit vector: +y is up.</summary>
    public static PointD ViewDirection(NudgeArrow arrow) => arrow switch
    {
        NudgeArrow.Left => new PointD(-1, 0),
        NudgeArrow.Right => new PointD(1, 0),
        NudgeArrow.Up => new PointD(0, 1),
        _ => new PointD(0, -1),
    };

    /// <summary>The page-space step for one press: the view direction carried through
    /// the inverse of the linear part of <paramref name="pageToView"/>, normalised and
    /// scaled to <see cref="Step"/> or <see cref="CoarseStep"/>. A singular transform
    /// uses the view direction as is.</summary>
    public static PointD PageDelta(NudgeArrow arrow, bool coarse, Affine pageToView)
    {
        var step = coarse ? CoarseStep : Step;
        var view = ViewDirection(arrow);

        // A near-zero determinant means the linear part cannot be inverted.
        if (Math.Abs(pageToView.A * pageToView.D - pageToView.B * pageToView.C) <= 1e-9)
            return new PointD(view.X * step, view.Y * step);

        // Drop the translation: only the linear part carries a direction.
        var (dx, dy) = new Affine(pageToView.A, pageToView.B, pageToView.C, pageToView.D, 0, 0)
            .Invert().Apply(view.X, view.Y);

        // Tidy trig's own absorption — sin(270°) is -1.8E-16, not 0 — back to its
        // cardinal; and never divide zero by zero in the general fallback.
        static double Tidy(double v) => Math.Abs(v) < 1e-6 ? 0 : v;
        // Normalising keeps each press one step long even when the view is zoomed or scaled.
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A vanishing direction would divide zero by zero, so the raw view direction is used
        // instead.
        if (length <= 1e-9) return new PointD(view.X * step, view.Y * step);

        // Under a 90° rotation the inverse gives roughly (1.8E-16, -1); Tidy makes that (0, -1)
        // before it is scaled.
        return new PointD(Tidy(dx / length) * step, Tidy(dy / length) * step);
    }

    /// <summary>The rect a step from <paramref name="rect"/> leads to, each axis clamped
    /// onto <paramref name="page"/>; the size is never changed by a keypress.</summary>
    public static RectD Moved(RectD rect, PointD delta, RectD page)
    {
        // Each axis is clamped independently, so a move blocked at one edge still moves along the
        // other axis.
        var (wantedX, wantedY) = (rect.X + delta.X, rect.Y + delta.Y);
        // The minimum is applied last, so a rect wider than the page lands at MaxX - Width, left
        // of MinX.
        var x = Math.Min(Math.Max(wantedX, page.MinX), page.MaxX - rect.Width);
        var y = Math.Min(Math.Max(wantedY, page.MinY), page.MaxY - rect.Height);
        return new RectD(x, y, rect.Width, rect.Height);
    }
}
