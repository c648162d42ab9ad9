using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BravelyAccount.Onboarding;

namespace GALVORIX.Gtk;

/// <summary>
/// The toolkit-independent rules of the spotlight. They cover how a control's <i>outline</i> is measured, how it is
/// inset into the <i>anchor</i> the library cuts its hole from, how a moved anchor is detected and how the card is placed.
/// </summary>
internal static class SpotlightGeometry
{
    /// <summary>The corner radius the app's buttons are rounded at.</summary>
    internal const double ButtonCornerRadius = 6;

    /// <summary>
    /// The part of a control's declared radius that is kept when the anchor is inset from the outline.
    /// </summary>
    internal const double MinimumDeclaredRadius = 1;

    /// <summary>How far the anchor is inset from a control's outline for a control that rounds its own corners at <paramref name="controlCornerRadius"/>.</summary>
    internal static double InsetFor(double controlCornerRadius) =>
        controlCornerRadius <= 0
            // a control without a declared radius gets the full inset
            ? 8
            : Math.Clamp(controlCornerRadius - MinimumDeclaredRadius, min: 0, max: 8);

    /// <summary>The radius the mark draws its hole at for a control that rounds its own at <paramref name="controlCornerRadius"/>.</summary>
    internal static double CornerRadiusFor(double controlCornerRadius) =>
        controlCornerRadius <= 0
            ? 0
            : controlCornerRadius - InsetFor(controlCornerRadius);

    /// <summary>A widget's margin box in the container's coordinates. The anchor the mark <i>adopts</i> is <see cref="AnchorFor(double, double, double, double, double)"/> over these bounds.</summary>
    /// <param name="contentX">Where the control's content begins, in the container's coordinates.</param>
    /// <param name="contentY">Where the control's content begins, in the container's coordinates.</param>
    /// <param name="contentWidth">The width of the control's content.</param>
    /// <param name="contentHeight">The height of the control's content.</param>
    /// <param name="allocatedWidth">The width GTK allocated to the widget. The widget's margins make it wider than the content.</param>
    /// <param name="allocatedHeight">The height GTK allocated to the widget. The widget's margins make it taller than the content.</param>
    internal static AnchorRect Outline(double contentX, double contentY, double contentWidth, double contentHeight, double allocatedWidth, double allocatedHeight)
    {
        // The margins are assumed to be split evenly on each side. For example, an allocation of
        // 40 around content of 30 gives 5 on each side. An allocation smaller than the content is
        // clamped to zero margin.
        double horizontalMargins = Math.Max(val1: 0, (allocatedWidth - contentWidth) / 2),
            verticalMargins = Math.Max(val1: 0, (allocatedHeight - contentHeight) / 2);
        return new(contentX - horizontalMargins, contentY - verticalMargins, contentWidth + 2 * horizontalMargins, contentHeight + 2 * verticalMargins);
    }

    /// <summary>
    /// The anchor for a control rounded at the app's button radius.
    /// </summary>
    internal static AnchorRect? AnchorFor(double x, double y, double width, double height) => AnchorFor(x, y, width, height, controlCornerRadius: 6);

    /// <summary>
    /// <paramref name="x"/>, <paramref name="y"/>, <paramref name="width"/> and <paramref name="height"/> are the
    /// <i>outline</i>. It is inset and handed to the library as its <see cref="AnchorRect"/>. The result is
    /// <see langword="null"/> when the outline has no size (the widget is unmapped or detached).
    /// </summary>
    internal static AnchorRect? AnchorFor(double x, double y, double width, double height, double controlCornerRadius)
    {
        // A zero or negative size means the widget is not laid out, so there is nothing to cut a
        // hole from.
        if (width <= 0 || height <= 0) return null;

        // The inset is capped so that at least one pixel of the outline stays in each direction.
        double inset = InsetFor(controlCornerRadius),
            horizontalInset = Math.Min(inset, (width - 1) / 2),
            verticalInset = Math.Min(inset, (height - 1) / 2);
        // The radius is reduced by the smaller inset actually used, so it matches the capped
        // inset. For example, radius 6 gives an inset of 5. On an outline 6 tall the vertical
        // inset is capped at 2.5, which gives radius 3.5.
        return new(
            x + horizontalInset,
            y + verticalInset,
            width - 2 * horizontalInset,
            height - 2 * verticalInset,
            controlCornerRadius <= 0 ? 0 : controlCornerRadius - Math.Min(horizontalInset, verticalInset)
        );
    }

    /// <summary>
    /// Whether the frame the mark shows differs from <paramref name="outline"/>. Only a true result leads to writing the
    /// new frame to the mark, because every write restyles it.
    /// </summary>
    internal static bool Moved(AnchorRect? shown, AnchorRect outline) =>
        shown is not { IsEmpty: false } held
      || !Same(held.X, outline.X) || !Same(held.Y, outline.Y)
      || !Same(held.Width, outline.Width) || !Same(held.Height, outline.Height);

    /// <summary>
    /// Where the mark puts its card. A step whose card waits at the bottom gets the centred bottom slot. It gets it only
    /// when it has nothing to keep clear and the slot stays clear of the anchor. Every other case uses
    /// <see cref="GuidedSpotlightGeometry.PlaceCard"/>.
    /// </summary>
    /// <param name="waitsAtBottom">
    /// The step's own policy (<see cref="GALVORIX.Onboarding.GalvorixExperience.CardWaitsAtBottom"/>).
    /// </param>
    /// <param name="width">The overlay's on-screen size.</param>
    /// <param name="height">The overlay's on-screen size.</param>
    /// <param name="cardWidth">The card's width at the overlay's real width.</param>
    /// <param name="cardHeight">The card's height at that width.</param>
    /// <param name="anchor">The anchor the card must not cover.</param>
    /// <param name="keepClear">
    /// Other surfaces the card must stay clear of.
    /// </param>
    internal static (double X, double Y) PlaceCard(
        bool waitsAtBottom,
        double width,
        double height,
        double cardWidth,
        double cardHeight,
        AnchorRect? anchor,
        IReadOnlyList<AnchorRect> keepClear
    )
    {
        // The bottom slot is taken only when nothing else is to be kept clear and it does not overlap the anchor.
        // Otherwise the library's placement runs, with the same 12 pt margin.
        if (waitsAtBottom && keepClear.Count is 0)
        {
            // Without a keep-clear list the bottom slot is tried first. When the slot overlaps the
            // anchor within 12, the code falls back to the library's placement.
            const double margin = 12;
            // The card is centred horizontally and sits 12 above the bottom. Both values are held
            // at least 12 from the top left, even when the card is wider or taller than the
            // overlay.
            double bottomLeft = Math.Max(margin, (width - cardWidth) / 2), bottomTop = Math.Max(margin, height - margin - cardHeight);
            if (anchor is not { IsEmpty: false } rect || !Overlaps(bottomLeft, bottomTop, cardWidth, cardHeight, rect, clearance: margin))
                return (bottomLeft, bottomTop);
        }

        var placement = GuidedSpotlightGeometry.PlaceCard(width, height, cardWidth, cardHeight, anchor, keepClear, 12, 12);
        return (placement.X, placement.Y);
    }

    /// <summary>
    /// The radius the scrim's four corner patches are cut at, so that the hole traces the anchor's rounded corners. The
    /// anchor is inflated by 8 pt and clamped to the container. The library's corner geometry then works out the radius
    /// from the anchor's own corner radius.
    /// </summary>
    internal static double HoleCornerRadius(AnchorRect anchor, double width, double height)
    {
        const double hole = 8;
        // The hole is inflated by the same 8 that the anchor was inset, and then clamped to the
        // container. An anchor near an edge therefore yields a clipped hole.
        AnchorRect r = anchor.Inflated(hole);

        return GuidedSpotlightGeometry.Corners(
            Math.Clamp(r.X, min: 0, width),
            Math.Clamp(r.Y, min: 0, height),
            Math.Clamp(r.Right, min: 0, width),
            Math.Clamp(r.Bottom, min: 0, height),
            anchor.CornerRadius, hole).Radius;
    }

    /// <summary>The circle each corner's radial gradient is centred on, in the same
    /// <c>percent percent</c> form the patch's stylesheet uses.</summary>
    internal static (int X, int Y) CornerCircleCentre(SpotlightCorner corner) => corner switch
    {
        SpotlightCorner.TopLeft => (100, 100),
        SpotlightCorner.TopRight => (0, 100),
        SpotlightCorner.BottomLeft => (100, 0),
        _ => (0, 0),
    };

    /// <summary>
    /// One corner patch's stylesheet. The patch is clear inside the hole's radius and shows the dim colour outside it.
    /// The edge is half a pixel either side of the radius.
    /// </summary>
    /// <param name="corner">The corner the patch sits at, which decides where the gradient's circle is centred.</param>
    /// <param name="radius">The hole's corner radius.</param>
    /// <param name="dim">The scrim's colour, <see cref="CoachMarkDim.Rgba"/> of <c>GalvorixTheme.IsLight</c>.</param>
    internal static string CornerPatchCss(SpotlightCorner corner, double radius, string dim)
    {
        // The numbers are formatted invariantly, so a culture with a decimal comma cannot break the stylesheet.
        var (x, y) = CornerCircleCentre(corner);

        // Transparency ends half a pixel inside the radius and the dim colour starts half a pixel
        // outside it. The result is a one-pixel anti-aliased edge.
        return FormattableString.Invariant($"* {{ border-radius: 0; background-color: transparent; background-image: radial-gradient(circle {radius}px at {x}% {y}%, rgba(0, 0, 0, 0) {radius - 0.5}px, {dim} {radius + 0.5}px); }}");
    }

    /// <summary>
    /// The comparisons are strict, so rectangles that only touch at the clearance distance do not
    /// count as overlapping.
    /// </summary>
    private static bool Overlaps(double x, double y, double width, double height, AnchorRect rect, double clearance) =>
        x < rect.Right + clearance && x + width > rect.X - clearance
      && y < rect.Bottom + clearance && y + height > rect.Y - clearance;

    // Half a logical pixel separates a genuinely different measurement from the same one read again after
    // GTK's float-to-int rounding.
    private static bool Same(double a, double b) => Math.Abs(a - b) < 0.5;
}
