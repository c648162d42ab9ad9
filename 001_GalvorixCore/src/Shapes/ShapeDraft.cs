using Galvorix.Core.Geometry;

namespace Galvorix.Core.Shapes;

/// <summary>
/// What a shape is being dragged out as, in page points (origin at the left of the
/// page, y growing UP — the same space the renderer draws).
///
/// A rectangle, ellipse, or star is the same four numbers the shape itself will be. A line
/// or an arrow is two independent ends instead: it has no rectangle, so folding its ends
/// into a rectangle would lose which diagonal it runs along.
///
/// A closed union of exactly these two cases, so an unshaped draft can never be asked for
/// an end point it has no answer for.
/// </summary>
public abstract record ShapeDraft
{
    /// <summary>
    /// The constructor is protected so only the two nested records can derive, which keeps the
    /// union closed to Box and Ends.
    /// </summary>
    protected ShapeDraft() { }

    public sealed record Box(RectD Rect) : ShapeDraft;

    /// <summary>
    /// Start stays the pressed end, so Snapped45 and KeptInside can anchor on it.
    /// </summary>
    public sealed record Ends(PointD Start, PointD End) : ShapeDraft;
}
