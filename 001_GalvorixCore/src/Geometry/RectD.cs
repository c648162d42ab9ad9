namespace Galvorix.Core.Geometry;

/// <summary>
/// An axis-aligned rectangle in PDF's y-up space: X/Y is the lower-left corner
/// (MinX/MinY), MaxX/MaxY the opposite one. <see cref="Null"/> is the "no rectangle"
/// sentinel that unions start from.
/// </summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    /// <summary>No rectangle: the identity of <see cref="Union"/>; never contains or intersects.</summary>
    public static RectD Null { get; } = new(double.NaN, double.NaN, 0, 0);

    public bool IsNull => double.IsNaN(X) || double.IsNaN(Y);

    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;

    /// <summary>The rectangle between two corners given in any order.</summary>
    public static RectD FromEdges(double x1, double y1, double x2, double y2)
    {
        double minX = Math.Min(x1, x2), minY = Math.Min(y1, y2);
        return new RectD(minX, minY, Math.Max(x1, x2) - minX, Math.Max(y1, y2) - minY);
    }

    /// <summary>Whether the point lies inside or on the edge.</summary>
    public bool Contains(double x, double y) =>
        !IsNull && x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

    /// <summary>Whether <paramref name="other"/> lies wholly inside, edges included.</summary>
    public bool Contains(RectD other) =>
        !IsNull && !other.IsNull
        && other.MinX >= MinX && other.MaxX <= MaxX && other.MinY >= MinY && other.MaxY <= MaxY;

    /// <summary>Whether the two rectangles overlap or touch.</summary>
    public bool Intersects(RectD other) =>
        !IsNull && !other.IsNull
        && other.MinX <= MaxX && MinX <= other.MaxX
        && other.MinY <= MaxY && MinY <= other.MaxY;

    /// <summary>The smallest rectangle holding both; a Null side is ignored.</summary>
    public RectD Union(RectD other)
    {
        if (IsNull) return other;
        if (other.IsNull) return this;
        return FromEdges(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
                         Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
    }

    /// <summary>Shrinks each side by dx / dy (negative values grow it); the size never goes below zero.</summary>
    public RectD Inset(double dx, double dy)
    {
        if (IsNull) return this;
        double w = Math.Max(0, Width - 2 * dx), h = Math.Max(0, Height - 2 * dy);
        return new RectD(MidX - w / 2, MidY - h / 2, w, h);
    }

    /// <summary>The same rectangle moved by dx / dy.</summary>
    public RectD Offset(double dx, double dy) => IsNull ? this : this with { X = X + dx, Y = Y + dy };
}
