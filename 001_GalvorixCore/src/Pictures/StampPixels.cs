using Galvorix.Core.Pages;

namespace Galvorix.Core.Pictures;

// Turns a stamp's RGBA pixels between its own shown space and the page's user
// space (0 = no turn), hashes them, and reads a JPEG's frame header. Pure, no PDF
// document: an upright picture comes back as a copy of the same pixels.
public static class StampPixels
{
    /// <summary>
    /// Returns a new buffer of the same length; width and height trade places for one or three
    /// quarter turns. For example, a 3×2 picture turned once comes back 2×3.
    /// </summary>
    public static (byte[] Rgba, int Width, int Height) TurnedCounterclockwise(byte[] rgba, int width, int height, int quarterTurns)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        if (width < 1 || height < 1 || (long)rgba.Length != (long)width * height * 4)
        {
            throw new ArgumentException($"{rgba.Length} RGBA bytes for {width}×{height} pixels.");
        }
        // Folds any count, negative ones included, into 0..3, so -1 and 7 both become 3 turns.
        int turns = ((quarterTurns % 4) + 4) % 4;
        if (turns == 0) return ((byte[])rgba.Clone(), width, height);
        // Only a half turn keeps the width and height.
        bool halfTurn = turns == 2;
        int outWidth = halfTurn ? width : height;
        int outHeight = halfTurn ? height : width;
        byte[] output = new byte[rgba.Length];
        for (int y = 0; y < outHeight; y++)
        {
            for (int x = 0; x < outWidth; x++)
            {
                int sourceRow, sourceColumn;
                switch (turns)
                {
                    // One counterclockwise quarter turn: output column x reads source row x, and
                    // output row y reads source column width-1-y.
                    case 1: sourceRow = x; sourceColumn = width - 1 - y; break;
                    case 2: sourceRow = height - 1 - y; sourceColumn = width - 1 - x; break;
                    // Three quarter turns, which is one clockwise turn: output row y reads source
                    // column y, read from the bottom row upwards.
                    default: sourceRow = height - 1 - x; sourceColumn = y; break;
                }
                Buffer.BlockCopy(rgba, (sourceRow * width + sourceColumn) * 4, output, (y * outWidth + x) * 4, 4);
            }
        }
        return (output, outWidth, outHeight);
    }

    public static (byte[] Rgba, int Width, int Height) ToUser(byte[] rgba, int width, int height, int pageRotate)
        => TurnedCounterclockwise(rgba, width, height, QuarterTurns(pageRotate));

    /// <summary>
    /// Undoes ToUser. Four minus the turns is folded back into 0..3 above, so a rotate of 0 gives 4
    /// and then no turn.
    /// </summary>
    public static (byte[] Rgba, int Width, int Height) ToShown(byte[] rgba, int width, int height, int pageRotate)
        => TurnedCounterclockwise(rgba, width, height, 4 - QuarterTurns(pageRotate));

    /// <summary>
    /// Throws for a rotate that NormalizedRotate rejects, so ToUser and ToShown never guess an
    /// angle.
    /// </summary>
    private static int QuarterTurns(int pageRotate)
        => BlankPages.NormalizedRotate(pageRotate) is int r
            ? r / 90
            : throw new ArgumentException("A /Rotate that is not a multiple of 90.", nameof(pageRotate));

    // SHA-256 over the width, the height (each as four binary bytes) and the pixels.
    // Identity, never security.
    public static string Hash(byte[] rgba, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        using var h = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // BitConverter writes in machine byte order, so a hash only matches one taken on a machine
        // with the same endianness.
        h.AppendData(BitConverter.GetBytes(width));
        h.AppendData(BitConverter.GetBytes(height));
        h.AppendData(rgba);
        return Convert.ToHexString(h.GetHashAndReset());
    }

    // (width, height, ncomp) from the first frame header; null when the bytes are not
    // a JPEG or no frame header comes before the scan.
    public static (int Width, int Height, int Comps)? JpegInfo(byte[] jpeg)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return null;
        int i = 2;
        while (i + 3 < jpeg.Length)
        {
            if (jpeg[i] != 0xFF) return null;
            byte marker = jpeg[i + 1];
            // Fill bytes: a run of 0xFF before a marker moves ahead one byte at a time.
            if (marker == 0xFF) { i++; continue; }
            // TEM, SOI and RST0–7 have no length field, so only the two marker bytes are skipped.
            if (marker == 0x01 || marker == 0xD8 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
            // A scan or the image end before any frame header means no size can be read.
            if (marker == 0xD9 || marker == 0xDA) return null;
            int length = (jpeg[i + 2] << 8) | jpeg[i + 3];
            // The length counts itself but not the marker, so the segment ends at i + 2 + length.
            if (length < 2 || i + 2 + length > jpeg.Length) return null;
            // SOF0–SOF15 except DHT (C4), JPG (C8) and DAC (CC), which share that range but are
            // not frames.
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                // Precision, height, width and the component count need at least eight bytes of
                // length.
                if (length < 8) return null;
                int height = (jpeg[i + 5] << 8) | jpeg[i + 6];
                int width = (jpeg[i + 7] << 8) | jpeg[i + 8];
                int comps = jpeg[i + 9];
                if (width <= 0 || height <= 0) return null;
                return (width, height, comps);
            }
            i += 2 + length;
        }
        return null;
    }
}
