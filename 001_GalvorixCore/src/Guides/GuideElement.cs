using Galvorix.Core.Geometry;

namespace Galvorix.Core.Guides;

/// <summary>
/// One piece of text a guide may reference: its rect, and its baseline when it has one.
/// </summary>
public readonly record struct GuideElement(RectD Rect, double? Baseline = null)
{
    /// <summary>The same text carried by a moved rect.</summary>
    public GuideElement Offset(double dx, double dy)
        => new(Rect.Offset(dx, dy), Baseline is { } b ? b + dy : null);
}
