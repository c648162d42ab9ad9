/*
 * Works out where a new picture goes on a page. FittedSize picks its size, RectCentredAt clamps a
 * rectangle of that size around a point such as the one CentreOfVisiblePart gives, and FreeSlot
 * shifts it diagonally until it no longer sits on an existing picture. Each shift moves by
 * CascadeStep toward larger x and smaller y.
 */
using Galvorix.Core.Geometry;
namespace Galvorix.Core.Pictures;
public static class ImagePlacement
{
    public const double PageFraction = 0.4, MinimumShortSide = 24, CascadeStep = 18;
    public const int CascadeLimit = 20;
    public static SizeD FittedSize(SizeD natural, SizeD page)
    {
        double w = Math.Max(natural.Width, 1), h = Math.Max(natural.Height, 1), budgetW = Math.Max(page.Width * PageFraction, 1), budgetH = Math.Max(page.Height * PageFraction, 1);
        // Shrinks the picture to fit 40% of the page in both directions, but never enlarges it
        // here.
        double scale = Math.Min(Math.Min(budgetW / w, budgetH / h), 1);
        // Example: 2000x100 on a 600x800 page gives scale 0.12, so the short side is 12 < 24. Fits
        // is 0.3, so scale becomes 0.24 and the result is 480x24. A tiny picture can be enlarged
        // in this branch.
        if (Math.Min(w, h) * scale < MinimumShortSide)
        {
            double fits = Math.Min(Math.Max(page.Width, 1) / w, Math.Max(page.Height, 1) / h);
            scale = Math.Min(MinimumShortSide / Math.Min(w, h), fits);
        }
        return new(w * scale, h * scale);
    }
    public static RectD RectCentredAt(SizeD size, PointD centre, RectD page)
    {
        double x = centre.X - size.Width / 2, y = centre.Y - size.Height / 2;
        // When the size exceeds the page, the outer Max wins and the rectangle starts at the
        // page's minimum edge.
        x = Math.Max(page.MinX, Math.Min(x, page.MaxX - size.Width)); y = Math.Max(page.MinY, Math.Min(y, page.MaxY - size.Height)); return new(x, y, size.Width, size.Height);
    }
    public static PointD CentreOfVisiblePart(RectD visible, RectD page)
    {
        RectD vis = Intersection(visible, page) ?? new RectD(page.MidX, page.MidY, 0, 0);
        return vis.Width > 0 && vis.Height > 0 ? new(vis.MidX, vis.MidY) : new(page.MidX, page.MidY);
    }
    public static RectD FreeSlot(RectD rect, IReadOnlyList<RectD> taken, RectD page)
    {
        // Allows a half-point tolerance in both position and size.
        static bool Same(RectD a, RectD b) => Math.Abs(a.MinX - b.MinX) < .5 && Math.Abs(a.MinY - b.MinY) < .5 && Math.Abs(a.Width - b.Width) < .5 && Math.Abs(a.Height - b.Height) < .5;
        ArgumentNullException.ThrowIfNull(taken); var candidate = rect;
        for (int attempt = 0; attempt < CascadeLimit; attempt++)
        {
            if (!taken.Any(o => Same(o, candidate))) return candidate;
            var next = RectCentredAt(new(candidate.Width, candidate.Height), new(candidate.MidX + CascadeStep, candidate.MidY - CascadeStep), page);
            // Clamping has pinned it at a page edge, so further steps would not move it.
            if (next == candidate) return candidate;
            candidate = next;
        }
        // After CascadeLimit tries, the last candidate is returned even if it is still taken.
        return candidate;
    }
    public static PointD CascadeCentre(PointD target, int index) => new(target.X + index * CascadeStep, target.Y - index * CascadeStep);
    public static SizeD FittedToPage(SizeD size, SizeD page)
    { double scale = Math.Min(1, Math.Min(page.Width / Math.Max(size.Width, 1), page.Height / Math.Max(size.Height, 1))); return new(size.Width * scale, size.Height * scale); }
    internal static RectD? Intersection(RectD a, RectD b)
    {
        if (a.IsNull || b.IsNull) return null;
        double x0 = Math.Max(a.MinX, b.MinX), x1 = Math.Min(a.MaxX, b.MaxX), y0 = Math.Max(a.MinY, b.MinY), y1 = Math.Min(a.MaxY, b.MaxY);
        // Rectangles that only touch give a zero-size result rather than null, and
        // CentreOfVisiblePart treats that as no overlap.
        return x1 < x0 || y1 < y0 ? null : new RectD(x0, y0, x1 - x0, y1 - y0);
    }
}
