using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Shapes;
using Galvorix.Core.Text;
using System;
using System.Collections.Generic;

namespace GALVORIX.ViewModels;

/// A drag on a shape that is already on the page: moving it, resizing it by a corner, or
/// changing where one end of a line attaches.
///
/// The page view owns one while the pointer is down. Like
/// <see cref="ShapeDrawGesture"/> this guides what is actually being moved, so the snap
/// happens during the drag rather than jumping the shape once it is over.
///
/// Starting one remembers what the shape was, so it can be put back if the drag is
/// cancelled or turns out not to change anything.
public sealed class ShapeEditGesture
{
    /// <summary>
    /// Move guides the box, Resize follows a corner without guides, and End guides one line end.
    /// </summary>
    public enum Mode { Move, Resize, End }

    private readonly BoxGuideMove? _box;
    private readonly LineEndGuideMove? _end;
    private readonly FrameCorner _corner;
    /// <summary>
    /// Only meaningful in End mode. It picks which end the guide drives and which end
    /// WithDraggedEnd replaces.
    /// </summary>
    private readonly bool _movingStart;
    private PointD _lastPointer;
    private GuideModifiers _lastModifiers;

    private ShapeEditGesture(Mode mode, ShapeModel shape, RectD page, PointD press)
    {
        Kind = mode;
        Start = shape;
        Current = shape;
        Page = page;
        Press = press;
        _lastPointer = press;
    }

    // A move guides the whole shape, by its box, and keeps it on the page.
    private ShapeEditGesture(ShapeModel shape, RectD page, PointD press,
        AlignmentGuideDrag guides)
        : this(Mode.Move, shape, page, press)
    {
        _box = GuideMove.Box(shape.Bounds, ShapeGuides.ToGuide(press), guides,
            r => GuideMove.KeepOnPage(r, page));
    }

    // A resize follows the corner being moved, without guides.
    private ShapeEditGesture(ShapeModel shape, RectD page, PointD press, FrameCorner corner)
        : this(Mode.Resize, shape, page, press)
    {
        _corner = corner;
    }

    // A line's end is guided from where it was, preferring a straight line.
    private ShapeEditGesture(ShapeModel line, RectD page, PointD press,
        bool movingStart, AlignmentGuideDrag guides)
        : this(Mode.End, line, page, press)
    {
        _movingStart = movingStart;
        var dragged = movingStart ? line.Start : line.End;
        _end = GuideMove.LineEnd(
            ShapeGuides.ToGuide(dragged),
            ShapeGuides.ToGuide(press),
            ShapeGuides.DraggedEnd(line, movingStart, page),
            guides,
            replaysAtPress: true);
    }

    public static ShapeEditGesture Move(ShapeModel shape, RectD page, PointD press,
        AlignmentGuideDrag guides) => new(shape, page, press, guides);

    public static ShapeEditGesture Resize(ShapeModel shape, RectD page, PointD press)
        => new(shape, page, press, ShapeGeometry.NearestCorner(shape.Rect, press));

    public static ShapeEditGesture End(ShapeModel line, RectD page, PointD press,
        bool movingStart, AlignmentGuideDrag guides)
        => new(line, page, press, movingStart, guides);

    public Mode Kind { get; }
    public FrameCorner Corner => _corner;
    /// Whether the end being dragged is the one at <see cref="ShapeModel.Start"/>.
    public bool MovingStart => _movingStart;

    /// The shape as it was when the press landed.
    public ShapeModel Start { get; }
    /// The shape as it is now. Equal to <see cref="Start"/> until a sample moves it.
    public ShapeModel Current { get; private set; }

    public RectD Page { get; }
    public PointD Press { get; }

    /// Whether the pointer has moved far enough for this to count as a drag, which is
    /// what decides whether letting go commits an edit.
    public bool Moved { get; private set; }
    /// True once the drag has been abandoned. The shape is back where it started and
    /// <see cref="Release"/> commits nothing.
    public bool Cancelled { get; private set; }

    /// Whether the finished drag changed the shape. A press that snaps back to where it
    /// began, and a click that never moved, are not edits and must not dirty the
    /// document.
    public bool Changed => !Same(Current, Start);

    public IReadOnlyList<GuideSegment> Guides => _box?.Guides ?? _end?.Guides ?? System.Array.Empty<GuideSegment>();

    /// Follows the pointer.
    public void Sample(PointD pointer, GuideModifiers modifiers)
    {
        if (Cancelled) return;
        _lastPointer = pointer;
        _lastModifiers = modifiers;

        switch (Kind)
        {
            case Mode.Move:
                // A move counts only once the pointer is at least 2 units from the press. For
                // example, (0,0) to (1,1) is about 1.41 and stays a click, while (0,0) to (2,0)
                // moves the shape.
                if (!Moved && Math.Sqrt(Math.Pow(pointer.X - Press.X, 2)
                                      + Math.Pow(pointer.Y - Press.Y, 2)) < 2)
                    return;

                Moved = true;
                ApplyBox(_box!.Sample(pointer.X, pointer.Y, modifiers).Value);
                break;

            case Mode.Resize:
                Resize(pointer, modifiers);
                break;

            case Mode.End:
                // An end drag counts from its first sample, with no threshold, unlike a move.
                Moved = true;
                var step = _end!.Sample(pointer.X, pointer.Y, modifiers);
                Current = ShapeGuides.WithDraggedEnd(Start, _movingStart, step.Value);
                break;
        }
    }

    /// Replays the last pointer sample with the modifiers as they are now. This is what
    /// an autoscroll does once per animation frame, because the pointer stops sending
    /// samples while it holds still at the edge.
    public bool Replay(GuideModifiers modifiers)
    {
        if (Cancelled) return false;

        switch (Kind)
        {
            case Mode.Move:
                // The box's own replay can decline, for instance when it has no pointer to replay,
                // and then the shape stays as it is.
                if (_box is null || !Moved) return false;
                var frame = _box.Replay(modifiers);
                if (frame is null) return false;
                _lastModifiers = modifiers;
                ApplyBox(frame.Value.Value);
                return true;

            case Mode.Resize:
                // The last sample is the pointer, so the resize is recomputed from there.
                if (!Moved) return false;
                Resize(_lastPointer, modifiers);
                return true;

            default:
                if (_end is null) return false;
                if (_end.Replay(modifiers) is not { } end) return false;
                // Replay can make an end drag count, since Sample sets Moved on its first call
                // anyway.
                Moved = true;
                _lastModifiers = modifiers;
                Current = ShapeGuides.WithDraggedEnd(Start, _movingStart, end.Value);
                return true;
        }
    }

    /// Finishes the drag and returns what the shape ended up as. Taking
    /// <see cref="Cancel"/> instead puts the shape back, so the caller can release
    /// unconditionally and let the gesture decide.
    public ShapeModel Release(PointD pointer, GuideModifiers modifiers)
    {
        // The shape is restored whatever mode it was in, and the guide moves are let go.
        if (Cancelled) return Finish();

        switch (Kind)
        {
            case Mode.Move:
                // A press that never crossed the threshold is a click on the shape, and
                // must not nudge it.
                if (Moved) ApplyBox(_box!.Release(pointer.X, pointer.Y, modifiers).Value);
                else _box!.Release();
                // A press that moved and snapped back on itself is not an edit, so the
                // document must not be dirtied for it. Leaving Current equal to Start
                // makes Changed false.
                if (Moved && !_box!.Changed) Current = Start;
                break;

            case Mode.Resize:
                // An unmoved resize keeps Current equal to Start, so a click on a corner is not an
                // edit.
                if (Moved) Resize(pointer, modifiers);
                break;

            case Mode.End:
                if (Moved)
                {
                    var end = _end!.Release(pointer.X, pointer.Y, modifiers);
                    Current = ShapeGuides.WithDraggedEnd(Start, _movingStart, end.Value);
                }
                else
                {
                    _end!.Release();
                }
                break;
        }

        return Current;
    }

    /// Finishes from the last sampled pointer position without replaying the pointer.
    /// A resize keeps what it last sampled.
    public ShapeModel ReleaseAtLastSample()
    {
        if (Cancelled) return Finish();

        // Resize has no case because Current already holds its last sample, and there is no guide
        // to release.
        switch (Kind)
        {
            case Mode.Move:
                if (Moved) ApplyBox(_box!.Release().Value);
                else _box!.Release();
                if (Moved && !_box!.Changed) Current = Start;
                break;

            case Mode.End:
                if (Moved)
                {
                    var end = _end!.Release();
                    Current = ShapeGuides.WithDraggedEnd(Start, _movingStart, end.Value);
                }
                else
                {
                    _end!.Release();
                }
                break;
        }

        return Current;
    }

    /// Abandons the gesture and puts the shape back where it was.
    public void Cancel()
    {
        Cancelled = true;
        Current = Start;
        _box?.Cancel();
        _end?.Cancel();
    }

    private ShapeModel Finish()
    {
        _box?.Release();
        _end?.Release();
        Current = Start;
        return Current;
    }

    /// Moves the shape by how far its box moved. Lines move by both ends rather than
    /// by the box they happen to bound.
    private void ApplyBox(RectD rect)
    {
        var b = Start.Bounds;
        // Returning Start itself when the box did not move lets Same succeed by reference.
        Current = rect == b ? Start : Start.Translated(rect.X - b.X, rect.Y - b.Y);
    }

    private void Resize(PointD pointer, GuideModifiers modifiers)
    {
        // Some kinds always resize uniformly. For the rest, shift forces it.
        var uniform = ShapeKinds.IsUniform(Start.Kind) || (modifiers & GuideModifiers.Shift) != 0;
        var rect = ShapeGeometry.Resized(Start.Rect, _corner, pointer, uniform, Page);

        // A resize only counts once the pointer's corner actually changes the rectangle, so that
        // jitter on a corner handle is not a drag.
        if (!Moved && rect == Start.Rect) return;

        Moved = true;
        Current = rect == Start.Rect ? Start : Start.WithRect(rect);
    }

    private static bool Same(ShapeModel a, ShapeModel b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a.Kind != b.Kind) return false;

        // Lines compare by their ends, so two lines with the same bounding box but crossing
        // opposite diagonals count as different.
        return a.IsLine
            ? a.Start == b.Start && a.End == b.End
            : a.Rect == b.Rect;
    }
}
