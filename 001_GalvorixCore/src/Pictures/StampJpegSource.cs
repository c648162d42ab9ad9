namespace Galvorix.Core.Pictures;

/// <summary>
/// A Picture stamp's original JPEG bytes, kept so they can be embedded as they are.
/// </summary>
/// <param name="Bytes">The original JPEG bytes.</param>
/// <param name="PixelsHash">Content-derived key of the decoded pixels.</param>
public sealed record StampJpegSource(byte[] Bytes, string PixelsHash);
