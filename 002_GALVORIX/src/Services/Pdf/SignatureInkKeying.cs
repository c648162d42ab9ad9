using System;

namespace GALVORIX.Services.Pdf;

/// <summary>User-space crop rectangle in [0,1] (origin top-left).</summary>
public readonly record struct SignatureCropRect(double X, double Y, double W, double H);

/// <summary>Pixel box of a crop rectangle, clamped to stay within the image.</summary>
public readonly record struct SignaturePixelBox(int X, int Y, int W, int H);

/// <summary>
/// Keys the ink out of an uploaded signature image.
/// The result is RGB ink (the chosen flat color) with its opacity stored in the alpha
/// channel, so anti-aliased edges stay smooth over any page background and the PDF
/// stamp carries a real SMask.
///
/// A drawn signature is dark ink on a light (or transparent) page. A typed-signature
/// screenshot is light ink on the colored panel it was rendered on. We key the ink by
/// its contrast against the dominant background tone: whichever side of the brightness
/// scale most pixels sit on is the background, and ink on the other side stays opaque.
/// Pixels that are already transparent stay that way.
/// Pure and deterministic, so it is unit testable.
/// </summary>
public static class SignatureInkKeying
{
    public const int ImportMaxEdge = 1600;
    public const int MinContrast = 28;
    public const int MinCropPx = 8;
    public const int InkAlphaFloor = 8;
    public const int CropMargin = 8;
    public const int MaxPngBytes = 2_097_152;
    /// <summary>The ink color #141414 at full opacity: the default flattening.</summary>
    public const uint InkArgb = 0xFF141414;

    /// <summary>Plain-language explanation per error code: what is wrong and how to fix it, never an internal error.</summary>
    public static string Message(SignatureImportError reason) => reason switch
    {
        SignatureImportError.NotAnImage => "That file isn't an image. Choose a PNG, JPEG, or screenshot of your signature.",
        SignatureImportError.Unreadable => "That image couldn't be read. Try saving it as a PNG or JPEG and uploading again.",
        SignatureImportError.NoInkFound => "We couldn't find a signature in that image. Crop it around the signature itself, and make sure the ink stands out from what's behind it.",
        SignatureImportError.TooLarge => "That image is too large. Crop it closer to the signature and try again.",
        _ => "That image couldn't be imported. Try a PNG or JPEG.",
    };

    /// <summary>JavaScript's Math.round: halves round up (rounds toward +infinity).</summary>
    private static int JsRound(double value) => (int)Math.Floor(value + 0.5);

    /// <summary>
    /// Returns the first level whose running count reaches fraction of total. It falls back to 255
    /// only when the histogram holds fewer than target samples.
    /// </summary>
    private static int Percentile(int[] histogram, int total, double fraction)
    {
        // The target is a fractional pixel count. Example: 1000 samples at 0.02 gives 20.
        var target = total * fraction;
        long seen = 0;
        for (var level = 0; level < 256; level++)
        {
            seen += histogram[level];
            if (seen >= target) return level;
        }

        return 255;
    }

    /// <summary>
    /// data is one rgba pixel per four bytes. Returns false when nothing visibly
    /// remains after keying (the caller turns that into NoInkFound).
    /// </summary>
    public static bool KeyOutBackground(byte[] data, int width, int height, uint inkArgb = InkArgb)
    {
        var total = width * height;
        // Rejects empty dimensions and buffers too short for width times height RGBA pixels.
        if (total <= 0 || data.Length < total * 4) return false;

        var histogram = new int[256];
        var sampled = 0;
        // Pixels at or below the alpha floor are left out, so a transparent surround does not
        // count as background.
        for (var i = 0; i < total * 4; i += 4)
        {
            if (data[i + 3] < InkAlphaFloor) continue;
            var level = JsRound(0.2126 * data[i] + 0.7152 * data[i + 1] + 0.0722 * data[i + 2]);
            histogram[level]++;
            sampled++;
        }

        if (sampled == 0) return false;

        var inkR = (byte)((inkArgb >> 16) & 0xff);
        var inkG = (byte)((inkArgb >> 8) & 0xff);
        var inkB = (byte)(inkArgb & 0xff);

        var lo = Percentile(histogram, sampled, 0.02);
        var hi = Percentile(histogram, sampled, 0.98);
        // If most pixels sit below the midpoint, the page is dark and the ink is light.
        var inkMedian = Percentile(histogram, sampled, 0.65);
        // Compares the 65th percentile with the midpoint of the 2nd and 98th percentiles. If most
        // samples sit on the dark side, the background is dark and the ink is light. Example: lo
        // 20, hi 240, midpoint 130; a 65th percentile of 40 means light ink.
        var inkIsLight = inkMedian < (lo + hi) / 2.0;

        // Takes the background tone at the 10th or 90th percentile, on the side away from the ink,
        // so a few ink pixels or noise do not pull it off.
        var background = inkIsLight ? Percentile(histogram, sampled, 0.10) : Percentile(histogram, sampled, 0.90);
        var inkExtreme = inkIsLight ? hi : lo;
        var contrast = Math.Abs(background - inkExtreme);

        // Below MinContrast the image is treated as a single tone. Every pixel is recolored to ink
        // and keeps its own alpha. A fully opaque single-tone image has no visible shape, so it
        // reports nothing found.
        if (contrast < MinContrast)
        {
            // Nothing distinguishable as "background" (single-tone image): keep the
            // visible strokes as solid ink, or report that nothing was found.
            if (sampled == total) return false;
            var keptAlpha = 0;
            for (var i = 0; i < total * 4; i += 4)
            {
                data[i] = inkR;
                data[i + 1] = inkG;
                data[i + 2] = inkB;
                if (data[i + 3] > InkAlphaFloor) keptAlpha++;
            }

            return keptAlpha > 0;
        }

        // Ink lighter or darker than the background by less than 15% of the contrast becomes fully
        // transparent. Full opacity is reached 50% of the contrast beyond that. Example: with
        // contrast 200, ink 30 or less gives opacity 0 and ink 130 or more gives opacity 1.
        var floor = contrast * 0.15;
        // The span is at least 1, so the division below can never be by zero.
        var span = Math.Max(1, contrast * 0.5);
        var kept = 0;
        for (var i = 0; i < total * 4; i += 4)
        {
            var sourceAlpha = data[i + 3] / 255.0;
            var brightness = 0.2126 * data[i] + 0.7152 * data[i + 1] + 0.0722 * data[i + 2];
            var ink = inkIsLight ? brightness - background : background - brightness;
            var opacity = (ink - floor) / span;
            if (opacity < 0) opacity = 0;
            if (opacity > 1) opacity = 1;
            // Multiplying by the source alpha keeps already transparent pixels transparent and
            // keeps soft edges soft.
            opacity *= sourceAlpha;

            data[i] = inkR;
            data[i + 1] = inkG;
            data[i + 2] = inkB;
            data[i + 3] = (byte)JsRound(opacity * 255);
            if (data[i + 3] > InkAlphaFloor) kept++;
        }

        return kept > 0;
    }

    public static SignatureCropRect CropFromPoints(double ax, double ay, double bx, double by)
    {
        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
        // Points are clamped to [0,1] first, and then ordered so a drag in any direction gives a
        // non-negative width and height.
        var x1 = Clamp(ax);
        var x2 = Clamp(bx);
        var y1 = Clamp(ay);
        var y2 = Clamp(by);
        return new SignatureCropRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }

    public static SignaturePixelBox CropToPixelBox(SignatureCropRect crop, int width, int height)
    {
        // Both origins are clamped to the last pixel, so a crop at 1.0 still maps inside the
        // image.
        var x = Math.Min(width - 1, Math.Max(0, (int)Math.Floor(crop.X * width)));
        var y = Math.Min(height - 1, Math.Max(0, (int)Math.Floor(crop.Y * height)));
        // Width is rounded, not floored, then clamped to the remaining image and to at least 1.
        // The box therefore never runs past the right edge and is never empty.
        var w = Math.Max(1, Math.Min(width - x, JsRound(crop.W * width)));
        var h = Math.Max(1, Math.Min(height - y, JsRound(crop.H * height)));
        return new SignaturePixelBox(x, y, w, h);
    }

    /// <summary>False when the crop is too small to contain a signature (stray click).</summary>
    public static bool IsUsableCrop(SignatureCropRect? crop, int width, int height)
    {
        if (crop is not { } c) return false;
        var box = CropToPixelBox(c, width, height);
        return box.W >= MinCropPx && box.H >= MinCropPx;
    }

    public static byte[] CropPixels(byte[] data, int width, int height, SignaturePixelBox box)
    {
        var output = new byte[box.W * box.H * 4];
        // Rows and columns are clamped to the source, so a box overhanging the image leaves zero
        // bytes (transparent) in the uncopied part of the output.
        var rows = Math.Min(box.H, height - box.Y);
        var cols = Math.Min(box.W, width - box.X);
        if (cols <= 0) return output;
        for (var row = 0; row < rows; row++)
        {
            var sourceStart = ((box.Y + row) * width + box.X) * 4;
            Buffer.BlockCopy(data, sourceStart, output, row * box.W * 4, cols * 4);
        }

        return output;
    }

    /// <summary>Tight pixel bounds (x1,y1,x2,y2) of visible ink, or null when none.</summary>
    public static (int X1, int Y1, int X2, int Y2)? InkBounds(byte[] data, int width, int height)
    {
        // Starts from inverted bounds; the any flag decides whether they were ever set.
        var x1 = width;
        var y1 = height;
        var x2 = 0;
        var y2 = 0;
        var any = false;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            // Strictly above the alpha floor counts as visible, matching the kept counts in
            // KeyOutBackground.
            if (data[(y * width + x) * 4 + 3] <= InkAlphaFloor) continue;
            any = true;
            if (x < x1) x1 = x;
            if (x > x2) x2 = x;
            if (y < y1) y1 = y;
            if (y > y2) y2 = y;
        }

        return any ? (x1, y1, x2, y2) : null;
    }

    public static SignaturePixelBox? InkCropBox(byte[] keyed, int width, int height)
    {
        if (InkBounds(keyed, width, height) is not var (ix, iy, ix2, iy2)) return null;
        var x1 = Math.Max(0, ix - CropMargin);
        var y1 = Math.Max(0, iy - CropMargin);
        // The upper bound is width, not width - 1, because x2 is used as an exclusive edge in the
        // width calculation below.
        var x2 = Math.Min(width, ix2 + CropMargin);
        var y2 = Math.Min(height, iy2 + CropMargin);
        // Example: ink spanning columns 20 to 100 in a 200-wide image gives x1 12, x2 108, width
        // 96.
        return new SignaturePixelBox(x1, y1, Math.Max(1, x2 - x1), Math.Max(1, y2 - y1));
    }

    /// <summary>Target (width,height) when downscaling so the longest edge is at most ImportMaxEdge. Never upscales.</summary>
    public static (int Width, int Height) ImportSize(int width, int height)
    {
        if (width <= 0 || height <= 0) return (0, 0);
        // The scale is capped at 1, so small images keep their size. Example: 3200x800 gives a
        // scale of 0.5, so 1600x400.
        var scale = Math.Min(1.0, (double)ImportMaxEdge / Math.Max(width, height));
        return (Math.Max(1, JsRound(width * scale)), Math.Max(1, JsRound(height * scale)));
    }
}
