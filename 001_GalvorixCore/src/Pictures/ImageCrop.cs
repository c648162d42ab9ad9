using Galvorix.Core.Geometry;

namespace Galvorix.Core.Pictures;

/// <summary>
/// A picture's crop: the kept part of the image as fractions of the whole, y-up (MinY is the
/// bottom edge, MaxY the top). <see cref="Unit"/> keeps everything. The crop's rectangle is
/// stretched over the picture's frame, so the whole image reaches past the frame on cropped sides.
/// </summary>
public static class ImageCrop
{
    private const double Tolerance = 1e-9;

    /// <summary>The crop that keeps the whole image.</summary>
    public static RectD Unit { get; } = new(0, 0, 1, 1);

    public static bool IsUnit(RectD crop) =>
        Math.Abs(crop.X) < Tolerance && Math.Abs(crop.Y) < Tolerance &&
        Math.Abs(crop.Width - 1) < Tolerance && Math.Abs(crop.Height - 1) < Tolerance;

    /// <summary>The crop clamped into the unit square; <see cref="Unit"/> when nothing valid is left.</summary>
    public static RectD Sanitized(RectD crop)
    {
        if (crop.IsNull || !double.IsFinite(crop.X) || !double.IsFinite(crop.Y) ||
            !double.IsFinite(crop.Width) || !double.IsFinite(crop.Height))
            return Unit;
        double minX = Math.Clamp(crop.MinX, 0, 1), maxX = Math.Clamp(crop.MaxX, 0, 1);
        double minY = Math.Clamp(crop.MinY, 0, 1), maxY = Math.Clamp(crop.MaxY, 0, 1);
        return maxX - minX <= Tolerance || maxY - minY <= Tolerance
            ? Unit
            : RectD.FromEdges(minX, minY, maxX, maxY);
    }

    /// <summary>The rectangle the whole image covers when <paramref name="crop"/> fills <paramref name="shown"/>.</summary>
    public static RectD FullRect(RectD shown, RectD crop)
    {
        RectD c = Sanitized(crop);
        double w = shown.Width / c.Width, h = shown.Height / c.Height;
        return new RectD(shown.X - c.X * w, shown.Y - c.Y * h, w, h);
    }

    /// <summary>The crop that shows <paramref name="kept"/> of an image covering <paramref name="full"/>.</summary>
    public static RectD Crop(RectD kept, RectD full)
    {
        if (!(full.Width > 0) || !(full.Height > 0)) return Unit;
        return Sanitized(new RectD((kept.X - full.X) / full.Width, (kept.Y - full.Y) / full.Height,
                                   kept.Width / full.Width, kept.Height / full.Height));
    }

    /// <summary>
    /// How far the kept rectangle may grow: the whole image where it lies on the page; null when
    /// the two do not overlap.
    /// </summary>
    public static RectD? Limit(RectD full, RectD page)
    {
        double minX = Math.Max(full.MinX, page.MinX), maxX = Math.Min(full.MaxX, page.MaxX);
        double minY = Math.Max(full.MinY, page.MinY), maxY = Math.Min(full.MaxY, page.MaxY);
        return maxX > minX && maxY > minY ? RectD.FromEdges(minX, minY, maxX, maxY) : null;
    }

    /// <summary>
    /// The frame that shows the whole image again: its full rectangle, scaled down about its
    /// centre to fit the page and then moved onto it.
    /// </summary>
    public static RectD ResetRect(RectD shown, RectD crop, RectD page)
    {
        RectD full = FullRect(shown, crop);
        double scale = Math.Min(1, Math.Min(page.Width / full.Width, page.Height / full.Height));
        if (!double.IsFinite(scale) || scale <= 0) return full;
        double w = full.Width * scale, h = full.Height * scale;
        double x = Math.Clamp(full.MidX - w / 2, page.MinX, page.MaxX - w);
        double y = Math.Clamp(full.MidY - h / 2, page.MinY, page.MaxY - h);
        return new RectD(x, y, w, h);
    }

    /// <summary>The whole pixels the crop touches (row 0 at the image's top), at least one pixel.</summary>
    public static PixelBox CoveringPixelRect(RectD crop, int pixelWidth, int pixelHeight)
    {
        RectD c = Sanitized(crop);
        int left = (int)Math.Floor(c.MinX * pixelWidth + Tolerance);
        int right = (int)Math.Ceiling(c.MaxX * pixelWidth - Tolerance);
        int top = (int)Math.Floor((1 - c.MaxY) * pixelHeight + Tolerance);
        int bottom = (int)Math.Ceiling((1 - c.MinY) * pixelHeight - Tolerance);
        return Inside(left, top, right, bottom, pixelWidth, pixelHeight);
    }

    /// <summary>The crop rounded to whole pixels (row 0 at the image's top), inside the image, at least one pixel.</summary>
    public static PixelBox PixelRect(RectD crop, int pixelWidth, int pixelHeight)
    {
        RectD c = Sanitized(crop);
        int left = (int)Math.Round(c.MinX * pixelWidth);
        int right = (int)Math.Round(c.MaxX * pixelWidth);
        int top = (int)Math.Round((1 - c.MaxY) * pixelHeight);
        int bottom = (int)Math.Round((1 - c.MinY) * pixelHeight);
        return Inside(left, top, right, bottom, pixelWidth, pixelHeight);
    }

    private static PixelBox Inside(int left, int top, int right, int bottom, int width, int height)
    {
        left = Math.Clamp(left, 0, Math.Max(width - 1, 0));
        top = Math.Clamp(top, 0, Math.Max(height - 1, 0));
        right = Math.Clamp(right, left + 1, Math.Max(width, left + 1));
        bottom = Math.Clamp(bottom, top + 1, Math.Max(height, top + 1));
        return new PixelBox(left, top, right - left, bottom - top);
    }

    /// <summary>Where <paramref name="handle"/> sits on <paramref name="rect"/>.</summary>
    public static PointD PointOf(CropHandle handle, RectD rect) => new(
        CropHandles.MovesMinX(handle) ? rect.MinX : CropHandles.MovesMaxX(handle) ? rect.MaxX : rect.MidX,
        CropHandles.MovesMinY(handle) ? rect.MinY : CropHandles.MovesMaxY(handle) ? rect.MaxY : rect.MidY);

    /// <summary>
    /// The handle of <paramref name="kept"/> within <paramref name="reach"/> of <paramref name="point"/>,
    /// the nearest one; corners win a tie over edges. Null when none is that close.
    /// </summary>
    public static CropHandle? HandleAt(PointD point, RectD kept, double reach)
    {
        CropHandle? best = null;
        double bestDistance = double.MaxValue;
        foreach (CropHandle handle in CropHandles.All.OrderBy(h => CropHandles.IsCorner(h) ? 0 : 1))
        {
            PointD at = PointOf(handle, kept);
            double distance = Math.Max(Math.Abs(point.X - at.X), Math.Abs(point.Y - at.Y));
            if (distance <= reach && distance < bestDistance)
            {
                best = handle;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// <paramref name="start"/> with the sides <paramref name="handle"/> moves shifted by
    /// (<paramref name="dx"/>, <paramref name="dy"/>), kept inside <paramref name="limit"/> and
    /// never narrower or lower than <paramref name="minSide"/>.
    /// </summary>
    public static RectD Dragged(CropHandle handle, RectD start, double dx, double dy, RectD limit, double minSide)
    {
        double side = Math.Min(minSide, Math.Min(start.Width, start.Height));
        double left = start.MinX, right = start.MaxX, bottom = start.MinY, top = start.MaxY;
        if (CropHandles.MovesMinX(handle)) left = Math.Clamp(left + dx, limit.MinX, right - side);
        if (CropHandles.MovesMaxX(handle)) right = Math.Clamp(right + dx, left + side, limit.MaxX);
        if (CropHandles.MovesMinY(handle)) bottom = Math.Clamp(bottom + dy, limit.MinY, top - side);
        if (CropHandles.MovesMaxY(handle)) top = Math.Clamp(top + dy, bottom + side, limit.MaxY);
        return RectD.FromEdges(left, bottom, Math.Max(left, right), Math.Max(bottom, top));
    }
}
