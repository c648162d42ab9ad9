namespace Galvorix.Core.Pictures;

/// <summary>Which files can be placed as pictures, and how large a picture is decoded.</summary>
public static class ImageFiles
{
    /// <summary>The longest side, in pixels, a placed picture is decoded to.</summary>
    public const int MaxSide = 4096;

    private static readonly string[] Extensions =
        [".png", ".jpg", ".jpeg", ".jpe", ".gif", ".webp", ".bmp", ".ico", ".wbmp"];

    /// <summary>Whether the path names an image by its extension.</summary>
    public static bool IsSupported(string path) =>
        !string.IsNullOrWhiteSpace(path) &&
        Array.Exists(Extensions, e => string.Equals(e, Path.GetExtension(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>The size an image of <paramref name="width"/> × <paramref name="height"/> is decoded at:
    /// as it is, or scaled down evenly so its longest side is <see cref="MaxSide"/>.</summary>
    public static (int W, int H) DecodedSize(int width, int height)
    {
        if (width <= 0 || height <= 0) return (0, 0);
        double scale = Math.Min(1, (double)MaxSide / Math.Max(width, height));
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
}
