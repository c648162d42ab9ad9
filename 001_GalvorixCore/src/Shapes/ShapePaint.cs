using Galvorix.Core.Color;

namespace Galvorix.Core.Shapes;

/// <summary>
/// The stroke's corner treatment. <b>Miter</b> keeps the pen's point, clipped at
/// <see cref="ShapePaint.MiterLimit"/>; <b>round</b> rounds the corner off; <b>bevel</b> cuts it flat.
/// </summary>
public enum ShapeLineJoin
{
    /// <summary>The pen's point, clipped past <see cref="ShapePaint.MiterLimit"/>.</summary>
    Miter,

    /// <summary>A rounded corner.</summary>
    Round,

    /// <summary>A flat, beveled corner.</summary>
    Bevel,
}

/// <summary>
/// The drawn paint of <b>one</b> shape -- its path, stroke, thickness, join, ink and opacity.
/// </summary>
/// <param name="Mode">Which of the two ink slots is real — see <see cref="ShapePaintMode"/>.</param>
/// <param name="Path">The shape's path — see <see cref="ShapePath"/>.</param>
/// <param name="LineWidth">The stroke thickness.</param>
/// <param name="Join">The corner treatment.</param>
/// <param name="Ink">The stroke colour.</param>
/// <param name="Opacity">The paint's opacity.</param>
public sealed record ShapePaint(
    ShapePaintMode Mode,
    ShapePath Path,
    double LineWidth,
    ShapeLineJoin Join,
    Rgb24 Ink,
    double Opacity)
{
    /// <summary>
    /// The miter limit for a mitered corner; 10 is PDF's own default miter limit.
    /// </summary>
    public const double MiterLimit = 10.0;
}
