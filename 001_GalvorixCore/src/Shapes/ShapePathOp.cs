/*
 * Holds one path step, a verb and three points; EndPoint gives P3 for curves, otherwise P1.
 */
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Shapes;

public record struct ShapePathOp(
    ShapePathVerb Verb, PointD P1, PointD P2, PointD P3)
{
    public PointD EndPoint => Verb == ShapePathVerb.CurveTo ? P3 : P1;
}
