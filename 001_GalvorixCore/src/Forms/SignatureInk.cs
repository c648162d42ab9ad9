using Galvorix.Core.Pictures;

namespace Galvorix.Core.Forms;

/// Where the ink in a pixel buffer is.
public static class SignatureInk
{
    /// Breathing room around the ink, as a fraction of the ink's own size, so a stroke the
    /// crop's edge would clip keeps its antialiasing.
    public const double MarginFraction = 0.04;

    /// The least alpha that counts as ink, so faint antialiasing leftovers are not kept.
    public const byte InkAlphaThreshold = 10;

    /// Top-down, 4 bytes a pixel with alpha last, rows stride bytes apart. Null when the buffer
    /// does not fit the sizes or holds no ink.
    public static PixelBox? CropToInk(ReadOnlySpan<byte> pixels, int width, int height, int stride)
    {
        // The long math keeps stride × rows from overflowing. The last row needs only width × 4
        // bytes, not a full stride.
        if (width <= 0 || height <= 0 || stride < width * 4
            || (long)stride * (height - 1) + width * 4 > pixels.Length) return null;
        // Start inverted so the first ink pixel sets all four bounds.
        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (var y = 0; y < height; y++)
        {
            var row = pixels.Slice(y * stride, width * 4);
            for (var x = 0; x < width; x++)
            {
                // Only the alpha byte is read. Colour does not matter.
                if (row[x * 4 + 3] < InkAlphaThreshold) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        // No pixel reached the threshold, so the bounds were never set.
        if (maxX < minX || maxY < minY) return null;
        return Expand(new PixelBox(minX, minY,
            maxX - minX + 1, maxY - minY + 1), width, height);
    }

    public static PixelBox? Expand(PixelBox ink, int width, int height)
    {
        // The margin is rounded per axis. A 100 by 30 ink box gets 4 and 1 pixels, then clipped to
        // the buffer.
        var mx = (int)Math.Round(ink.Width * MarginFraction, MidpointRounding.AwayFromZero);
        var my = (int)Math.Round(ink.Height * MarginFraction, MidpointRounding.AwayFromZero);
        var left = Math.Max(0, ink.X - mx);
        var top = Math.Max(0, ink.Y - my);
        var right = Math.Min(width, ink.X + ink.Width + mx);
        var bottom = Math.Min(height, ink.Y + ink.Height + my);
        // Null only when clipping leaves nothing, for example with an ink rect lying outside the
        // buffer.
        return right <= left || bottom <= top ? null : new PixelBox(left, top, right - left, bottom - top);
    }
}
