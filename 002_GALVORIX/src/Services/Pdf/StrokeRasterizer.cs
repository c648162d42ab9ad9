using GALVORIX.Services.Pdf.Fonts;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Draws freehand ink strokes, or a block of text, into a transparent PNG (RGBA, premultiplied).
/// This class does no PDF work itself. Keeping the rasterizer PDF-free makes the geometry and
/// encoding testable with a headless SKSurface.
/// </summary>
public static class StrokeRasterizer
{
    /// <summary>A single freehand stroke, as the ordered points in source space.</summary>
    public sealed class Stroke
    {
        public List<SKPoint> Points { get; } = new();
    }

    /// <summary>
    /// Rasterizes <paramref name="strokes"/> into the smallest transparent PNG that contains them plus
    /// <paramref name="padding"/> for the stroke width. Isolated dots render as a filled circle at the
    /// point. The PNG is returned together with the padded crop in <em>source</em> space, so the caller
    /// can place the bitmap in source coordinates.
    /// <see langword="null"/> when no stroke has any geometry (nothing to draw).
    /// </summary>
    /// <remarks>
    /// <paramref name="supersample"/> renders at a higher resolution than the <em>source</em> space:
    /// the bitmap is <c>(padded extent × supersample)</c> and the surface is scaled by it before any
    /// path is drawn, so the returned rect keeps the same source units while the PNG holds more pixels.
    /// <c>1</c> (default) renders 1:1.
    /// </remarks>
    public static (byte[] Png, SKRect Rect)? RasterizeInk(
        IReadOnlyList<Stroke> strokes, float strokeWidth, uint argbColor, float padding = 8f,
        float supersample = 1f)
    {
        // An empty stroke list returns null before any surface is allocated, the same as strokes
        // that hold no points.
        if (strokes is null || strokes.Count == 0)
            return null;

        // A zero or negative factor would give a zero-size bitmap and a collapsed canvas scale, so
        // it falls back to 1:1.
        if (supersample <= 0f) supersample = 1f;

        // Compute the bounding box of every stroke, padded by the stroke width so the round caps fit.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        // Strokes can exist with no points; this flag tells "no geometry at all" apart from a real
        // box at the float extremes.
        var any = false;
        foreach (var stroke in strokes)
        {
            foreach (var p in stroke.Points)
            {
                any = true;
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
        }

        if (!any)
            return null;

        // The padding widens the box in source units, so the returned rect and the bitmap both
        // include the margin.
        minX -= padding; minY -= padding; maxX += padding; maxY += padding;

        // Cap the supersampled bitmap's longest side: big signatures at 2× would otherwise allocate a
        // very large PNG.
        const float maxSide = 2400f;
        // Only the longer side is capped. For example, an extent of 1600 at 2× would be 3200 px,
        // so supersample drops to 2400 / 1600 = 1.5. It never drops below 1, so an extent above
        // 2400 still renders 1:1.
        var extent = MathF.Max(maxX - minX, maxY - minY);
        if (extent > 0 && extent * supersample > maxSide)
            supersample = MathF.Max(1f, maxSide / extent);

        // Bitmap size = source extent × supersample, clamped to >= 1 px so a degenerate dot still
        // allocates a valid surface.
        var width = Math.Max(1, (int)MathF.Ceiling((maxX - minX) * supersample));
        var height = Math.Max(1, (int)MathF.Ceiling((maxY - minY) * supersample));

        // Explicit premultiplied-alpha format keeps the background fully transparent so only the ink
        // shape is visible rather than a filled rectangle.
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        // Scale the whole drawing by supersample so every path, dot and the stroke width render at the
        // larger resolution. Source-space points (minX/minY/padding above) are unchanged.
        canvas.Scale(supersample);

        using var paint = new SKPaint
        {
            Color = new SKColor(argbColor),
            IsAntialias = true,
            StrokeWidth = strokeWidth,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };

        foreach (var stroke in strokes)
        {
            // A stroke with no points contributes nothing and has no first point for MoveTo.
            if (stroke.Points.Count == 0)
                continue;

            using var path = new SKPath();
            // Points are shifted by the padded min corner so the top-left of the padded box lands
            // at bitmap origin (0,0).
            path.MoveTo(stroke.Points[0].X - minX, stroke.Points[0].Y - minY);

            if (stroke.Points.Count == 1)
            {
                // A single dot: a stroked line of zero length draws nothing visible on some platforms,
                // so draw a filled circle centered on the point instead.
                canvas.DrawCircle(
                    stroke.Points[0].X - minX,
                    stroke.Points[0].Y - minY,
                    strokeWidth / 2f,
                    new SKPaint { Color = new SKColor(argbColor), IsAntialias = true, Style = SKPaintStyle.Fill });
                // The path built for a one-point stroke is not drawn.
                continue;
            }

            for (var i = 1; i < stroke.Points.Count; i++)
                path.LineTo(stroke.Points[i].X - minX, stroke.Points[i].Y - minY);

            canvas.DrawPath(path, paint);
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // The rect is in source units, not pixels; the PNG's pixel size is this rect times the
        // effective supersample, rounded up.
        return (data.ToArray(), new SKRect(minX, minY, maxX, maxY));
    }

    /// <summary>
    /// Rasterizes <paramref name="text"/> (one or more lines) into a transparent PNG, left-aligned at
    /// the top-left with <paramref name="padding"/> around it. Each script run is drawn with its Noto
    /// font, so Latin, Cyrillic, Greek, Hebrew, Arabic, CJK and Devanagari all render. Returns
    /// <see langword="null"/> for empty text.
    /// </summary>
    /// <remarks>
    /// Per-script faces are loaded once (cached) and the surface is allocated at the measured size.
    /// </remarks>
    public static (byte[] Png, int Width, int Height)? RasterizeText(
        string text, float fontSize, uint argbColor, float padding = 6f)
    {
        // Whitespace-only text counts as empty and yields null, not a blank padded image.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        using var paint = new SKPaint
        {
            Color = new SKColor(argbColor),
            IsAntialias = true,
        };

        // The cache is per call, so faces are loaded again on every RasterizeText call and
        // released at its end.
        var cache = new NotoTypefaceCache();
        // Primary face drives line height + vertical centring, so every line keeps the same vertical
        // advance regardless of script mix, and padding uses a constant ascender.
        var primary = cache.Get(NotoFace.SansRegular) ?? SKTypeface.Default;
        using var sizingFont = new SKFont(primary, fontSize);
        // Ascent is negative in Skia metrics, so descent minus ascent is the positive glyph span.
        // Leading adds the gap between lines.
        var lineHeight = sizingFont.Metrics.Descent - sizingFont.Metrics.Ascent + sizingFont.Metrics.Leading;

        // Split into lines (CRLF normalized to LF), measure each run so the canvas fits the longest
        // mixed-script line.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var maxWidth = 0f;
        var segmented = new List<IReadOnlyList<NotoRun>>(lines.Length);
        foreach (var line in lines)
        {
            // An empty line is segmented as a single space so it still yields a run.
            var inputLine = line.Length == 0 ? " " : line;
            // Without the space, an empty line would give no runs. The line still counts toward
            // the height through lines.Length.
            var runs = NotoScript.Segment(inputLine);
            segmented.Add(runs);

            var lineWidth = 0f;
            foreach (var run in runs)
                lineWidth += MeasureRun(cache, run, fontSize);
            maxWidth = MathF.Max(maxWidth, lineWidth);
        }

        // Width and height are clamped to at least 1 px so SKSurface.Create always gets a valid
        // size.
        var width = Math.Max(1, (int)MathF.Ceiling(maxWidth + padding * 2));
        var height = Math.Max(1, (int)MathF.Ceiling(lineHeight * lines.Length + padding * 2));

        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Ascender offset so the first baseline sits inside the padded area.
        var ascent = -sizingFont.Metrics.Ascent;
        // The first baseline sits one ascent below the top padding, so the tallest glyphs of the
        // first line stay inside the image.
        var baselineY = padding + ascent;
        for (var li = 0; li < segmented.Count; li++)
        {
            var runs = segmented[li];
            var x = padding;
            foreach (var run in runs)
            {
                // Drawing falls back to the primary face when a script face is missing. Measuring
                // such a run returned 0, so its drawn width can exceed the measured canvas width.
                using var runFont = new SKFont(cache.GetForScript(run.Script) ?? primary, fontSize);
                canvas.DrawText(run.Text, x, baselineY, SKTextAlign.Left, runFont, paint);
                x += runFont.MeasureText(run.Text);
            }

            baselineY += lineHeight;
        }

        // Release the per-call typeface cache once drawing is done.
        cache.Dispose();

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return (data.ToArray(), width, height);
    }

    /// <summary>Per-face <see cref="SKTypeface"/> cache that disposes as one block. Each face is
    /// loaded at most once; <see cref="GetForScript"/> picks the per-script choice.</summary>
    private sealed class NotoTypefaceCache : IDisposable
    {
        private readonly Dictionary<NotoFace, SKTypeface?> _byFace = new();

        public SKTypeface? Get(NotoFace face)
        {
            // A failed load is cached as null too, so a missing face is tried only once per cache.
            if (_byFace.TryGetValue(face, out var cached))
                return cached;

            SKTypeface? typeface = null;
            try
            {
                if (NotoFonts.TryLoad(face, out var bytes))
                {
                    using var stream = new SKMemoryStream(bytes);
                    // Face index 0 covers the collection-free `.ttf`/`.otf` Noto files we ship.
                    typeface = SKTypeface.FromStream(stream, 0);
                }
            }
            catch (Exception ex)
            {
                FontLog.Warn($"Note rasterizer could not load bundled face {face}; using system default.", ex);
            }

            // The face is stored even when it is null, which lets the lookup above short-circuit
            // the next time.
            _byFace[face] = typeface;
            return typeface;
        }

        public SKTypeface? GetForScript(NotoScriptClass script, bool bold = false) =>
            Get(NotoScript.FaceForScript(script, bold));

        public void Dispose()
        {
            // Typefaces handed out by Get must not be used after Dispose, because they are
            // disposed here.
            foreach (var typeface in _byFace.Values)
                typeface?.Dispose();
            _byFace.Clear();
        }
    }

    /// <summary>Width of one segmented run at <paramref name="fontSize"/> in the cache's per-script
    /// face; <c>0</c> when no per-script face could be loaded.</summary>
    private static float MeasureRun(NotoTypefaceCache cache, NotoRun run, float fontSize, bool bold = false)
    {
        var faceTypeface = cache.GetForScript(run.Script, bold);
        if (faceTypeface is null)
            return 0f;
        using var font = new SKFont(faceTypeface, fontSize);
        return font.MeasureText(run.Text);
    }
}
