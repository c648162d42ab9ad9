namespace Galvorix.Core.Geometry;

/// <summary>
/// A 2-D affine map in PDF matrix order [A B C D Tx Ty]:
/// x' = A·x + C·y + Tx, y' = B·x + D·y + Ty.
/// </summary>
public readonly record struct Affine(double A, double B, double C, double D, double Tx, double Ty)
{
    public static Affine Identity { get; } = new(1, 0, 0, 1, 0, 0);

    /// <summary>The image of a point.</summary>
    public (double x, double y) Apply(double x, double y) => (A * x + C * y + Tx, B * x + D * y + Ty);

    /// <summary>The bounding rectangle of the image of <paramref name="rect"/>'s four corners.</summary>
    public RectD Apply(RectD rect)
    {
        if (rect.IsNull) return rect;
        var (x1, y1) = Apply(rect.MinX, rect.MinY);
        var (x2, y2) = Apply(rect.MaxX, rect.MinY);
        var (x3, y3) = Apply(rect.MinX, rect.MaxY);
        var (x4, y4) = Apply(rect.MaxX, rect.MaxY);
        return RectD.FromEdges(Math.Min(Math.Min(x1, x2), Math.Min(x3, x4)), Math.Min(Math.Min(y1, y2), Math.Min(y3, y4)),
                               Math.Max(Math.Max(x1, x2), Math.Max(x3, x4)), Math.Max(Math.Max(y1, y2), Math.Max(y3, y4)));
    }

    /// <summary>The inverse map; a singular map has none and throws.</summary>
    public Affine Invert()
    {
        double det = A * D - B * C;
        if (det == 0 || !double.IsFinite(det))
            throw new InvalidOperationException("The affine map is singular and has no inverse.");
        double a = D / det, b = -B / det, c = -C / det, d = A / det;
        return new Affine(a, b, c, d, -(a * Tx + c * Ty), -(b * Tx + d * Ty));
    }
}
