namespace GALVORIX.Services;

/// <summary>
/// Zoom-invariant screen-space chrome for a placed field BOX: the selected-box delete badge and the
/// caption above the box. Sizes, insets and offsets are defined here in screen pixels.
/// </summary>
public static class PlacedFieldChrome
{
    /// <summary>Gap between a box's top edge and its caption's bottom, in screen pixels.</summary>
    public const double LabelGap = 2;

    /// <summary>Badge size: 55% of the box's shorter side, clamped to 10–16px.</summary>
    public static double Size(double boxW, double boxH)
        => Math.Clamp(Math.Min(boxW, boxH) * 0.55, 10, 16);

    /// <summary>
    /// The radius is never below 3px. A chrome size of 10 gives 5, and a chrome size of 4 still
    /// gives 3.
    /// </summary>
    public static double GripRadius(double chromeSize) => Math.Max(3, chromeSize / 2);

    /// <summary>
    /// How far a selected box's caption is indented: past the corner grip, plus a 2px gap.
    /// </summary>
    public static double SelectedLabelInset(double chromeSize)
        => GripRadius(chromeSize) + 2;

    /// <summary>
    /// X of the selected-box caption. With corner grips visible, a caption at the box's left edge
    /// would sit on the top-left dot, so it is pushed past it.
    /// </summary>
    public static double CaptionX(double boxX, double chromeSize, bool gripsVisible)
    {
        // Without grips, the caption starts flush with the box's left edge.
        if (!gripsVisible)
        {
            return boxX;
        }

        return boxX + SelectedLabelInset(chromeSize);
    }

    /// <summary>
    /// How wide the caption may be before it is cut short, less the grip inset when grips are shown.
    /// </summary>
    public static double CaptionMaxWidth(Geometry g, bool gripsVisible)
        => Math.Max(0, g.LabelMaxWidth - (gripsVisible ? SelectedLabelInset(g.Size) : 0));

    /// <summary>Generous on purpose, and the same disc for every box, selected or not.</summary>
    public static double HitSlop(double chromeSize) => Math.Max(chromeSize / 2, 11);

    /// <summary>
    /// Where the badge sits and how much room the caption may have to its left. The badge rides the
    /// box's top-right corner and is kept at least half its size from the surface's top.
    /// </summary>
    public static Geometry Compute(double boxX, double boxY, double boxW, double boxH,
        double surfaceW, double surfaceH)
    {
        // Worked example: a 40×20 box gives 20 × 0.55 = 11px, which is inside the clamp. A 100×60
        // box gives 33, which is capped to 16.
        double chromeSize = Size(boxW, boxH);
        double right = boxX + boxW;
        // When the box is shorter than the badge, boxY + boxH − chromeSize lies above boxY, so the
        // badge top is lifted above the box.
        double top = Math.Min(boxY, boxY + boxH - chromeSize);

        // The result always lies between right − size/2 and right. On a wide surface it is exactly
        // right. Example: right 100, size 16, surfaceW 500 gives 100. With surfaceW 96 it gives
        // max(88, 92) = 92.
        double cx = Math.Min(Math.Max(surfaceW - chromeSize / 2, right - chromeSize / 2), right);
        // The centre is kept at least half the badge from the surface top and never lower than
        // boxY + size/2.
        double cy = Math.Min(Math.Max(top, chromeSize / 2), boxY + chromeSize / 2);

        // This is the room from the box's left edge to the badge's left edge, less a 2px gap,
        // floored at 0. Example: boxX 10, cx 100, size 16 gives 100 − 8 − 10 − 2 = 80.
        double labelMaxWidth = Math.Max(0.0, cx - chromeSize / 2 - boxX - 2);

        return new Geometry(chromeSize, cx, cy, labelMaxWidth);
    }

    public readonly record struct Geometry(
        double Size, double DeleteCenterX, double DeleteCenterY, double LabelMaxWidth);
}
