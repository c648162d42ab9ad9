namespace Galvorix.Core.Pictures;

// An image stamp's raster in its own shown space, with the JPEG bytes it came from,
// if any. JpegSource pairs those bytes with the hash of these pixels, so the writer
// can keep them untouched when they still match.
public sealed record StampImage(byte[] Rgba, int Width, int Height)
{
    /// <summary>
    /// These are the source JPEG bytes. They are used only when they still match the pixels.
    /// </summary>
    public byte[]? Jpeg { get; init; }

    /// <summary>
    /// The hash is recomputed on every read. It is taken over the shown-space pixels, while
    /// KeepsItsJpeg compares a hash of user-space pixels, so the two match only when no turn is
    /// applied.
    /// </summary>
    public StampJpegSource? JpegSource => Jpeg is { } bytes ? new StampJpegSource(bytes, StampPixels.Hash(Rgba, Width, Height)) : null;
}
