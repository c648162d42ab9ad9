using System.Runtime.CompilerServices;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Guides;

/// <summary>
/// Drags a line's free end. Not-⇧ snaps the end to the page and to the text in the line's
/// bounds; ⇧ leaves the end where it is and only shows its guides from the anchor.
/// </summary>
public sealed record AlignmentLineEndShape((double X, double Y) Anchor, RectD Room)
{
    /// <summary>
    /// ⇧ returns the end as given, with no snap correction; only the guides from the anchor come
    /// back.
    /// </summary>
    public ((double X, double Y) End, GuideResult Result) Snapped(
        (double X, double Y) end, bool shift,
        IReadOnlyList<GuideElement> others, RectD page, double threshold)
        => shift
            ? (end, SmartGuides.LineEndGuides(end, Anchor, page))
            : SmartGuides.SnapLineEnd(end, Anchor, others, page, threshold, Room);
}
