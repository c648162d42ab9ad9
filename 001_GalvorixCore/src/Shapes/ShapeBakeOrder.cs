using System;
using System.Collections.Generic;
using System.Linq;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Shapes;

/// <summary>
/// One drawn child as the bake walk sees it: its kind and its bounds on
/// the page.
/// </summary>
public readonly record struct BakeMark(BakeMarkKind Kind, RectD Bounds);

public static class ShapeBakeOrder
{
    /// <summary>
    /// Which marks must be baked, walking from the top of the stack down:
    /// a picture always bakes; a stroked or filled shape bakes when it
    /// intersects a mark already baked above it. Every baked mark joins the
    /// occluders. The returned flags parallel the input order.
    /// </summary>
    public static IReadOnlyList<bool> Bakes(IReadOnlyList<BakeMark> marksBottomUp)
    {
        ArgumentNullException.ThrowIfNull(marksBottomUp);

        var bakes = new bool[marksBottomUp.Count];
        var occluders = new List<RectD>();
        // Walking from the top of the stack down means occluders holds only marks drawn above the
        // current one.
        for (int i = marksBottomUp.Count - 1; i >= 0; i--)
        {
            var mark = marksBottomUp[i];
            var isPicture = mark.Kind == BakeMarkKind.Picture;
            // A shape bakes only when something already baked overlaps it; a shape with no baked
            // mark above it keeps its own appearance.
            var occluded = mark.Kind is BakeMarkKind.Shape
                && occluders.Any(r => r.Intersects(mark.Bounds));
            if (isPicture || occluded)
            {
                bakes[i] = true;
                // Only baked marks become occluders, so an unbaked shape never forces one below it
                // to bake.
                occluders.Add(mark.Bounds);
            }
        }
        return bakes;
    }
}
