using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Colour support for saved signatures. The stored <c>.png</c> keeps its original pixels as the
/// master. <see cref="Recolored"/> produces an ephemeral tinted copy; <see cref="ToMediaColor"/>
/// gives the ink colour for each <see cref="SignatureColor"/>.
/// </summary>
public static class SignatureInk
{
    /// <summary>Ink colour for a signature colour.</summary>
    public static Color ToMediaColor(SignatureColor color) => color switch
    {
        SignatureColor.Blue => Color.FromRgb(0x1d, 0x4e, 0xd8),
        SignatureColor.Red => Color.FromRgb(0xdc, 0x26, 0x26),
        _ => Color.FromRgb(0x0a, 0x0a, 0x0a),    // Black
    };

    /// <summary>Returns an ephemeral PNG of the signature recoloured to <paramref name="color"/>,
    /// preserving alpha. Returns the input unchanged for <see cref="SignatureColor.Original"/> and
    /// null if the source cannot be decoded.</summary>
    public static byte[]? Recolored(byte[] basePng, SignatureColor color)
    {
        if (basePng == null || basePng.Length == 0) return null;
        // Original returns the caller's array itself, not a copy, so callers must not mutate the
        // result.
        if (color == SignatureColor.Original) return basePng;
        try
        {
            using var ms = new System.IO.MemoryStream(basePng, writable: false);
            var frame = BitmapFrame.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // Converting to Pbgra32 gives a fixed 4-byte B,G,R,A layout whatever the source format
            // was.
            var src = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
            int w = src.PixelWidth, h = src.PixelHeight;
            if (w <= 0 || h <= 0) return null;
            // Upper bound mitigates OOM from a malformed stored PNG.
            if (w > PngValidator.MaxDimension || h > PngValidator.MaxDimension) return null;
            // checked turns an oversized width or height into an exception, which the catch below
            // turns into null.
            int stride = checked(w * 4);
            var pixels = new byte[checked(stride * h)];
            src.CopyPixels(pixels, stride, 0);

            var ink = ToMediaColor(color);
            int r = ink.R, g = ink.G, b = ink.B;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                int a = pixels[i + 3];
                // Fully transparent pixels already hold zeros in premultiplied form and are left
                // as is.
                if (a == 0) continue;
                // Pbgra32 is premultiplied – B,G,R must never exceed A.
                pixels[i] = (byte)(b * a / 255);
                pixels[i + 1] = (byte)(g * a / 255);
                pixels[i + 2] = (byte)(r * a / 255);
            }

            // Some decoders report zero or non-finite DPI, which BitmapSource.Create would reject,
            // so 96 is used.
            double dpiX = double.IsFinite(src.DpiX) && src.DpiX > 0 ? src.DpiX : 96;
            double dpiY = double.IsFinite(src.DpiY) && src.DpiY > 0 ? src.DpiY : 96;
            var recolored = BitmapSource.Create(w, h, dpiX, dpiY, PixelFormats.Pbgra32, null, pixels, stride);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(recolored));
            using var outStream = new System.IO.MemoryStream();
            encoder.Save(outStream);
            return outStream.ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }
}
