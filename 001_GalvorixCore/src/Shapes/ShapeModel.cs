using System.Globalization;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Shapes;

// One added shape.
public sealed record ShapeModel
{
    private readonly Guid id;
    private readonly int pageIndex;
    private readonly ShapeKind kind;
    private readonly RectD rect;
    private readonly PointD start;
    private readonly PointD end;
    private readonly ShapeStyle style;
    private readonly ShapeSource source;

    public required Guid Id { get => id; init => id = value; }

    public required int PageIndex { get => pageIndex; init => pageIndex = value; }

    public required ShapeKind Kind { get => kind; init => kind = value; }

    // The frame of a closed shape, in PDF points.
    public RectD Rect { get => rect; init => rect = value; }

    // The two ends of a line or arrow, in PDF user space like everything else here.
    // Ignored for the closed kinds.
    public PointD Start { get => start; init => start = value; }

    public PointD End { get => end; init => end = value; }

    // The stroke and fill the shape is drawn with.
    public required ShapeStyle Style { get => style; init => style = value; }

    /// <summary>
    /// Start and End are used only when this is true; Rect is used only when it is false.
    /// </summary>
    public bool IsLine => kind.IsLine();

    // For a line, the bounds of the span between its two ends at its stroke weight;
    // for a closed kind, its frame.
    public RectD Bounds =>
        IsLine ? ShapeGeometry.LineBounds(start, end, style.Weight) : rect;

    // The ink's rectangle: for a line, the box of its two ends inflated by half the
    // stroke on every side.
    public RectD VisibleRect
    {
        get
        {
            // A closed kind's ink is its frame.
            if (!IsLine) return rect;
            // FromEdges orders the ends, so a line drawn right to left or bottom to top still gets
            // a positive size. For ends (10,10) and (40,20) at weight 4, the result is
            // (8,8,34,14).
            var bounds = RectD.FromEdges(start.X, start.Y, end.X, end.Y);
            var half = style.Weight / 2;
            return new RectD(bounds.X - half, bounds.Y - half, bounds.Width + 2 * half, bounds.Height + 2 * half);
        }
    }

    // Hit test in the style fitted to the kind, with the reach taken from the scale.
    public bool Hits(PointD pagePoint, double scale)
    {
        // The style is fitted to the kind before testing, so the weight and fill used match what
        // Paint draws.
        var reach = ShapeGeometry.Reach(scale);
        var style = this.style.FittedTo(kind);
        return IsLine
            ? ShapeGeometry.LineHit(pagePoint, start, end, style.Weight, reach)
            : ShapeGeometry.ClosedHit(pagePoint, kind, rect, style.Filled, style.Weight, reach);
    }

    // A line uses its two ends; every closed kind its rectangle.
    public ShapeDraft Geometry => IsLine ? new ShapeDraft.Ends(start, end) : new ShapeDraft.Box(rect);

    public ShapePaint Paint => ShapeDrawing.For(kind, Geometry, style.FittedTo(kind));

    /// <summary>
    /// Given a line kind, the rect becomes a horizontal line through its vertical middle, from its
    /// left edge to its right.
    /// </summary>
    public static ShapeModel Make(int pageIndex, ShapeKind kind, RectD rect, ShapeStyle style) =>
        kind.IsLine()
            ? MakeLine(pageIndex, kind, new PointD(rect.MinX, rect.MidY), new PointD(rect.MaxX, rect.MidY), style)
            : new()
            {
                Id = Guid.NewGuid(),
                PageIndex = pageIndex,
                Kind = kind,
                Rect = rect,
                Style = style.FittedTo(kind),
            };

    public static ShapeModel MakeLine(int pageIndex, ShapeKind kind, PointD start, PointD end, ShapeStyle style)
    {
        // A closed kind passed here is turned into a plain Line, so the model never has ends and a
        // closed kind together.
        var lineKind = kind.IsLine() ? kind : ShapeKind.Line;
        return new()
        {
            Id = Guid.NewGuid(), PageIndex = pageIndex, Kind = lineKind,
            Start = start, End = end, Style = style.FittedTo(lineKind),
        };
    }

    /// <summary>
    /// The geometry decides the builder, so a Box with a line kind still becomes a horizontal line
    /// through Make.
    /// </summary>
    public static ShapeModel Placed(int pageIndex, ShapeKind kind, ShapeDraft geometry, ShapeStyle style) => geometry switch
    {
        ShapeDraft.Ends e => MakeLine(pageIndex, kind, e.Start, e.End, style),
        ShapeDraft.Box b => Make(pageIndex, kind, b.Rect, style),
        _ => throw new ArgumentOutOfRangeException(nameof(geometry)),
    };

    /// <summary>
    /// Only the fields that kind uses are moved; the unused ones keep their old values.
    /// </summary>
    public ShapeModel Translated(double dx, double dy) => IsLine
        ? this with { Start = start.Offset(dx, dy), End = end.Offset(dx, dy) }
        : this with { Rect = rect.Offset(dx, dy) };

    // Resizes the frame, keeping the kind, position and style.
    public ShapeModel WithRect(RectD rect) => this with { Rect = rect };

    // Rehomes the two ends, keeping the kind, the page and the style.
    public ShapeModel WithEnds(PointD start, PointD end) => this with { Start = start, End = end };

    /// <summary>
    /// Every restyle refits to the kind, so a style meant for one kind cannot leave settings
    /// another kind can't use.
    /// </summary>
    public ShapeModel Restyled(ShapeStyle style) => this with { Style = style.FittedTo(Kind) };

    public ShapeModel Applying(ShapeStyleChange change) => Restyled(Style.Applying(change));

    // Kind and page first; `Source` is left out. A line prints its two ends.
    public override string ToString() => IsLine
        ? string.Create(CultureInfo.InvariantCulture, $"{ShapeKinds.RawValue(Kind)} p{PageIndex} {Start}->{End} {Style}")
        : string.Create(CultureInfo.InvariantCulture, $"{ShapeKinds.RawValue(Kind)} p{PageIndex} {Rect} {Style}");

    /// <summary>
    /// Source is kept with the record but left out of ToString.
    /// </summary>
    public ShapeSource Source { get => source; init => source = value; }
}
