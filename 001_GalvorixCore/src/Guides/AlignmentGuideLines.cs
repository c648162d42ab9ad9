using Galvorix.Core.Color;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Guides;

/// <summary>
/// The one alignment-guide rendering path: the caller supplies the page-to-view affine,
/// and the rect comes back in view pixels ready for a flat fill in <see cref="Color"/>.
/// </summary>
public static class AlignmentGuideLines
{
    /// <summary>
    /// Color and ColorHex must name the same colour; the two are kept in step by hand.
    /// </summary>
    public static Rgb24 Color { get; } = new(255, 45, 85);
    public const string ColorHex = "#FF2D55";
    public const double Thickness = 1;

    /// <summary>The view rect for a page-point segment, one <see cref="Thickness"/> wide
    /// across the line, before <see cref="PixelAligned"/>'s snapping.</summary>
    public static RectD ViewRect(GuideSegment segment, Affine pageToView) =>
        Line(pageToView.Apply(segment.StartX, segment.StartY),
             pageToView.Apply(segment.EndX, segment.EndY));

    /// <summary>The rect of a line between two view points: the box spanning them, grown
    /// by half the stroke thickness on each side across the line — horizontally for a line
    /// at least as tall as it is wide, vertically otherwise.</summary>
    public static RectD Line((double X, double Y) start, (double X, double Y) end)
    {
        var length = new RectD(
            Math.Min(start.X, end.X), Math.Min(start.Y, end.Y),
            Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        // A zero-length segment counts as vertical and widens horizontally, so it still draws one
        // thickness wide.
        return length.Height >= length.Width
            ? length.Inset(-Thickness / 2, 0)
            : length.Inset(0, -Thickness / 2);
    }

    /// <summary>
    /// The view rectangle snapped to device pixels: the origin rounded to the nearest
    /// device pixel (midpoints away from zero) and the size rounded up to whole device
    /// pixels, never below zero. An unusable <paramref name="deviceScale"/> (zero,
    /// negative, non-finite) counts as 1.
    /// </summary>
    public static RectD PixelAligned(RectD viewRect, double deviceScale)
    {
        if (!double.IsFinite(deviceScale) || deviceScale <= 0)
        {
            deviceScale = 1;
        }

        double x = Math.Round(viewRect.X * deviceScale, MidpointRounding.AwayFromZero) / deviceScale;
        double y = Math.Round(viewRect.Y * deviceScale, MidpointRounding.AwayFromZero) / deviceScale;
        // The 1e-6 subtracted here stops a float error from adding a whole pixel. For example, a
        // width of 1.0000000001 at scale 1 stays 1 and does not become 2.
        double width = Math.Ceiling(viewRect.Width * deviceScale - 1e-6) / deviceScale;
        double height = Math.Ceiling(viewRect.Height * deviceScale - 1e-6) / deviceScale;
        return new RectD(x, y, Math.Max(0, width), Math.Max(0, height));
    }
}
