using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Guides;

/// <summary>
/// The stateful snapping of one pointer gesture. The current value is what the parser
/// writes back; modifiers are read per event.
/// </summary>
public abstract class GuideMove<T>
{
    #region construction and state

    private protected GuideMove(T start, (double X, double Y) press, AlignmentGuideDrag? guides, bool replaysAtPress = false)
    {
        ReplaysAtPress = replaysAtPress;
        Start = start;
        Current = start;
        Press = press;
        LastPointer = press;
        Drag = guides;
        // The first last step carries Start, so a release with no samples commits the unmoved
        // value.
        _last = new(start, GuideResult.None, guides?.IsSuspended == true);
    }

    public T Start { get; }

    /// <summary>The snapped value — what release commits.</summary>
    public T Current { get; private set; }

    public (double X, double Y) Press { get; }
    public (double X, double Y) LastPointer { get; private set; }
    public GuideModifiers LastModifiers { get; private set; }

    /// <summary>
    /// May <see cref="Replay"/> apply before the pointer has sampled anything? It then
    /// applies against the press.
    /// </summary>
    public bool ReplaysAtPress { get; }

    /// <summary>Null for a move without snapping — the pointer is the only input.</summary>
    public AlignmentGuideDrag? Drag { get; }

    /// <summary>The overlay to paint. Empty once the drag is over — release and cancel both switch it off.</summary>
    public IReadOnlyList<GuideSegment> Guides => Drag is null || IsReleased || IsCancelled
        ? []
        : Drag.Guides;

    public bool IsCancelled { get; private set; }

    public bool IsReleased { get; private set; }

    /// <summary>Does the gesture amount to anything?</summary>
    public bool Changed => !Same(Current, Start);

    /// <summary>
    /// A pointer position moved to: the step the parser writes now. After release the
    /// last step is returned unchanged.
    /// </summary>
    public GuideStep<T> Sample(double x, double y, GuideModifiers modifiers)
    {
        if (IsReleased)
            return _last;
        // Only a real pointer sample enables Replay and a snapping Release.
        _sampled = true;
        LastPointer = (x, y);
        LastModifiers = modifiers;
        return Apply((x, y), modifiers, GuidePointerEvent.Drag);
    }

    /// <summary>
    /// Snap again at the last pointer when a modifier changes. Does nothing unless the
    /// gesture has sampled something or replays at the press.
    /// </summary>
    public GuideStep<T>? Replay(GuideModifiers modifiers)
    {
        // Replay has no coordinates of its own, so it needs a sampled pointer or a press that may
        // stand in for one; after release it yields null rather than the last step.
        if (IsReleased || !_sampled && !ReplaysAtPress)
            return null;
        _sampled = true;
        LastModifiers = modifiers;
        return Apply(LastPointer, modifiers, GuidePointerEvent.Drag);
    }

    /// <summary>
    /// A pointer-up snaps at its own position, unless nothing was sampled; then the
    /// gesture just ends with its last step.
    /// </summary>
    public GuideStep<T> Release(double x, double y, GuideModifiers modifiers)
    {
        if (IsReleased)
            return _last;
        // With nothing sampled there is no free value yet, so the release neither snaps nor moves;
        // Current stays at Start.
        if (!_sampled)
        {
            Finish();
            return _last;
        }
        LastPointer = (x, y);
        LastModifiers = modifiers;
        var released = Apply((x, y), modifiers, GuidePointerEvent.Release);
        Finish();
        return released;
    }

    /// <summary>Capture loss has no coordinates; release at the last sampled pointer.</summary>
    public GuideStep<T> Release()
        => IsReleased ? _last : Release(LastPointer.X, LastPointer.Y, LastModifiers);

    /// <summary>
    /// Abort with no mutation: the result carries the Start value, and the handler writes
    /// that back over the parser's writing.
    /// </summary>
    public GuideStep<T> Cancel()
    {
        // A released move cannot be cancelled; the committed step is returned as it was.
        if (IsReleased)
            return _last;
        IsCancelled = true;
        Current = Start;
        Drag?.Hide();
        // The step is stored as the last step too, so a later Release() returns Start, not a stale
        // snapped value.
        return _last = new(Start, GuideResult.None, Drag?.IsSuspended == true);
    }

    /// <summary>
    /// One snap: the free value at the pointer, snapped by the drag if there is one, passed
    /// through <see cref="AfterSnap"/>, and kept as both the current value and the last step.
    /// </summary>
    private GuideStep<T> Apply(
        (double X, double Y) pointer, GuideModifiers modifiers, GuidePointerEvent pointerEvent)
    {
        // Once cancelled, any later sample or replay keeps returning Start, so a stray pointer
        // event cannot undo the cancel.
        if (IsCancelled)
        {
            Current = Start;
            return _last = new(Start, GuideResult.None, Drag?.IsSuspended == true);
        }
        var free = FreeAt(pointer, modifiers);
        var step = Drag is null
            ? new GuideStep<T>(free, GuideResult.None, false)
            : SnapFree(Drag, free, modifiers, pointerEvent);
        // The hook runs after snapping, so a box the snap pushed off the page is clamped again;
        // Current always holds the corrected value.
        step = step with { Value = AfterSnap(step.Value) };
        Current = step.Value;
        return _last = step;
    }

    /// <summary>Mark the move released and end the drag; a cancelled move falls back to its start.</summary>
    private void Finish()
    {
        IsReleased = true;
        // Release after cancel must still commit Start, whatever Apply stored.
        if (IsCancelled)
            Current = Start;
        Drag?.End();
    }

    #endregion

    #region per-shape hooks

    /// <summary>Accumulate a pointer and return the raw free value.</summary>
    private protected abstract T FreeAt((double X, double Y) pointer, GuideModifiers modifiers);

    private protected abstract GuideStep<T> SnapFree(
        AlignmentGuideDrag guides, T free, GuideModifiers modifiers, GuidePointerEvent pointerEvent);

    /// <summary>A last correction of the snapped value; none by default.</summary>
    private protected virtual T AfterSnap(T value) => value;

    /// <summary>Equality for <see cref="Changed"/> — rect by value, spec by value, end by number.</summary>
    private protected abstract bool Same(T a, T b);

    #endregion

    private GuideStep<T> _last;
    private bool _sampled;
}

/// <summary>Builders for the three moves.</summary>
public static class GuideMove
{
    /// <summary>
    /// A rectangle moves by pointer delta, clamped each step. Without guides it needs its
    /// own clamp; otherwise it is kept on the page.
    /// </summary>
    public static BoxGuideMove Box(
        RectD start, (double X, double Y) press,
        AlignmentGuideDrag? guides, Func<RectD, RectD>? clamp = null)
        => new(start, press, guides,
            clamp ?? (guides is null
                ? throw new ArgumentNullException(nameof(clamp), "A move without guides needs its own clamp.")
                : rect => KeepOnPage(rect, guides.Page)));

    public static TextGuideMove Text(
        TextLaneSpec start, (double X, double Y) press,
        Func<TextLaneSpec, TextLaneSpec> clamp, AlignmentGuideDrag guides)
        => new(start, press, clamp, guides);

    /// <summary>A line end's drag; <paramref name="freeEnd"/> maps the pointer and ⇧ to the free end.</summary>
    public static LineEndGuideMove LineEnd(
        (double X, double Y) start, (double X, double Y) press,
        Func<(double X, double Y), bool, (double X, double Y)> freeEnd,
        AlignmentGuideDrag guides, bool replaysAtPress = false)
        => new(start, press, freeEnd, guides, replaysAtPress);

    /// <summary>Keep a move inside the page as its origin accumulates.</summary>
    public static RectD KeepOnPage(RectD rect, RectD page) => new(
        Math.Min(Math.Max(rect.X, page.MinX), page.MaxX - rect.Width),
        Math.Min(Math.Max(rect.Y, page.MinY), page.MaxY - rect.Height),
        rect.Width, rect.Height);
}

/// <summary>A rectangle accumulating raw pointer travel.</summary>
public sealed class BoxGuideMove : GuideMove<RectD>
{
    internal BoxGuideMove(RectD start, (double X, double Y) press, AlignmentGuideDrag? guides, Func<RectD, RectD> clamp)
        : base(start, press, guides)
    {
        _clamp = clamp;
        _free = start;
        _lastPointer = press;
    }

    /// <summary>The accumulated free rect.</summary>
    public RectD Free => _free;

    /// <summary>The delta the parser writes back — the snapped rect, never the raw pointer.</summary>
    public (double X, double Y) Offset => (Current.X - Start.X, Current.Y - Start.Y);

    private protected override RectD FreeAt((double X, double Y) pointer, GuideModifiers m)
    {
        // Travel is taken from the previous pointer, not the press, so the clamped free rect keeps
        // its clamped origin; e.g. free at X 0 clamped from -5, a later 3-unit move gives X 3, not
        // -2.
        var next = new RectD(
            _free.X + (pointer.X - _lastPointer.X), _free.Y + (pointer.Y - _lastPointer.Y),
            _free.Width, _free.Height);
        // The free rect is clamped before snapping, so the accumulation never runs past the clamp.
        _free = _clamp(next);
        _lastPointer = pointer;
        return _free;
    }

    private protected override GuideStep<RectD> SnapFree(
        AlignmentGuideDrag guides, RectD free, GuideModifiers modifiers, GuidePointerEvent pointerEvent)
        => guides.Snap(free, modifiers, pointerEvent);

    private protected override RectD AfterSnap(RectD value) => _clamp(value);

    private protected override bool Same(RectD a, RectD b) => a == b;

    private readonly Func<RectD, RectD> _clamp;
    private RectD _free;
    private (double X, double Y) _lastPointer;
}

/// <summary>A text spec shifting by pointer delta from the press, clamped each step.</summary>
public sealed class TextGuideMove : GuideMove<TextLaneSpec>
{
    internal TextGuideMove(
        TextLaneSpec start, (double X, double Y) press,
        Func<TextLaneSpec, TextLaneSpec> clamp, AlignmentGuideDrag guides)
        : base(start, press, guides)
        => _clamp = clamp;

    private protected override TextLaneSpec FreeAt((double X, double Y) pointer, GuideModifiers m)
        => _clamp(Start.Shift(pointer.X - Press.X, pointer.Y - Press.Y));

    private protected override GuideStep<TextLaneSpec> SnapFree(
        AlignmentGuideDrag guides, TextLaneSpec free, GuideModifiers modifiers, GuidePointerEvent pointerEvent)
        => guides.Snap(free, _clamp, modifiers, pointerEvent);

    private protected override bool Same(TextLaneSpec a, TextLaneSpec b) => a.Equals(b);

    private readonly Func<TextLaneSpec, TextLaneSpec> _clamp;
}

/// <summary>Where a line's end goes.</summary>
public sealed class LineEndGuideMove : GuideMove<(double X, double Y)>
{
    internal LineEndGuideMove(
        (double X, double Y) start, (double X, double Y) press,
        Func<(double X, double Y), bool, (double X, double Y)> freeEnd, AlignmentGuideDrag guides,
        bool replaysAtPress = false)
        : base(start, press, guides, replaysAtPress) => _freeEnd = freeEnd;

    /// <summary>This event's ⇧, not the gesture's — the modifiers decide on every sample.</summary>
    private protected override (double X, double Y) FreeAt((double X, double Y) pointer, GuideModifiers modifiers)
        => _freeEnd(pointer, (modifiers & GuideModifiers.Shift) != 0);

    private protected override GuideStep<(double X, double Y)> SnapFree(
        AlignmentGuideDrag guides, (double X, double Y) free, GuideModifiers modifiers, GuidePointerEvent pointerEvent)
        => guides.SnapLineEnd(free, modifiers, pointerEvent);

    private protected override bool Same((double X, double Y) a, (double X, double Y) b)
        => a.X == b.X && a.Y == b.Y;

    private readonly Func<(double X, double Y), bool, (double X, double Y)> _freeEnd;
}
