using Galvorix.Core.Geometry;

namespace Galvorix.Core.Pictures;

/// <summary>
/// Moves one corner of a picture's frame: the opposite corner stays pinned, and the frame stops
/// rather than being squashed flat or flung off the page.
/// Without <c>free</c> it keeps its own proportions; with it, each side follows only its own corner.
/// </summary>
public static class ImageResize
{
    /// <summary>Thinner than this is no longer <em>this picture</em>. PostScript points.</summary>
    public const double MinimumSide = 16;

    /// <summary><paramref name="corner"/>'s pointer moved by (<paramref name="dx"/>, <paramref name="dy"/>)
    /// from <paramref name="start"/>: see the class.</summary>
    public static RectD Resized(CropHandle corner, RectD start, double dx, double dy, bool free, RectD page)
    {
        PointD grabbed = ImageCrop.PointOf(corner, start);
        return Resized(corner, start, new(grabbed.X + dx, grabbed.Y + dy), free, page);
    }

    /// <summary><paramref name="corner"/>'s pointer at <paramref name="pointer"/> (PostScript points, the
    /// place asked, even off the page): see the class.</summary>
    public static RectD Resized(CropHandle corner, RectD start, PointD pointer, bool free, RectD page)
    {
        // Edge handles leave the frame as it was.
        if (!CropHandles.IsCorner(corner)) return start;
        double left = start.MinX, right = start.MaxX, bottom = start.MinY, top = start.MaxY;
        switch (corner)
        {
            // Each moving side stops 16 short of the pinned side, so a drag past it gives the
            // minimum and never flips the frame.
            case CropHandle.BottomLeft: left = Math.Min(pointer.X, right - MinimumSide); bottom = Math.Min(pointer.Y, top - MinimumSide); break;
            case CropHandle.BottomRight: right = Math.Max(pointer.X, left + MinimumSide); bottom = Math.Min(pointer.Y, top - MinimumSide); break;
            case CropHandle.TopLeft: left = Math.Min(pointer.X, right - MinimumSide); top = Math.Max(pointer.Y, bottom + MinimumSide); break;
            case CropHandle.TopRight: right = Math.Max(pointer.X, left + MinimumSide); top = Math.Max(pointer.Y, bottom + MinimumSide); break;
        }
        // The rectangle the dragging corner asked for — at least the floor, anywhere, unclamped yet.
        double x = left, y = bottom, width = right - left, height = top - bottom;
        bool keep = !free;
        // With a zero height there is no proportion to keep, so the free rule applies.
        if (keep && start.Height > 0)
        {
            // Same proportion, the fixed corner still fixed: width and height are rescaled together, up to
            // the one that asked for more, and the rectangle hangs off the fixed corner.
            double aspect = start.Width / start.Height;
            // The larger of the two asks wins, so both sides only grow and neither falls below the
            // floor; e.g. aspect 2, asking 40×30 gives 60×30.
            double w = Math.Max(width, height * aspect), h = w / aspect;
            switch (corner)
            {
                case CropHandle.BottomLeft: x = right - w; y = top - h; break;
                case CropHandle.BottomRight: x = left; y = top - h; break;
                case CropHandle.TopLeft: x = right - w; y = bottom; break;
                default: x = left; y = bottom; break;
            }
            width = w; height = h;
        }
        // Proportional frames are scaled down as a whole; free frames have each side cut on its
        // own.
        if (width > page.Width || height > page.Height)
        {
            if (keep) // Wider than the page and still itself: smaller, not squashed.
            {
                double scale = Math.Min(page.Width / width, page.Height / height);
                width *= scale; height *= scale;
            }
            else { width = Math.Min(width, page.Width); height = Math.Min(height, page.Height); }
        }
        // Shifted back inside the page after sizing, which can move the pinned corner when the
        // drag leaves the page.
        x = Math.Min(Math.Max(x, page.MinX), page.MaxX - width);
        y = Math.Min(Math.Max(y, page.MinY), page.MaxY - height);
        return new(x, y, width, height);
    }
}
