using System;
using System.Collections.Generic;
using PDFtoImage;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Rasterizes PDF pages for printing and fits them onto the printable area.
/// </summary>
public static class PrintPages
{
    /// <summary>Raster resolution for printed pages.</summary>
    public const double Dpi = 300;

    /// <summary>Upper bounds for a page raster: total pixels and pixels per side.</summary>
    public const double MaxPixels = 48_000_000;
    /// <summary>
    /// This caps the raster at 10,000 pixels per side.
    /// </summary>
    public const int MaxSide = 10_000;

    public static bool IsLandscape(double widthPoints, double heightPoints) => widthPoints > heightPoints;

    public readonly record struct Placement(double Scale, double OffsetX, double OffsetY);

    /// <summary>Whole-page fit, centered in the area.</summary>
    public static Placement Fit(double pageWidth, double pageHeight, double areaWidth, double areaHeight)
    {
        // With a non-positive size there is no fit, so the identity placement is returned.
        if (pageWidth <= 0 || pageHeight <= 0 || areaWidth <= 0 || areaHeight <= 0) return new Placement(1, 0, 0);
        var scale = Math.Min(areaWidth / pageWidth, areaHeight / pageHeight);
        // The offsets center the leftover space on both axes. For example, a 600x800 page in a
        // 1200x1200 area gives scale 1.5 and offsets (150, 0).
        return new Placement(scale, (areaWidth - pageWidth * scale) / 2, (areaHeight - pageHeight * scale) / 2);
    }

    /// <summary>
    /// The raster's pixel size for a page: <see cref="Dpi"/>, scaled down to stay within
    /// <see cref="MaxPixels"/> total and <see cref="MaxSide"/> per dimension.
    /// </summary>
    public static (int Width, int Height) RasterSize(double pageWidth, double pageHeight)
    {
        // Page sizes are in points, at 72 per inch. For example, 612x792 points at 300 dpi gives
        // 2550x3300 pixels, about 8.4M, so no shrink applies.
        var dpi = Dpi / 72.0;
        var wide = Math.Max(1, pageWidth) * dpi;
        var tall = Math.Max(1, pageHeight) * dpi;
        var shrink = 1.0;
        // The square root shrinks both sides evenly so that their product equals MaxPixels.
        if (wide * tall > MaxPixels) shrink = Math.Sqrt(MaxPixels / (wide * tall));
        // This check runs after the pixel cap, so a long thin page is still held to MaxSide.
        if (Math.Max(wide, tall) * shrink > MaxSide) shrink = MaxSide / Math.Max(wide, tall);
        return ((int)Math.Max(1, Math.Round(wide * shrink)), (int)Math.Max(1, Math.Round(tall * shrink)));
    }

    /// <summary>Per-page size in PDF points.</summary>
    public static IReadOnlyList<(double Width, double Height)> PageSizes(byte[] pdf)
    {
        var sizes = Conversion.GetPageSizes(pdf);
        var result = new List<(double, double)>(sizes.Count);
        foreach (var s in sizes) result.Add((s.Width, s.Height));
        return result;
    }

    /// <summary>One page at <see cref="Dpi"/> with annotations and form fields, as premultiplied
    /// BGRA over white paper.</summary>
    public static SKBitmap Render(byte[] pdf, int pageIndex, double pageWidth, double pageHeight)
    {
        var (w, h) = RasterSize(pageWidth, pageHeight);
        var rendered = Conversion.ToImage(pdf, pageIndex, options: new RenderOptions
        {
            Width = w, Height = h, WithAspectRatio = false, WithAnnotations = true,
            WithFormFill = true, BackgroundColor = SKColors.White,
            AntiAliasing = PdfAntiAliasing.All,
        });
        // A raster that is already premultiplied BGRA is returned as is. Any other format is
        // redrawn over white.
        if (rendered.ColorType == SKColorType.Bgra8888 && rendered.AlphaType == SKAlphaType.Premul) return rendered;
        // The original raster is disposed here because only the converted copy is returned.
        using (rendered)
        {
            var onPaper = new SKBitmap(new SKImageInfo(rendered.Width, rendered.Height,
                SKColorType.Bgra8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(onPaper);
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(rendered, 0, 0, null);
            return onPaper;
        }
    }
}
