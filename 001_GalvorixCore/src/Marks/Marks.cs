using System.Globalization;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Marks;

/// <summary>
/// Content drawn on top of a page, in page user-space coordinates (y up, origin bottom-left,
/// see <see cref="RectD"/>).
/// </summary>
public abstract record Mark
{
    /// Stable identity. App code mints ids with <see cref="NewId"/>.
    public required Guid Id { get; init; }

    /// Zero-based page.
    public required int PageIndex { get; init; }

    public MarkSource Source { get; init; }

    public static Guid NewId() => Guid.NewGuid();

    public abstract MarkKind Kind { get; }

    /// Page-space bounding box.
    public abstract RectD Bounds { get; }

    /// Rigid shift by (dx, dy). dx/dy can be negative.
    public abstract Mark Translated(double dx, double dy);

    /// Appearance equality: everything EXCEPT Id and Source, with geometry compared within a small tolerance.
    public abstract bool SameContent(Mark other);

    /// <summary>
    /// Absolute tolerance of 0.01 page units, strict: a difference of exactly 0.01 or more counts
    /// as different. Values compared this way are not transitive, so near-equal chains can drift.
    /// </summary>
    internal static bool Near(double a, double b) => Math.Abs(a - b) < 0.01;

    internal static bool Near(RectD a, RectD b) =>
        Near(a.MinX, b.MinX) && Near(a.MinY, b.MinY) && Near(a.MaxX, b.MaxX) && Near(a.MaxY, b.MaxY);

    internal static bool Near(PointD a, PointD b) => Near(a.X, b.X) && Near(a.Y, b.Y);

    /// <summary>
    /// Up to two decimals with invariant culture, so 12.5 prints "12.5" and 13 prints "13" whatever
    /// the current culture.
    /// </summary>
    internal static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>
/// A sticky note at <see cref="Rect"/> with its text, typeface, size, ink and an optional background.
/// </summary>
public sealed record NoteMark : Mark
{
    public required RectD Rect { get; init; }

    /// The note text.
    public required string Text { get; init; }

    public string Face { get; init; } = ".AppleSystemUIFont";

    public double Size { get; init; } = 13;

    public string Ink { get; init; } = "#000000";

    /// Null = no background.
    public string? Background { get; init; } = "#FFD60A";

    public bool UserSized { get; init; }

    public int Alignment { get; init; }

    /// Palette backgrounds draw at 25%, other backgrounds fully opaque, no background at 0.
    public double BackgroundOpacity =>
        Background == null ? 0 : MarkPalette.IsPalette(Background) ? MarkPalette.NoteAlpha : 1;

    public override MarkKind Kind => MarkKind.Note;
    public override RectD Bounds => Rect;
    /// <summary>
    /// The with-expression keeps Id, Source and PageIndex, so the moved mark keeps its identity.
    /// </summary>
    public override Mark Translated(double dx, double dy) => this with { Rect = Rect.Offset(dx, dy) };

    /// <summary>
    /// Ink and Background compare ignoring case, so "#ffd60a" matches "#FFD60A"; Text and Face
    /// compare exactly. Two null Backgrounds match.
    /// </summary>
    public override bool SameContent(Mark other) =>
        other is NoteMark o &&
        Near(Rect, o.Rect) && Text == o.Text && Face == o.Face && Near(Size, o.Size) &&
        string.Equals(Ink, o.Ink, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Background, o.Background, StringComparison.OrdinalIgnoreCase) &&
        UserSized == o.UserSized && Alignment == o.Alignment;

    /// <summary>
    /// Background prints "none" when null; Alignment is left out.
    /// </summary>
    public override string ToString() =>
        $"note p{PageIndex} {Rect} \"{Text}\" {Face} {F(Size)} {Ink} bg {Background ?? "none"}" +
        $"{(UserSized ? " sized" : "")}";
}

/// <summary>Cover-up rect over page content; <see cref="PairId"/> optionally ties it to a pair.</summary>
public sealed record CoverMark : Mark
{
    public required RectD Rect { get; init; }

    public string? PairId { get; init; }

    public override MarkKind Kind => MarkKind.Cover;
    public override RectD Bounds => Rect;
    public override Mark Translated(double dx, double dy) => this with { Rect = Rect.Offset(dx, dy) };

    /// <summary>
    /// Two null PairIds match; a null and a non-null one do not.
    /// </summary>
    public override bool SameContent(Mark other) =>
        other is CoverMark o && Near(Rect, o.Rect) && PairId == o.PairId;

    public override string ToString() =>
        $"cover p{PageIndex} {Rect}{(PairId == null ? "" : " pair " + PairId)}";
}

/// <summary>Replacement text drawn at <see cref="Rect"/>, tied to its pair by <see cref="PairId"/>.</summary>
public sealed record ReplacementMark : Mark
{
    public required string PairId { get; init; }

    public required RectD Rect { get; init; }

    public required string Text { get; init; }

    public required string Face { get; init; }

    public required double Size { get; init; }

    public string Ink { get; init; } = "#000000";

    public override MarkKind Kind => MarkKind.Replacement;
    public override RectD Bounds => Rect;
    public override Mark Translated(double dx, double dy) => this with { Rect = Rect.Offset(dx, dy) };

    public override bool SameContent(Mark other) =>
        other is ReplacementMark o &&
        Near(Rect, o.Rect) && PairId == o.PairId && Text == o.Text && Face == o.Face &&
        Near(Size, o.Size) && string.Equals(Ink, o.Ink, StringComparison.OrdinalIgnoreCase);

    public override string ToString() =>
        $"replacement p{PageIndex} {Rect} \"{Text}\" {Face} {F(Size)} {Ink} pair {PairId}";
}

/// <summary>A quadrilateral ([TopLeft, TopRight, BottomLeft, BottomRight]), possibly skewed.</summary>
public readonly record struct Quad(PointD TopLeft, PointD TopRight, PointD BottomLeft, PointD BottomRight)
{
    /// <summary>
    /// Top corners take MaxY because y grows upward in page space.
    /// </summary>
    public static Quad Of(RectD r) => new(
        new PointD(r.MinX, r.MaxY),
        new PointD(r.MaxX, r.MaxY),
        new PointD(r.MinX, r.MinY),
        new PointD(r.MaxX, r.MinY));

    /// <summary>
    /// Takes min and max over all four corners, so labels need not match geometry. Corners (0,0),
    /// (4,1), (1,3), (5,4) give bounds 0..5 by 0..4.
    /// </summary>
    public RectD Bounds
    {
        get
        {
            double minX = Math.Min(Math.Min(TopLeft.X, TopRight.X), Math.Min(BottomLeft.X, BottomRight.X));
            double maxX = Math.Max(Math.Max(TopLeft.X, TopRight.X), Math.Max(BottomLeft.X, BottomRight.X));
            double minY = Math.Min(Math.Min(TopLeft.Y, TopRight.Y), Math.Min(BottomLeft.Y, BottomRight.Y));
            double maxY = Math.Max(Math.Max(TopLeft.Y, TopRight.Y), Math.Max(BottomLeft.Y, BottomRight.Y));
            return RectD.FromEdges(minX, minY, maxX, maxY);
        }
    }

    public Quad Offset(double dx, double dy) =>
        new(TopLeft.Offset(dx, dy), TopRight.Offset(dx, dy), BottomLeft.Offset(dx, dy), BottomRight.Offset(dx, dy));

    /// True when the quad's corners are the bounds' corners (the axis-aligned rectangle case).
    public bool IsAxisAligned => Near(Of(Bounds), this);

    /// <summary>
    /// Corners are compared by role, not as a set, so the same shape with corners listed in another
    /// order is not Near.
    /// </summary>
    internal static bool Near(Quad a, Quad b) =>
        Mark.Near(a.TopLeft, b.TopLeft) && Mark.Near(a.TopRight, b.TopRight) &&
        Mark.Near(a.BottomLeft, b.BottomLeft) && Mark.Near(a.BottomRight, b.BottomRight);
}
