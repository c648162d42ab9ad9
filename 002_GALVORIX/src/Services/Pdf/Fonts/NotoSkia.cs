using System;
using System.Collections.Generic;
using SkiaSharp;

namespace GALVORIX.Services.Pdf.Fonts;

/// <summary>
/// On-screen twin of <see cref="NotoText"/>. Same <see cref="NotoScript"/> segmentation and same Noto
/// files, but loaded as <see cref="SKTypeface"/> for the Skia drawing/canvas lane.
/// </summary>
/// <remarks>
/// Each script run resolves to its own bundled Noto face the same way <see cref="NotoText"/> does for
/// PDF, so the on-screen page and the exported file agree, and measurement uses the same advance widths
/// as drawing.
/// </remarks>
public static class NotoSkia
{
    // The map is shared across callers, so reads and the lazy insert go through Gate.
    private static readonly Dictionary<NotoFace, SKTypeface> Faces = new();
    private static readonly object Gate = new();

    /// <summary>The (shared, cached) SKTypeface for a Noto face.</summary>
    public static SKTypeface Face(NotoFace face)
    {
        // Lookup, load and insert all happen under one lock, so two callers can never both load
        // the same face and leave different typefaces in the map.
        lock (Gate)
        {
            // A cached null means an earlier load failed; the default typeface is handed back
            // without trying the bundled bytes again.
            if (Faces.TryGetValue(face, out var cached))
                return cached ?? SKTypeface.Default;

            SKTypeface loaded = null;
            try
            {
                if (NotoFonts.TryLoad(face, out var bytes))
                {
                    using var stream = new SKMemoryStream(bytes);
                    // The stream is disposed when this block ends, right after the typeface is
                    // created from it.
                    loaded = SKTypeface.FromStream(stream);
                }
            }
            catch (Exception ex)
            {
                FontLog.Warn($"Screen text could not load bundled face {face}; using the system default.", ex);
            }

            // A null is stored on failure as well, so a missing or broken font costs one warning
            // rather than one per call.
            Faces[face] = loaded;                       // cache a failure too, so we do not retry
            return loaded ?? SKTypeface.Default;
        }
    }

    /// <summary>Convenience: the face to use for a segmented script run.</summary>
    public static SKTypeface FaceForScript(NotoScriptClass script, bool bold = false)
        => Face(NotoScript.FaceForScript(script, bold));

    /// <summary>
    /// Width in points of a single line, measured run by run with the face for each script.
    /// </summary>
    public static double MeasureLineWidth(string line, double size)
    {
        // An empty line or a non-positive size measures as zero rather than reaching Skia.
        if (string.IsNullOrEmpty(line) || size <= 0)
            return 0;

        double width = 0;
        foreach (var run in NotoScript.Segment(line))
        {
            if (string.IsNullOrEmpty(run.Text))
                continue;

            try
            {
                // Each run is measured in the face for its own script, so a line mixing Latin and
                // Thai adds widths from two different faces.
                using var font = new SKFont(FaceForScript(run.Script), (float)size);
                width += font.MeasureText(run.Text);
            }
            catch
            {
                // One bad segment must not zero the whole measurement.
            }
        }
        return width;
    }

    /// <summary>
    /// (ascent, lineHeight) in points for screen text at this size, from Skia's own font metrics so the
    /// value matches the renderer that actually draws the annotations.
    /// </summary>
    public static (double Ascent, double LineHeight) LineMetrics(double size)
    {
        if (size <= 0)
            return (0, 0);

        try
        {
            // Line metrics always come from the regular sans face, whatever scripts the line
            // holds, so line spacing stays the same for every line.
            using var font = new SKFont(Face(NotoFace.SansRegular), (float)size);
            var m = font.Metrics;
            // Ascent and Descent are negative in Skia. Ascent is what draws text above the origin, so it
            // must come back as positive distance above the baseline. Descent - Ascent + Leading is the
            // full line height. Guarded against a degenerate zero or negative result.
            double ascent = -m.Ascent;
            // Example: Ascent -9.3, Descent 2.5, Leading 0 gives a line height of 2.5 + 9.3 =
            // 11.8.
            double line = m.Descent - m.Ascent + m.Leading;
            // The fallbacks match the catch path below: 1.2 and 0.8 times the size, so 12 pt gives
            // a line of 14.4 and an ascent of 9.6.
            if (line <= 0) line = size * 1.2;
            if (ascent <= 0) ascent = size * 0.8;
            return (ascent, line);
        }
        catch
        {
            return (size * 0.8, size * 1.2);
        }
    }

    /// <summary>
    /// Draws measured lines onto an existing screen-text canvas, one script run at a time so a single line
    /// may mix Latin with Thai or Korean and each part resolves to its own Noto face.
    /// </summary>
    public static void DrawLines(SKCanvas canvas, IReadOnlyList<string> lines, double x, double y, double size, uint argb)
    {
        // A null canvas, no lines or a non-positive size draws nothing.
        if (canvas is null || lines is null || lines.Count == 0 || size <= 0)
            return;

        try
        {
            var (ascent, lineHeight) = LineMetrics(size);
            using var paint = new SKPaint
            {
                Color = new SKColor((byte)((argb >> 16) & 0xFF), (byte)((argb >> 8) & 0xFF), (byte)(argb & 0xFF), (byte)((argb >> 24) & 0xFF)),
                IsAntialias = true
            };

            // y is the top of the first line; adding the ascent moves it to where the first
            // baseline sits.
            double baseline = y + ascent;
            foreach (var line in lines)
            {
                if (!string.IsNullOrEmpty(line))
                {
                    double pen = x;
                    foreach (var run in NotoScript.Segment(line))
                    {
                        if (string.IsNullOrEmpty(run.Text))
                            continue;

                        using var font = new SKFont(FaceForScript(run.Script), (float)size);
                        canvas.DrawText(run.Text, (float)pen, (float)baseline, SKTextAlign.Left, font, paint);
                        // The pen moves by the width Skia measured for the same font it drew with,
                        // so the next run starts where this one ended.
                        pen += font.MeasureText(run.Text);
                    }
                }
                // Empty lines still move the baseline down, so blank lines keep their vertical
                // space.
                baseline += lineHeight;
            }
        }
        catch (Exception ex)
        {
            FontLog.Warn("Screen note text failed to draw.", ex);
        }
    }
}
