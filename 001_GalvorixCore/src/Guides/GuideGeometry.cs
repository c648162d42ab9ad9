using Galvorix.Core.Geometry;

namespace Galvorix.Core.Guides;

internal static class GuideGeometry
{
    /// <summary>
    /// Any NaN or infinity in the position or size makes a rectangle unusable.
    /// </summary>
    public static bool IsUsable(RectD r) => !r.IsNull && double.IsFinite(r.X) && double.IsFinite(r.Y)
                                                       && double.IsFinite(r.Width) && double.IsFinite(r.Height);

    /// <summary>
    /// A negative dimension does not count as empty here; only zero or null does.
    /// </summary>
    public static bool IsEmpty(RectD r) => r.IsNull || r.Width == 0 || r.Height == 0;

    // Turns a rectangle with a negative width or height into the same area with its origin at
    // the minimum corner and non-negative dimensions.
    public static RectD Standardized(RectD r)
    {
        // Null and already non-negative rectangles come back unchanged; (10,20,-4,6) becomes
        // (6,20,4,6).
        if (r.IsNull || (r.Width >= 0 && r.Height >= 0)) return r;

        (double x, double y, double w, double h) = (r.X, r.Y, r.Width, r.Height);
        if (w < 0) { x += w; w = -w; }
        if (h < 0) { y += h; h = -h; }
        return new RectD(x, y, w, h);
    }
}
