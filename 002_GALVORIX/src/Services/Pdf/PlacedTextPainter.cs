using System.Collections.Generic;
using Galvorix.Core;
using Galvorix.Core.Color;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Paints a <see cref="PlacedTextGroup"/> onto a Skia canvas, shaping each member's text with the
/// group's <see cref="TextFont"/> and starting it at <see cref="PlacedTextBuilder.GlyphOrigin"/>.
/// </summary>
public static class PlacedTextPainter
{
    /// <summary>
    /// Drops the alpha channel, so the returned color is always fully opaque.
    /// </summary>
    public static SKColor ToSk(Rgb24 c) => new(c.R, c.G, c.B);

    /// <summary>
    /// Returns false and draws nothing when the group's face does not resolve on the catalog;
    /// otherwise every member is drawn and the result is true.
    /// </summary>
    public static bool DrawGroup(SKCanvas canvas, PageMap map, PlacedTextGroup group, FontCatalog catalog)
    {
        if (catalog.Resolve(group.Style.Face) is not { } face) return false;
        var font = new TextFont(face, group.Style.Size);
        var skColor = ToSk(group.Style.Color);
        foreach (var member in group.Members)
        {
            var (x, baseline) = PlacedTextBuilder.GlyphOrigin(member.Rect, font);
            DrawWords(canvas, map, font, member.Contents, x, baseline, skColor);
        }
        return true;
    }

    public static void DrawWords(SKCanvas canvas, PageMap map, TextFont font, string words,
        double x, double baseline, SKColor color, byte alpha = 255)
    {
        // Null or empty text draws nothing and skips shaping.
        if (string.IsNullOrEmpty(words)) return;
        var shaped = font.Shape(words);
        var pen = x;
        // The baseline is a single page y, so its pixel row is computed once and shared by every
        // glyph.
        var pyBaseline = map.ToPx(0, baseline).Y;
        // The paint's alpha is the color's alpha scaled by the alpha argument, e.g. 200 * 128 /
        // 255 gives 100.
        using var paint = new SKPaint { Color = color.WithAlpha((byte)(color.Alpha * alpha / 255)), IsAntialias = true };
        // One text blob per run of consecutive glyphs sharing a font, since a blob holds a single SKFont.
        for (var i = 0; i < shaped.Count;)
        {
            var face = shaped[i].Font;
            var glyphs = new List<ushort>();
            var points = new List<SKPoint>();
            for (; i < shaped.Count && shaped[i].Font == face; ++i)
            {
                // The pen advances in page points and is mapped to pixels per glyph, so the
                // advances scale with the map.
                var (px, _) = map.ToPx(pen, baseline);
                glyphs.Add((ushort)shaped[i].GlyphId);
                points.Add(new SKPoint((float)px, (float)pyBaseline));
                pen += shaped[i].Advance;
            }
            // A run whose face has no typeface is skipped, but its advances have already moved the
            // pen, so later runs keep their positions.
            if (PlacedTextFonts.Typeface(face) is not { } typeface) continue;
            // The font size is scaled by the map's scale because glyph positions are already in
            // pixels.
            using var skFont = new SKFont(typeface, (float)(font.Size * map.Scale), scaleX: 1, skewX: 0)
            {
                Subpixel = true,
                Edging = SKFontEdging.Antialias,
                Hinting = SKFontHinting.None,
                LinearMetrics = true,
            };
            using var blob = new SKTextBlobBuilder();
            blob.AddPositionedRun(glyphs.ToArray(), skFont, points.ToArray());
            using var built = blob.Build();
            // The built blob can be null, and a null blob is not drawn.
            if (built is not null) canvas.DrawText(built, 0, 0, paint);
        }
    }

    /// <summary>Maps crop-local PDF points (y up) to pane pixels (y down), with the crop's
    /// left edge at <c>X0</c> and its top edge at <c>Top</c>.</summary>
    public readonly record struct PageMap(double X0, double Top, double Scale)
    {
        /// <summary>PDF-bottom-up crop-local -> pane pixels.</summary>
        public (double X, double Y) ToPx(double x, double y) => ((x - X0) * Scale, (Top - y) * Scale);

        /// <summary>Pane pixels -> crop-local PDF points.</summary>
        public (double X, double Y) ToPage(double px, double py) => (X0 + px / Scale, Top - py / Scale);

        /// <summary>
        /// The rect's top edge comes from MaxY because pixel y grows downward.
        /// </summary>
        public SKRect ToPx(RectD r) =>
            SKRect.Create((float)((r.MinX - X0) * Scale), (float)((Top - r.MaxY) * Scale),
                (float)(r.Width * Scale), (float)(r.Height * Scale));

        /// <summary>An <see cref="Affine"/> scaling by <c>Scale</c> and translating by
        /// <c>-Scale * X0</c> and <c>-Scale * Top</c>.</summary>
        public Affine ToViewUp() =>
            new(Scale, 0, 0, Scale, -Scale * X0, -Scale * Top);

        /// <summary>A rect from the y-up frame as a Skia rect, with y negated.</summary>
        public static SKRect FromViewUp(RectD r) => SKRect.Create((float)r.X, (float)-r.MaxY, (float)r.Width, (float)r.Height);

        /// <summary>The map for a crop drawn <paramref name="widthPx"/> pixels wide, with its
        /// top-left corner at pixel (0,0).</summary>
        public static PageMap For(RectD crop, double widthPx) =>
            new(crop.MinX, crop.MaxY, widthPx / crop.Width);
    }
}
