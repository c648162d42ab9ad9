using Galvorix.Core.Color;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Forms;

/// <summary>
/// A widget shows either its appearance stream or a drawing of its own, never both. Both at once is
/// what reads as doubled text. This is the one place that choice is made.
/// </summary>
public static class FieldLook
{
    /// <summary>The outline is one pixel wide on screen at every zoom (181).</summary>
    public const double OutlineScreenWidth = 1;

    /// <summary>
    /// What a widget is drawn as. <paramref name="reviewing"/> is the document's state and not the
    /// widget's; with it false a detected field is still an outline, because the review is what showed
    /// it (143).
    /// </summary>
    public static FieldLookKind For(bool isDetected, bool reviewing, Rgb24? background) =>
        reviewing || isDetected
            ? FieldLookKind.Outlined
            : ShowsScreenTint(background)
                ? FieldLookKind.Tinted
                : FieldLookKind.Own;

    /// <inheritdoc cref="For(bool,bool,Rgb24?)"/>
    public static FieldLookKind For(FormWidget widget, bool reviewing) =>
        For(widget.IsDetected, reviewing, widget.Background);

    /// <summary>No background, or one that reads as white paper (143).</summary>
    public static bool ShowsScreenTint(Rgb24? background) =>
        background is not { } c ||
        (c.R / 255.0 >= WhiteBackgroundThreshold && c.G / 255.0 >= WhiteBackgroundThreshold && c.B / 255.0 >= WhiteBackgroundThreshold);

    /// <summary>The French blue the outlined form is drawn in.</summary>
    public static readonly FieldColor OutlinedStroke = new(0.18, 0.32, 0.72);
    /// <summary>
    /// Alpha 0.32 lets the page show through the outline's fill.
    /// </summary>
    public static readonly FieldColor OutlinedFill = new(0.55, 0.66, 1, 0.32);
    /// <summary>The screen-only tint a field whose background would swallow its text is given.</summary>
    public static readonly FieldColor ScreenTint = new(0.33, 0.55, 1, 0.13);

    /// <summary>Low enough that scanned paper still reads as a white field.</summary>
    private const double WhiteBackgroundThreshold = 0.97;

    /// <summary>
    /// <paramref name="scale"/> is the device pixels one user unit becomes, so the outline stays one
    /// device pixel wide at every zoom.
    /// </summary>
    public static double OutlineWidth(double scale) => OutlineScreenWidth / Math.Max(scale, 0.05);

    /// <summary>
    /// <paramref name="rect"/> moved so that its screen image starts and ends on whole device pixels,
    /// <paramref name="userToDevice"/> being the width and the current transform at once.
    ///
    /// Each edge snaps inward to a whole pixel. Where that would leave nothing, <paramref name="rect"/>
    /// comes back unchanged.
    /// </summary>
    public static RectD PixelAligned(RectD rect, Affine userToDevice)
    {
        var d = userToDevice.Apply(rect);
        // Ceiling on the low edges and floor on the high ones moves each edge inward: 10.4..20.6
        // becomes 11..20.
        var left = Math.Ceiling(d.MinX);
        var bottom = Math.Ceiling(d.MinY);
        var right = Math.Floor(d.MaxX);
        var top = Math.Floor(d.MaxY);
        // Snapping a short edge inward can push it past the opposite one.
        return right <= left || top <= bottom
            ? rect
            : userToDevice.Invert().Apply(RectD.FromEdges(left, bottom, right, top));
    }
}
