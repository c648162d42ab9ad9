namespace GALVORIX.Services.Pdf;

/// <summary>
/// A decoded signature import: straight-alpha RGBA pixels, 8888, row-stride
/// width*4.
/// </summary>
public sealed class SignatureSource
{
    public SignatureSource(byte[] pixels, int width, int height)
    {
        // The length check guarantees the pixels hold exactly width*height RGBA quadruplets. The
        // multiply is not checked for overflow.
        if (width <= 0 || height <= 0 || pixels.Length != width * height * 4)
            throw new ArgumentException("pixels must be width x height straight RGBA");
        Pixels = pixels;
        Width = width;
        Height = height;
    }

    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
}

/// <summary>The result of an extraction: stored PNG + its pixel size.</summary>
public readonly record struct SignatureImportResult(byte[] Png, int Width, int Height)
{
    /// <summary>Width:height.</summary>
    public double Aspect => Height > 0 ? (double)Width / Height : 1;
}
