using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Rasterizes the fixed "text-mode" SIGN glyph (an ink-colored squiggle inside
/// a 24 x 24 grid) to an in-memory transparent PNG of the chosen ink color,
/// for embedding as a PdfImage.
///
/// SIGN's text mode has no editable text, no font, and no placeholder: its look is this
/// single constant. Grid units map to pixels with one uniform scale (pixelSize / 24).
///
/// Pure and deterministic apart from the SkiaSharp renderer call, so the same
/// ink + size always produces the same PNG. Renders on demand and
/// is not cached (cheap to re-render).
/// </summary>
public static class SignGlyphRasterizer
{
    // The squiggle glyph as SVG path data. A pen-stroke: a small
    // x of dashes hanging low at the left, a tall cursive loop rising up and down to a
    // little curl at the right, over a baseline rule. Path data only; no markup.
    internal const string GlyphPath =
        "M3 13.5 L6.5 17 M6.5 13.5 L3 17 M8.5 16 C10 12.5 11.5 6.5 13 4.8 C14.4 3.2 15.6 5 14.3 8.8 " +
        "C13.2 12 11.6 15.6 12.3 16.6 C13 17.6 14.5 13.2 15.6 12.2 C16.5 11.4 16.7 14 17.3 15.2 " +
        "C17.9 16.3 19.2 14.6 21 13.4 M3 20 H21";

    /// <summary>
    /// Path coordinates are on this 24-unit grid, and the canvas scale maps them to pixelSize.
    /// </summary>
    private const float GridUnits = 24f;

    // Stroke width on the source grid.
    private const float StrokeUnits = 1.35f;

    /// <summary>
    /// Re-colors the glyph to inkHex (a #RRGGBB swatch) and rasterizes it to a transparent
    /// square PNG of pixelSize × pixelSize. Null when inkHex doesn't parse
    /// or the renderer is unavailable.
    /// </summary>
    public static byte[]? RenderPng(string inkHex, int pixelSize = 48)
    {
        if (pixelSize <= 0) return null;
        // SKColor.TryParse may accept more than #RRGGBB; anything it rejects yields null rather
        // than a default color.
        if (!SKColor.TryParse(inkHex, out var ink)) return null;

        // Premultiplied RGBA with a transparent clear leaves everything outside the strokes with
        // zero alpha in the PNG.
        using var surface = SKSurface.Create(new SKImageInfo(pixelSize, pixelSize, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (surface is null) return null;

        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // One uniform scale from the 24 x 24 grid to pixels.
        canvas.Scale(pixelSize / GridUnits);

        // The stroke width is in grid units, because the canvas is already scaled. At 48 px it
        // draws about 2.7 px wide.
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = StrokeUnits,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = ink,
        };
        using var path = SKPath.ParseSvgPathData(GlyphPath);
        if (path is null) return null;
        canvas.DrawPath(path, paint);

        // Encode the PNG in-memory (no file I/O), transparent outside the glyph.
        using var image = surface.Snapshot();
        // PNG is lossless, so the quality argument has no effect on the output. Encode can return
        // null, and that is passed on as null.
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data?.ToArray();
    }
}
