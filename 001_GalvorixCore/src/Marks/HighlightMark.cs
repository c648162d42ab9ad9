using Galvorix.Core.Geometry;

namespace Galvorix.Core.Marks;

/// <summary>
/// One or more quads (line pieces), painted translucent at a single
/// <see cref="Opacity"/> in one <see cref="Ink"/>.
/// </summary>
public sealed record HighlightMark : Mark
{
    public override MarkKind Kind => MarkKind.Highlight;

    /// <summary>Selected text: one quad per line; a region: the quads that make up
    /// the drag rectangle.</summary>
    public required IReadOnlyList<Quad> Quads { get; init; }

    public required string Ink { get; init; }

    /// <summary>The alpha, identically for every quad.</summary>
    public double Opacity { get; init; } = MarkPalette.HighlightAlpha;

    /// <summary>The drag rectangle of a region mark, file space. When set it is the
    /// mark's <see cref="Bounds"/>; otherwise the union of the quads is.</summary>
    public RectD? FileRect { get; init; }

    public override RectD Bounds => FileRect ?? QuadBounds;

    public RectD QuadBounds
    {
        get
        {
            // An empty quad list yields a zero rect at the origin rather than throwing on
            // Quads[0].
            if (Quads.Count == 0) return new RectD(0, 0, 0, 0);
            var unioned = Quads[0].Bounds;
            for (int i = 1; i < Quads.Count; i++) unioned = unioned.Union(Quads[i].Bounds);
            return unioned;
        }
    }

    /// <summary>
    /// A single quad covering the line rect; Opacity keeps its default 0.45 and FileRect stays
    /// null, so Bounds is the quad's own bounds.
    /// </summary>
    public static HighlightMark OfLine(int pageIndex, RectD line, string ink) => new()
    {
        Id = NewId(),
        PageIndex = pageIndex,
        Quads = [Quad.Of(line)],
        Ink = ink,
    };

    /// <summary>
    /// FileRect moves with the quads so Bounds stays in step whichever of the two supplies it.
    /// </summary>
    public override Mark Translated(double dx, double dy) => this with
    {
        Quads = [.. Quads.Select(q => q.Offset(dx, dy))],
        FileRect = FileRect?.Offset(dx, dy),
    };

    public override bool SameContent(Mark other)
    {
        if (other is not HighlightMark o) return false;
        // Quads are compared pairwise in order, so the same quads in a different order count as
        // different content.
        if (Quads.Count != o.Quads.Count) return false;
        for (int i = 0; i < Quads.Count; i++)
            if (!Quad.Near(Quads[i], o.Quads[i])) return false;
        // Ink names compare without case; Bounds is compared as well because FileRect can differ
        // while the quads match.
        return Near(Opacity, o.Opacity) && string.Equals(Ink, o.Ink, StringComparison.OrdinalIgnoreCase)
               && Near(Bounds, o.Bounds);
    }

    public override string ToString()
        => $"highlight p{PageIndex} {Bounds} {Ink} x{Quads.Count}";
}
