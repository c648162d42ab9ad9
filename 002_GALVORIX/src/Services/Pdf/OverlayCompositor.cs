using System.Runtime.CompilerServices;
using Galvorix.Core.Geometry;
using GALVORIX.Services.Pdf.Fonts;
using Galvorix.Core.Text;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Native PDF drawing into the preview raster: highlight quads, whiteout rectangles, freehand ink,
/// text notes, replaced text, and placed raster picture marks.
/// </summary>
internal static class OverlayCompositor
{
    // One SkiaSharp decode of a placed image per PNG byte array. The array itself is the key, compared
    // by reference, so an image is found without hashing its contents on every repaint.
    private static readonly Dictionary<byte[], SKImage> Decoded =
        new(new ByteArrayIdentityComparer());
    /// <summary>
    /// When the cache is full, every entry is disposed and cleared rather than one being evicted.
    /// </summary>
    private const int MaxDecoded = 64;
    private static readonly SKSamplingOptions MarkSampling =
        new(SKFilterMode.Linear, SKMipmapMode.Linear);
    private sealed class ByteArrayIdentityComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[]? a, byte[]? b) => ReferenceEquals(a, b);
        public int GetHashCode(byte[] o) => RuntimeHelpers.GetHashCode(o);
    }

    /// <summary>The unit square's four corners, used as the single quad of a highlight that records
    /// no quads of its own.</summary>
    private static readonly PointD[] UnitRun =
    {
        new(0, 0), new(1, 0), new(0, 1), new(1, 1),
    };

    public static void DrawPlacedOverlays(SKCanvas canvas, IEnumerable<PdfOverlay> overlays,
        int width, int height, double pageHeightPt = 0, int rotation = 0)
    {
        // One point is this many raster pixels; zero when the page height is not known.
        double pxPerPt = pageHeightPt > 1 ? height / pageHeightPt : 0;

        foreach (var ov in overlays)
        {
            float x = (float)(ov.X * width), y = (float)(ov.Y * height);
            float ow = (float)(ov.Width * width), oh = (float)(ov.Height * height);
            // A note with a background colour covers its own box before its text is drawn.
            if (ov.Kind == OverlayKind.TextNote && ov.NoteBackgroundArgb >> 24 != 0)
            {
                using var fill = new SKPaint
                {
                    Color = ArgbToSk(ov.NoteBackgroundArgb),
                    Style = SKPaintStyle.Fill,
                };
                canvas.DrawRect(x, y, ow, oh, fill);
            }

            // Highlights come after the background fill but before the note branches; the order of
            // these checks decides which drawer handles a mark.
            if (ov.Kind == OverlayKind.Highlight)
            {
                DrawHighlight(canvas, ov, x, y, ow, oh, rotation);
                continue;
            }
            if (ov.Kind == OverlayKind.Whiteout)
            {
                // A filled white rectangle is the whole feature: it overwrites whatever it lands on
                // in this page's drawn output.
                using var paint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill };
                canvas.DrawRect(x, y, ow, oh, paint);
                continue;
            }
            if (ov.Kind == OverlayKind.TextNote && IsLaidOutNote(ov) && pxPerPt > 0)
            {
                // The note size is a real font and the text is wrapped to its box, so the preview
                // shows the same lines, font, and baselines as the saved file.
                DrawTextMark(canvas, ov, x, y, ow, oh, pxPerPt, pageHeightPt, note: true);
                continue;
            }
            if (ov.Kind == OverlayKind.TextNote && IsLaidOutNote(ov))
            {
                // No page in hand (a tool's render): lines split on newlines, vertically centered.
                DrawNoteText(canvas, ov, x, y, ow, oh, height, pageHeightPt);
                continue;
            }
            if (ov.Kind == OverlayKind.TextEdit && ov.IsNativeMark && pxPerPt > 0)
            {
                // A replaced run is native too, and is redrawn from the mark itself at any zoom.
                DrawTextMark(canvas, ov, x, y, ow, oh, pxPerPt, pageHeightPt, note: false);
                continue;
            }
            if (ov.Kind == OverlayKind.Freehand && ov.InkPaths is { } paths)
            {
                DrawInk(canvas, ov, paths, x, y, ow, oh, pxPerPt > 0 ? pxPerPt : 1);
                continue;
            }
            if (ov.Kind == OverlayKind.Image)
            {
                // Drawn with the picture's crop window and border, scaled by the pixels per point.
                PictureDrawing.Draw(canvas, ov.ImagePng, new SKRect(x, y, x + ow, y + oh),
                    ov.PictureCrop, ov.PictureBorder, pxPerPt > 0 ? pxPerPt : 1);
                continue;
            }
            // Anything left over is drawn as a plain PNG; a mark with no bytes draws nothing.
            if (ov.ImagePng is null || ov.ImagePng.Length == 0) continue;
            DrawMarkImage(canvas, ov.ImagePng, new SKRect(x, y, x + ow, y + oh));
        }
    }

    private static void DrawMarkImage(SKCanvas canvas, byte[] png, SKRect rect)
    {
        WithMarkImage(png, image => canvas.DrawImage(image, rect, MarkSampling, null));
    }

    // A note with a text size and some text to show.
    internal static bool IsLaidOutNote(PdfOverlay ov) =>
        ov.NoteFontFraction > 0 && !string.IsNullOrEmpty(ov.NoteDisplayText ?? ov.NoteText);

    // A typed note or replaced run, drawn at its size in points, in its face, each line on its own
    // baseline from the top of the box. A note is clipped to its box and aligned within it.
    private static void DrawTextMark(SKCanvas canvas, PdfOverlay ov,
        float x, float y, float ow, float oh, double pxPerPt, double pageHeightPt, bool note)
    {
        double sizePt = ov.NoteFontFraction * pageHeightPt;
        // The negated test also skips NaN sizes.
        if (!(sizePt > 0)) return;
        TextFont font = NativeMarks.FontOf(ov.NoteFace, sizePt, PlacedTextFonts.MarkCatalog);
        string[] lines = (ov.NoteDisplayText ?? ov.NoteText ?? string.Empty)
            .Replace("\r\n", "\n").Split('\n');
        double pageXPt = x / pxPerPt, pageYPt = y / pxPerPt;
        double boxWPt = ow / pxPerPt;
        // The text column is the box less 2 points on each side.
        double textBoxWPt = Math.Max(0, boxWPt - 4.0);
        var map = new PlacedTextPainter.PageMap(0, 0, pxPerPt);
        // Alpha is forced to opaque, so the text colour's own alpha is ignored.
        var inkColor = ArgbToSk(ov.NoteArgb | 0xFF000000u);

        // Save and RestoreToCount undo the clip, even when drawing throws partway through.
        int state = canvas.Save();
        try
        {
            if (note)
            {
                // Text that is too wide for the note must not escape its box.
                float inset = (float)(2.0 * pxPerPt);
                // The clip matches the 2 pt inset on each side, so a line too long for the box is
                // cut off instead of spilling over.
                canvas.ClipRect(new SKRect(x + inset, y + inset, x + ow - inset, y + oh - inset),
                    SKClipOperation.Intersect);
            }
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd(' ');
                if (line.Length == 0) continue;
                double leftInsetPt = 0;
                if (note)
                {
                    // Centered or right-aligned lines are offset within the text column, in points.
                    double inkWidth = font.Width(line);
                    leftInsetPt = ov.NoteAlignment switch
                    {
                        1 => (textBoxWPt - inkWidth) / 2.0,
                        2 => textBoxWPt - inkWidth,
                        _ => 0
                    };
                }
                // Line i's baseline uses its index even when an empty line was skipped, so blank
                // lines still take up vertical space.
                double baseline = pageYPt + font.BaselineFromTop + i * font.Pitch;
                PlacedTextPainter.DrawWords(canvas, map, font, line,
                    pageXPt + 2.0 + leftInsetPt, -baseline, inkColor, 255);
            }
        }
        catch (Exception ex)
        {
            // A mark that cannot be drawn does not stop the rest; the failure is recorded.
            DiagnosticLogBuffer.Shared.Warn("marks",
                "A note or a replaced word failed to draw.", ex);
        }
        finally { canvas.RestoreToCount(state); }
    }

    // The highlight quads as one filled path, multiplied over the page. An axis-aligned quad on an
    // unrotated page is drawn as a rounded band; any other quad is drawn as its four corners.
    private static void DrawHighlight(SKCanvas canvas, PdfOverlay ov,
        float x, float y, float ow, float oh, int rotation)
    {
        SKPoint P(PointD u) => new(x + (float)(u.X * ow), y + (float)(u.Y * oh));

        uint c = ov.HighlightColor;
        // Opacity is clamped to 0..1 first, so 1.5 becomes 255 and -1 becomes 0.
        byte a = (byte)Math.Round(Math.Clamp(ov.HighlightOpacity, 0, 1) * 255);
        using var paint = new SKPaint
        {
            Color = new SKColor((byte)(c >> 16 & 0xFF), (byte)(c >> 8 & 0xFF), (byte)(c & 0xFF), a),
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            // Multiply: the fill darkens what it covers, it does not replace it.
            BlendMode = SKBlendMode.Multiply
        };
        using var path = new SKPath();
        // Corners are taken as 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right; the outline
        // goes 0, 1, 3, 2 so the edges do not cross.
        foreach (var r in ov.HighlightQuads ?? new[] { UnitRun })
        {
            SKPoint a0 = P(r[0]), a1 = P(r[1]), a2 = P(r[2]), a3 = P(r[3]);
            // A band is used only when the quad is an upright, correctly ordered rectangle within
            // 0.01 px and the page is unrotated; anything else falls back to the raw corners.
            bool flat = rotation == 0
                        && Math.Abs(a0.Y - a1.Y) < 0.01f && Math.Abs(a2.Y - a3.Y) < 0.01f
                        && Math.Abs(a0.X - a2.X) < 0.01f && Math.Abs(a1.X - a3.X) < 0.01f
                        && a0.X < a1.X && a0.Y < a2.Y;
            if (flat) Band(path, SKRect.Create(a0.X, a0.Y, a1.X - a0.X, a2.Y - a0.Y));
            else
            {
                path.MoveTo(a0);
                path.LineTo(a1);
                path.LineTo(a3);
                path.LineTo(a2);
                path.Close();
            }
        }
        canvas.DrawPath(path, paint);
    }

    // A rounded band from a tenth to nine tenths of the rectangle's height, with curved ends.
    private static void Band(SKPath s, SKRect r)
    {
        float left = r.Left, right = r.Right, h = r.Height, top = r.Top;
        // With h = 10 the band runs from 1 to 9 below the top, and each end curves in over 2 units
        // of width.
        float mid = top + h / 2f, up = top + 0.1f * h, down = top + 0.9f * h;
        float inC = top + 0.3f * h, inD = top + 0.7f * h;
        s.MoveTo(left, mid);
        s.CubicTo(left, inC, left + 0.1f * h, up, left + 0.2f * h, up);
        s.LineTo(right - 0.2f * h, up);
        s.CubicTo(right - 0.1f * h, up, right, inC, right, mid);
        s.CubicTo(right, inD, right - 0.1f * h, down, right - 0.2f * h, down);
        s.LineTo(left + 0.2f * h, down);
        s.CubicTo(left + 0.1f * h, down, left, inD, left, mid);
        s.Close();
    }

    // Each stroke in the unit frame, mapped into the mark box. A tap records one point: a round dot
    // of the same thickness.
    private static void DrawInk(SKCanvas canvas, PdfOverlay ov,
        IReadOnlyList<IReadOnlyList<PointD>> paths, float x, float y, float ow, float oh,
        double pxPerPt)
    {
        SKPoint P(PointD u) => new(x + (float)(u.X * ow), y + (float)(u.Y * oh));
        // Stroke width is the weight times one point, floored at half a pixel.
        using var paint = new SKPaint
        {
            Color = ArgbToSk(ov.InkArgb | 0xFF000000u),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)Math.Max(0.5, (ov.InkWeight > 0 ? ov.InkWeight : 1) * pxPerPt),
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            IsAntialias = true
        };
        using var path = new SKPath();
        foreach (var st in paths)
        {
            if (st.Count is 0) continue;
            path.MoveTo(P(st[0]));
            // A single point becomes a zero-length segment, which the round cap draws as a dot.
            if (st.Count is 1) path.LineTo(P(st[0]));
            for (int i = 1; i < st.Count; i++) path.LineTo(P(st[i]));
        }
        canvas.DrawPath(path, paint);
    }

    private static void DrawNoteText(SKCanvas canvas, PdfOverlay ov,
        float x, float y, float ow, float oh, int pageHeightPx, double pageHeightPt)
    {
        double fontSizePx = NoteGeometry.NoteFontSizeFromFraction(ov.NoteFontFraction, pageHeightPx);
        string[] lines = (ov.NoteDisplayText ?? ov.NoteText ?? string.Empty)
            .Replace("\r\n", "\n").Split('\n');

        double insetPx = pageHeightPt > 1
            ? NoteGeometry.NoteInsetPt * (pageHeightPx / pageHeightPt)
            : Math.Max(0, (oh - lines.Length * NotoSkia.LineMetrics(fontSizePx).LineHeight) / 2);

        int state = canvas.Save();
        try
        {
            canvas.ClipRect(new SKRect(x, y, x + ow, y + oh), SKClipOperation.Intersect);
            // Without a page height the inset is the vertical centering offset alone, so the
            // lines start at the box's left edge.
            NotoSkia.DrawLines(canvas, lines, x + (pageHeightPt > 1 ? insetPx : 0), y + insetPx, fontSizePx, ov.NoteArgb);
        }
        finally
        {
            canvas.RestoreToCount(state);
        }
    }

    /// <summary>Runs <paramref name="draw"/> on the decoded mark image under the decode lock,
    /// returning false when the PNG cannot be decoded.</summary>
    internal static bool WithMarkImage(byte[] png, Action<SKImage> draw)
    {
        // The image is used inside the lock, so Reset cannot dispose it while it is being drawn.
        lock (Decoded)
        {
            var image = Decode(png);
            if (image is null) return false;
            draw(image);
            return true;
        }
    }

    private static SKImage? Decode(byte[] png)
    {
        if (Decoded.TryGetValue(png, out var cached)) return cached;
        SKImage? image;
        try
        {
            using var bitmap = SKBitmap.Decode(png);
            image = bitmap is null ? null : SKImage.FromBitmap(bitmap);
        }
        catch { image = null; }
        if (image is null) return null;
        // Reset takes the same lock again; this works because C# locks are re-entrant on one
        // thread.
        if (Decoded.Count >= MaxDecoded) Reset();
        Decoded[png] = image;
        return image;
    }

    public static void Reset()
    {
        lock (Decoded)
        {
            foreach (var image in Decoded.Values) image.Dispose();
            Decoded.Clear();
        }
        PictureDrawing.Reset();
    }

    internal static SKColor ArgbToSk(uint argb) =>
        new((byte)(argb >> 16 & 0xFF), (byte)(argb >> 8 & 0xFF), (byte)(argb & 0xFF), (byte)(argb >> 24 & 0xFF));
}
