using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// The signature ink colors — black default, blue, red. Recolor keeps the
/// signature's own alpha and replaces its color (a blend of
/// <see cref="SKColor.Parse(string)"/> with <see cref="SKBlendMode.SrcIn"/>),
/// so the mark keeps its anti-aliased edges.
/// </summary>
public static class SignatureColors
{
    /// <summary>Stable keys.</summary>
    public const string Black = "black";
    public const string Blue = "blue";
    public const string Red = "red";

    /// <summary>The color bar's own label.</summary>
    public const string BarTitle = "Signature color";

    /// <summary>Picker order: black, blue, red.</summary>
    public static IReadOnlyList<string> All { get; } = [Black, Blue, Red];

    /// <summary>The tint to apply.</summary>
    public static string Hex(string color) => color switch
    {
        Blue => "#1d4ed8",
        Red => "#dc2626",
        _ => "#0a0a0a",
    };

    /// <summary>A picker title — "Black"/"Blue"/"Red", never the raw key.</summary>
    public static string Title(string color) => color switch
    {
        Blue => "Blue",
        Red => "Red",
        _ => "Black",
    };

    /// <summary>The picker's accessibility name — "{Color} ink".</summary>
    public static string AccessibleName(string color) => Title(color) + " ink";

    /// <summary>
    /// The base PNG retinted to <paramref name="color"/> — a NEW PNG; the
    /// input is never touched. Black returns the input unchanged. Null when
    /// the bytes cannot be decoded.
    /// </summary>
    public static byte[]? Recolored(byte[] basePng, string color)
    {
        ArgumentNullException.ThrowIfNull(basePng);
        // Black returns the very same array, so callers must not mutate the result expecting a
        // copy.
        if (color == Black) return basePng;
        using var source = SKBitmap.Decode(basePng);
        if (source is null) return null;
        using var output = new SKBitmap(new SKImageInfo(
            source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(output))
        {
            canvas.Clear(SKColors.Transparent);
            using var paint = new SKPaint();
            // SrcIn keeps each pixel's alpha and replaces its RGB with the tint, so soft edges
            // stay soft.
            paint.ColorFilter = SKColorFilter.CreateBlendMode(
                SKColor.Parse(Hex(color)), SKBlendMode.SrcIn);
            canvas.DrawBitmap(source, 0, 0, paint);
        }
        using var image = SKImage.FromBitmap(output);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        // Null when the encode fails.
        return png?.ToArray();
    }
}
