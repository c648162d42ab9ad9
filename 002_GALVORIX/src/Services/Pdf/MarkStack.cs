using System;
using System.Collections.Generic;
using Galvorix.Core.Shapes;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// One entry of a page's combined mark stack, in writing order. Exactly one side
/// is set — a placed overlay or a shape.
/// </summary>
public readonly record struct StackedMark(PdfOverlay? Overlay, ShapeModel? Shape);

/// <summary>
/// Merges placed overlays and shapes into one stack ordered by /Z.
/// </summary>
public static class MarkStack
{
    /// <summary>
    /// Merges two /Z-ascending lists; a shape's /Z comes from <paramref name="shapeZ"/>.
    /// </summary>
    public static List<StackedMark> Merge(
        IReadOnlyList<PdfOverlay> overlays, IReadOnlyList<ShapeModel> shapes,
        Func<Guid, long> shapeZ)
    {
        // Both inputs must already be /Z-ascending, since this is a single linear merge pass.
        var result = new List<StackedMark>(overlays.Count + shapes.Count);
        var o = 0;
        var s = 0;
        // Loops until both lists are drained, so the result holds every overlay and every shape
        // exactly once.
        while (o < overlays.Count || s < shapes.Count)
        {
            // Ties go to the overlay.
            if (s >= shapes.Count || (o < overlays.Count && overlays[o].Z <= shapeZ(shapes[s].Id)))
            {
                // Equal /Z values put the overlay first, so the overlay is written before the
                // shape.
                result.Add(new StackedMark(overlays[o], null));
                o++;
            }
            else
            {
                result.Add(new StackedMark(null, shapes[s]));
                s++;
            }
        }
        return result;
    }
}
