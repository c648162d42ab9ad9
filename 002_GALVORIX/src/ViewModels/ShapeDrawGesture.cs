using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Shapes;
using System.Collections.Generic;

namespace GALVORIX.ViewModels;

/// A shape being dragged out on a page.
///
/// It exists between a press on an empty part of a page with the shape tool, and
/// the release that places the shape there. The page view owns one while drawing, and it
/// holds across an autoscroll. Every draw path has to agree on one thing: a press with no
/// movement is a single click, and a single click stamps a preset. One implementation
/// gives a single click the same answer wherever it is made.
public sealed class ShapeDrawGesture
{
    /// <summary>
    /// Only set for a line. A box shape is traced straight from Pressed to the pointer, so it needs
    /// no guided end.
    /// </summary>
    private readonly LineEndGuideMove? _line;

    // Where the pointer was last actually seen, and which keys were held with it.
    // An autoscroll keeps drawing while the pointer is still, so the last position is
    // replayed, and releasing at the last sample needs the keys held with it.
    private PointD _lastPointer;
    private GuideModifiers _lastModifiers;

    public ShapeDrawGesture(int pageIndex, ShapeKind kind, ShapeStyle style,
        RectD page, PointD press, AlignmentGuideDrag? lineGuides = null)
    {
        PageIndex = pageIndex;
        Kind = kind;
        Style = style.FittedTo(kind);
        Page = page;
        // The raw press is kept in _lastPointer and handed to the guides, so only the anchor and
        // the preset are confined to the page.
        Pressed = ShapeGeometry.Clamped(press, page);
        _lastPointer = press;

        // A line is followed from where it starts. The anchored press point is where the
        // line begins, so that is where the guides measure from.
        if (ShapeKinds.IsLine(kind))
        {
            var anchored = ShapeGuides.DrawingAnchor(Pressed, Style.Weight, page).Item1;
            _line = GuideMove.LineEnd(
                ShapeGuides.ToGuide(anchored),
                ShapeGuides.ToGuide(press),
                ShapeGuides.DrawnEnd(Pressed, Style.Weight, page),
                lineGuides,
                replaysAtPress: false);
        }
    }

    public int PageIndex { get; }
    public ShapeKind Kind { get; }
    public ShapeStyle Style { get; }
    /// The page the gesture was drawn on, so it places where it was pressed.
    public RectD Page { get; }
    /// Where the drag started, clamped onto the page.
    public PointD Pressed { get; }

    /// Whether the pointer has moved far enough to count as a drag.
    public bool Moved { get; private set; }
    /// True once the gesture has been abandoned. Releasing then places nothing.
    public bool Cancelled { get; private set; }

    /// The region being traced, in page points.
    public ShapeDraft? Draft { get; private set; }

    /// The guides currently snapping the pointer. Empty for anything but a line, and
    /// for a line once the pointer has moved away from them.
    public System.Collections.Generic.IReadOnlyList<GuideSegment> Guides
        => _line?.Guides ?? System.Array.Empty<GuideSegment>();

    /// What the page should paint while this drag is in flight.
    /// Null until the drag counts.
    public ShapePaint? Preview
    {
        get
        {
            // Draft outlives a cancel only until Cancel clears it, but checking Cancelled here
            // still keeps a stale preview off the page.
            return Moved && !Cancelled && Draft is { } draft
                ? ShapeDrawing.For(Kind, draft, Style)
                : null;
        }
    }

    /// Follows the pointer and the modifiers once the drag counts, so that releasing
    /// from a frame again places the same shape the caller is still showing.
    public void Sample(PointD pointer, double viewDx, double viewDy, GuideModifiers modifiers)
    {
        if (Cancelled) return;
        // Once a drag has counted it stays counted, so returning within the threshold never turns
        // it back into a click.
        if (!Moved && !ShapeGeometry.IsDrag(viewDx, viewDy)) return;

        Moved = true;
        Update(pointer, modifiers, release: false);
    }

    /// Replays the last pointer position with the keys held now, for an autoscroll
    /// frame in which the pointer did not move.
    public bool Replay(GuideModifiers modifiers)
    {
        // Before the threshold there is nothing drawn to replay, and a replay must not make a
        // click count as a drag.
        if (!Moved || Cancelled) return false;

        Update(_lastPointer, modifiers, release: false);
        return true;
    }

    /// Finishes from the last sampled pointer position without replaying the
    /// pointer. A moved line takes the end its guide settled on.
    public ShapeModel? ReleaseAtLastSample()
    {
        if (Cancelled)
        {
            // The guide move is released even when abandoned, so its guides are taken down on
            // every path out.
            _line?.Release();
            return null;
        }

        // The start is worked out again from the keys held at the last sample, because shift can
        // change where the line begins.
        if (Moved && _line is not null)
        {
            var step = _line.Release();
            Draft = new ShapeDraft.Ends(
                LineStart(_lastPointer, _lastModifiers),
                ShapeGuides.FromGuide(step.Value));
        }
        else
        {
            // A click on a line never sampled the guide, but it still has to be let go.
            _line?.Release();
        }

        return Placed();
    }

    private ShapeModel? Placed()
    {
        // A click that never became a drag places a preset size (see ShapeGeometry).
        var placed = ShapeGeometry.Released(Kind, Moved ? Draft : null, Pressed, Style.Weight, Page);
        return ShapeModel.Placed(PageIndex, Kind, placed, Style);
    }

    /// Abandons the gesture. Releasing afterwards places nothing.
    public void Cancel()
    {
        Cancelled = true;
        Draft = null;
        _line?.Cancel();
    }

    /// Finishes the gesture at the pointer and returns the shape to place, or null
    /// when it was abandoned. A press that never became a drag places a preset.
    public ShapeModel? Release(PointD pointer, double viewDx, double viewDy, GuideModifiers modifiers)
    {
        if (Cancelled)
        {
            _line?.Release();
            return null;
        }

        // A release can be the first sample past the threshold, so a quick flick with no
        // intermediate move still places a dragged shape.
        if (Moved || ShapeGeometry.IsDrag(viewDx, viewDy))
        {
            Moved = true;
            Update(pointer, modifiers, release: true);
        }
        else
        {
            _line?.Release();
        }

        return Placed();
    }

    private void Update(PointD pointer, GuideModifiers modifiers, bool release)
    {
        // Both are recorded before drawing so that Replay and ReleaseAtLastSample repeat exactly
        // this sample.
        _lastPointer = pointer;
        _lastModifiers = modifiers;
        var shift = (modifiers & GuideModifiers.Shift) != 0;

        if (_line != null)
        {
            var step = release
                ? _line.Release(pointer.X, pointer.Y, modifiers)
                : _line.Sample(pointer.X, pointer.Y, modifiers);
            Draft = new ShapeDraft.Ends(
                LineStart(pointer, modifiers),
                ShapeGuides.FromGuide(step.Value));
        }
        else
        {
            Draft = new ShapeDraft.Box(ShapeGeometry.DraftRect(
                Kind, Pressed, pointer, shift, Page));
        }
    }

    // Where the line begins, given the pointer and whether shift constrains it.
    private PointD LineStart(PointD pointer, GuideModifiers modifiers)
        => ShapeGeometry.DraftLine(Pressed, pointer,
            (modifiers & GuideModifiers.Shift) != 0, Style.Weight, Page).Item1;
}
