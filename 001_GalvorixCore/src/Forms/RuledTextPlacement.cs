using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Forms;

/// <summary>
/// Where a click on an unfilled rule begins writing. Builds on <see cref="RuledLineDetector.Spec"/>:
/// when the click also sits inside a line of the page's text, such as a sentence that ends in a
/// blank, writing starts just after that text rather than at the click.
/// </summary>
public static class RuledTextPlacement
{
    /// <summary>
    /// Gap left between the end of the text line under the click and the start of the writing.
    /// </summary>
    public const double AfterWordsGap = 4d;

    public static (TextLaneSpec Spec, bool RuledLine) Resolve(double x, double y, TextFont font,
        RectD pageBounds, IReadOnlyList<RuledLine> lines, ITextLayer? text)
    {
        (TextLaneSpec spec, bool ruled) = RuledLineDetector.Spec(x, y, font, pageBounds, lines);
        // Without a rule the plain placement stands and the page text is not consulted.
        if (!ruled)
        {
            return (spec, ruled);
        }

        TextLine? under = text is not null
            ? TextLayerQueries.LineAt(text, x, y)
            : null;
        if (under is null)
        {
            return (spec, ruled);
        }
        RectD bounds = under.Bounds;
        TextLane baselineLane = spec.Lane(0);
        // The start is bounded by the lane the same way a click would be.
        double words = TextLaneSpec.StartXForClick(bounds.MaxX + RuledTextPlacement.AfterWordsGap,
                                                   baselineLane.StartX, baselineLane.EndX, font.MinBoxWidth);
        // Applies only when the click is inside the text line and the text ends past the lane's
        // current start, so writing never moves left of the click.
        if (bounds.Contains(x, y) && words > baselineLane.StartX)
        {
            spec = spec.SetStart(0, words);
        }

        return (spec, ruled);
    }
}
