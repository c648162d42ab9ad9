using Galvorix.Core.Geometry;
namespace Galvorix.Core.Pictures;
/// <summary>The composite the preview draws, handed to the writer: the frame the reader asked for, the
/// pixels, and the page rotation those pixels were drawn against.</summary>
public sealed record PictureBake(RectD Frame, int PageRotate, RectD Crop, PictureBorder Border, int PixelWidth, int PixelHeight, byte[] Rgba);
