using System.Collections.Generic;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Guides
{
    /// <summary>
    /// The alignment shape of one moving box: its start box, the element alignment sees,
    /// and the limits span from <c>SmartGuides.Limits</c>.
    /// </summary>
    public sealed record AlignmentBoxShape(RectD Start, GuideElement Element, RectD Limits)
    {
        public static AlignmentBoxShape For(RectD start, GuideElement? seen, RectD page)
        {
            // Standardizing start keeps the offsets in Snapped measured from its true minimum
            // corner.
            start = GuideGeometry.Standardized(start);
            // Without a seen element the start box itself is aligned.
            var element = seen ?? new GuideElement(start);
            // The seen element may differ from the start box; it is standardized too, since Limits
            // relates the two rects.
            element = element with { Rect = GuideGeometry.Standardized(element.Rect) };
            return new AlignmentBoxShape(start, element, SmartGuides.Limits(page, start, element.Rect));
        }

        /// Snaps a moved box: the seen element is offset by the move, snapped within the limits,
        /// and a result in the start place returns the start box itself.
        public (RectD Rect, GuideResult Guide) Snapped(
            RectD rect, IReadOnlyList<GuideElement> others, RectD page, double threshold)
        {
            // The seen element moves by the same offset as the box's minimum corner, keeping their
            // relative placement.
            var moved = Element.Offset(rect.MinX - Start.MinX, rect.MinY - Start.MinY);
            var guide = SmartGuides.Snap(moved, others, page, threshold, Limits, GuideAxes.Both);
            if (guide.Snapped == GuideAxes.None) return (rect, guide);
            // The snap offset applies to the box, not the element, so the element's separation
            // from the box is preserved.
            var snapped = rect.Offset(guide.Dx, guide.Dy);
            // A result in the start place returns the original Start instance rather than an
            // almost-equal copy.
            return (SmartGuides.IsSamePlace(snapped, Start) ? Start : snapped, guide);
        }
    }
}
