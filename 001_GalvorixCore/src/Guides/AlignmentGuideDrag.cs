using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Guides;

/// <summary>One pointer-driven snap result. Drag is the seamless per-frame case; Press,
/// Checkpoint, and Release are the explicit physical edges.</summary>
public enum GuidePointerEvent
{
    Drag,
    Press,
    Checkpoint,
    Release,
}

/// <summary>
/// One Add Box, Add Text or Add Line alignment-guide gesture over a fixed page, target
/// list, and page-point threshold. Its modifier state is sampled on every pointer event
/// other than a release.
/// </summary>
public sealed class AlignmentGuideDrag
{
    private readonly AlignmentBoxShape? _box;
    private readonly AlignmentTextShape? _text;
    private readonly AlignmentLineEndShape? _lineEnd;
    private AlignmentGuideSuspension _suspension;

    /// <summary>The currently shown guide set. Empty after an unsnapped step, suspension,
    /// <see cref="Hide"/>, or <see cref="End"/>.</summary>
    public IReadOnlyList<GuideSegment> Guides { get; private set; } = Array.Empty<GuideSegment>();

    private AlignmentGuideDrag(RectD page, double scale, IReadOnlyList<GuideElement> others,
        GuideModifiers atPress, AlignmentBoxShape? box, AlignmentTextShape? text, AlignmentLineEndShape? lineEnd)
    {
        // The page is standardized once here, so each snap step reuses the same normalized rect.
        Page = GuideGeometry.Standardized(page);
        Others = others;
        // The threshold is fixed when the gesture starts; a zoom change partway through does not
        // alter it.
        Threshold = SmartGuides.Threshold(scale);
        _suspension = new AlignmentGuideSuspension(atPress);
        _box = box;
        _text = text;
        _lineEnd = lineEnd;
    }

    /// <summary>An Add Box gesture's guides, starting from <paramref name="start"/> and the
    /// optional element <paramref name="seen"/>; <paramref name="atPress"/> sets the
    /// initial suspension.</summary>
    public static AlignmentGuideDrag Box(
        RectD start, GuideElement? seen, RectD page, double scale, IEnumerable<GuideTarget> targets,
        IEnumerable<object>? excluding = null, GuideModifiers atPress = GuideModifiers.None) =>
        new(page, scale, AlignmentGuideTargets.Elements(targets, excluding),
            atPress, AlignmentBoxShape.For(start, seen, GuideGeometry.Standardized(page)), null, null);

    /// <summary>An Add Text gesture's guides; <c>null</c> when the shape has no element.</summary>
    public static AlignmentGuideDrag? Text(
        AlignmentTextShape shape, RectD page, double scale,
        IEnumerable<GuideTarget> targets, IEnumerable<object>? excluding = null,
        GuideModifiers atPress = GuideModifiers.None) =>
        shape.Element is null
            ? null
            : new AlignmentGuideDrag(page, scale, AlignmentGuideTargets.Elements(targets, excluding),
                atPress, null, shape, null);

    /// <summary>An Add Line's second-endpoint guides: <paramref name="anchor"/> is the line's
    /// fixed start and <paramref name="room"/> the rectangle the free end may move in.</summary>
    public static AlignmentGuideDrag LineEnd(
        (double X, double Y) anchor, RectD room, RectD page, double scale,
        IEnumerable<GuideTarget> targets, IEnumerable<object>? excluding = null,
        GuideModifiers atPress = GuideModifiers.None) =>
        new(page, scale, AlignmentGuideTargets.Elements(targets, excluding), atPress, null,
            null, new AlignmentLineEndShape(anchor, GuideGeometry.Standardized(room)));

    public RectD Page { get; }
    public IReadOnlyList<GuideElement> Others { get; }
    public double Threshold { get; }

    /// <summary>True while modifiers sampled on the last pointer event keep the free value separate.</summary>
    public bool IsSuspended => _suspension.IsSuspended;

    /// <summary>The Add Box shape; null for other gestures.</summary>
    public AlignmentBoxShape? BoxShape => _box;

    /// <summary>The Add Text shape; null for other gestures.</summary>
    public AlignmentTextShape? TextShape => _text;

    /// <summary>The Add Line end shape; null for other gestures.</summary>
    public AlignmentLineEndShape? LineEndShape => _lineEnd;

    public GuideStep<RectD> Snap(
        RectD free, GuideModifiers modifiers, GuidePointerEvent pointerEvent = GuidePointerEvent.Drag)
    {
        // Suspension is updated before anything else, so IsSuspended reflects this event even when
        // the gesture has ended or has no box shape.
        bool suspended = _suspension.Update(pointerEvent, modifiers);
        // A call for a shape this gesture was not built for returns the free value unchanged with
        // no guides, rather than throwing.
        if (_box is null || suspended || IsEnded)
        {
            return Show(new GuideStep<RectD>(free, GuideResult.None, suspended));
        }

        (RectD snapped, GuideResult result) = _box.Snapped(free, Others, Page, Threshold);
        return Show(new GuideStep<RectD>(snapped, result, false));
    }

    public GuideStep<TextLaneSpec> Snap(
        TextLaneSpec free, Func<TextLaneSpec, TextLaneSpec> clamp,
        GuideModifiers modifiers, GuidePointerEvent pointerEvent = GuidePointerEvent.Drag)
    {
        bool suspended = _suspension.Update(pointerEvent, modifiers);
        if (_text is null || suspended || IsEnded)
        {
            return Show(new GuideStep<TextLaneSpec>(free, GuideResult.None, suspended));
        }

        (TextLaneSpec snapped, GuideResult result) = _text.Snapped(free, Others, Page, Threshold, clamp);
        return Show(new GuideStep<TextLaneSpec>(snapped, result, false));
    }

    public GuideStep<(double X, double Y)> SnapLineEnd(
        (double X, double Y) free, GuideModifiers modifiers, GuidePointerEvent pointerEvent = GuidePointerEvent.Drag)
    {
        bool suspended = _suspension.Update(pointerEvent, modifiers);
        if (_lineEnd is null || suspended || IsEnded)
        {
            return Show(new GuideStep<(double X, double Y)>(free, GuideResult.None, suspended));
        }

        (var snapped, GuideResult result) = _lineEnd.Snapped(
            free, (modifiers & GuideModifiers.Shift) != 0, Others, Page, Threshold);
        return Show(new GuideStep<(double X, double Y)>(snapped, result, false));
    }

    public void Hide() => Guides = Array.Empty<GuideSegment>();

    /// <summary>Seals the gesture so it cannot re-show guides: the guides are cleared, and
    /// any later snap leaves them empty.</summary>
    public void End()
    {
        Guides = Array.Empty<GuideSegment>();
        // Once ended, the gesture stays ended; snaps still return values, but Show keeps Guides
        // empty.
        IsEnded = true;
    }

    public bool IsEnded { get; private set; }

    private GuideStep<T> Show<T>(GuideStep<T> step)
    {
        // Guides are replaced on every step, so a step that did not snap clears the guides from
        // the previous frame.
        Guides = IsEnded ? Array.Empty<GuideSegment>() : step.Snap.Segments;
        return step;
    }
}
