namespace Galvorix.Core.Geometry;

/// <summary>A point in PDF (y-up) or view space.</summary>
public readonly record struct PointD(double X, double Y)
{
    /// <summary>The point moved by dx / dy.</summary>
    public PointD Offset(double dx, double dy) => new(X + dx, Y + dy);
}
