using Galvorix.Core.Geometry;

namespace GALVORIX.Services;

/// <summary>
/// One page's guide coordinate space: the extent guides are laid out in, the
/// quarter-turn rotation the page is shown at, and the crop box in PDF user
/// space that extent derives from.
/// </summary>
/// <remarks>
///   A guide is stored as fractions of <see cref="Page"/>. For an un-rotated
///   page <see cref="Page"/> is the crop box itself; for a rotated one it
///   starts at the origin, with width and height swapped for a quarter turn.
///
///   <see cref="Rotation"/> is the normalised rotation in {0, 90, 180, 270}.
/// </remarks>
public readonly record struct GuideSpace(RectD Page, int Rotation, RectD Crop)
{
    /// <summary>
    /// The guide space for a page cropped to <paramref name="crop"/> and
    /// shown at <paramref name="rotation"/> degrees. The rotation is
    /// normalised to [0, 360) and snapped to the nearest quarter turn.
    /// </summary>
    public static GuideSpace For(RectD crop, int rotation)
    {
        // Double modulo keeps negative input in range: -90 gives -90 % 360 = -90, then (-90 + 360)
        // % 360 = 270.
        var v = ((rotation % 360) + 360) % 360;
        // Snap to the nearest quarter turn.
        v = ((v + 45) / 90 * 90) % 360;
        // An un-rotated page keeps the crop box as its space, so guides stay in raw user
        // coordinates and every user-space conversion below returns its input unchanged.
        if (v == 0) return new GuideSpace(crop, 0, crop);

        // A quarter turn swaps the axes. For example, a 612 by 792 crop at 90 degrees gives a 792
        // by 612 space at the origin.
        bool swap = v is 90 or 270;
        double w = swap ? crop.Height : crop.Width;
        double h = swap ? crop.Width : crop.Height;
        return new GuideSpace(new RectD(0, 0, w, h), v, crop);
    }

    /// <summary>The guide's storage rectangle in this space.</summary>
    public RectD FromNormalized(double nx, double ny, double nw, double nh) =>
        new(Page.MinX + nx * Page.Width,
            Page.MaxY - (ny + nh) * Page.Height,
            nw * Page.Width,
            nh * Page.Height);

    /// <summary>The inverse of <see cref="FromNormalized"/>.</summary>
    public (double NX, double NY, double NW, double NH) ToNormalized(RectD r) =>
        ((r.MinX - Page.MinX) / Page.Width,
         (Page.MaxY - r.MaxY) / Page.Height,
         r.Width / Page.Width,
         r.Height / Page.Height);

    /// <summary>
    /// A view-pixel point, at the given on-screen content size, back into
    /// this space.
    /// </summary>
    public (double X, double Y) FromView(double px, double py, double widthPx, double heightPx) =>
        (Page.MinX + (px / widthPx) * Page.Width,
         Page.MaxY - (py / heightPx) * Page.Height);

    /// <summary>
    /// The transform from this space to view pixels, with y flipped so the
    /// top of <see cref="Page"/> lands on pixel row zero.
    /// </summary>
    public Affine ToView(double widthPx, double heightPx)
    {
        // Width and height scale separately, so an on-screen size with a different aspect ratio
        // stretches rather than letterboxes.
        double s = widthPx / Page.Width;
        double t = heightPx / Page.Height;
        // The negative y scale together with the offset t * Page.MaxY sends MaxY to row 0 and MinY
        // to row heightPx.
        return new Affine(s, 0, 0, -t, -s * Page.MinX, t * Page.MaxY);
    }

    /// <summary>
    /// View pixels per unit of <see cref="Page"/> width; one when the page
    /// has no width.
    /// </summary>
    public double Scale(double widthPx) =>
        Page.Width > 0 ? widthPx / Page.Width : 1;

    /// <summary>
    /// A rectangle in PDF user space expressed in this space.
    /// </summary>
    public RectD FromUser(RectD r)
    {
        if (Rotation == 0) return r;
        // Rotating swaps which corner is the minimum, so only opposite corners are mapped, and the
        // result is rebuilt with Min and Abs.
        var (ax, ay) = PointFromUser(r.MinX, r.MinY);
        var (bx, by) = PointFromUser(r.MaxX, r.MaxY);
        return new RectD(Math.Min(ax, bx), Math.Min(ay, by), Math.Abs(bx - ax), Math.Abs(by - ay));
    }

    /// <summary>The inverse of <see cref="FromUser"/>.</summary>
    public RectD ToUser(RectD r)
    {
        if (Rotation == 0) return r;
        var (ux, uy) = PointToUser(r.MinX, r.MinY);
        var (vx, vy) = PointToUser(r.MaxX, r.MaxY);
        return new RectD(Math.Min(ux, vx), Math.Min(uy, vy), Math.Abs(vx - ux), Math.Abs(vy - uy));
    }

    /// <summary>The inverse of <see cref="PointToUser"/>.</summary>
    public (double X, double Y) PointFromUser(double x, double y)
    {
        // Work relative to the crop origin so that the rotated space starts at zero. For example,
        // at 90 degrees the user corner (MinX, MinY) maps to (0, Crop.Width).
        double cx = x - Crop.MinX;
        double cy = y - Crop.MinY;
        return Rotation switch
        {
            90 => (cy, Crop.Width - cx),
            180 => (Crop.Width - cx, Crop.Height - cy),
            270 => (Crop.Height - cy, cx),
            _ => (x, y),
        };
    }

    /// <summary>
    /// One of this space's points mapped back to PDF user space.
    /// </summary>
    public (double X, double Y) PointToUser(double gx, double gy) => Rotation switch
    {
        90 => (Crop.MinX + Crop.Width - gy, Crop.MinY + gx),
        180 => (Crop.MinX + Crop.Width - gx, Crop.MinY + Crop.Height - gy),
        270 => (Crop.MinX + gy, Crop.MinY + Crop.Height - gx),
        _ => (gx, gy),
    };

    /// <summary>
    /// A direction in this space as a vector in PDF user space. Vectors,
    /// unlike points, carry no origin, so only the rotation applies.
    /// </summary>
    public (double X, double Y) VectorToUser(double dx, double dy) => Rotation switch
    {
        90 => (-dy, dx),
        180 => (-dx, -dy),
        270 => (dy, -dx),
        _ => (dx, dy),
    };
}
