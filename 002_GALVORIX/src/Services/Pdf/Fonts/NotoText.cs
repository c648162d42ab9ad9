using System;
using System.Collections.Generic;
using System.Text;
using PdfSharp.Drawing;

namespace GALVORIX.Services.Pdf.Fonts;

/// <summary>
/// Draws text for exported annotations and AcroForm fields, script run by script run, so Thai, Korean
/// and accented Latin inside one value all resolve to a real Noto face with real shaping.
/// </summary>
/// <remarks>
/// Each run is drawn in the named bundled face for its script, rather than letting a missing glyph
/// choose its own substitute font.
/// </remarks>
public static class NotoText
{
    // Shared PdfSharp Unicode font options.
    private static readonly XPdfFontOptions UnicodeOptions = XPdfFontOptions.UnicodeDefault;

    /// <summary>Smallest point size auto-fit shrinks to.</summary>
    public const double MinPt = 4;
    /// <summary>Largest point size drawn.</summary>
    public const double MaxPt = 12;

    /// <summary>Horizontal inset in points on each side of a box.</summary>
    public const double HInset = 2;

    /// <summary>Horizontal alignment within a box.</summary>
    public enum Align { Left, Center, Right }

    /// <summary>
    /// Only SansBold is given the bold style; every other face is requested as regular.
    /// </summary>
    private static XFont Font(NotoFace face, double sizePt)
        => new(NotoFonts.FamilyFor(face), sizePt, face == NotoFace.SansBold ? XFontStyleEx.Bold : XFontStyleEx.Regular, UnicodeOptions);

    /// <summary>
    /// Draws one line of text inside a box, auto-fitting the size unless one is given.
    /// </summary>
    public static void DrawInBox(XGraphics gfx, string text, double x, double y, double w, double h,
        double? fontSizePt = null, Align align = Align.Left, XColor? color = null, double maxPt = MaxPt)
    {
        // A null graphics object, empty text or a box with no width or height draws nothing.
        if (gfx is null || string.IsNullOrEmpty(text) || w <= 0 || h <= 0)
            return;

        var runs = NotoScript.Segment(text);
        if (runs.Count == 0)
            return;

        var brush = new XSolidBrush(color ?? XColors.Black);
        const double inset = HInset;
        // A size passed in is used as given and skips auto-fit, so it may overflow the box; the
        // clip below cuts it off.
        double size = fontSizePt ?? AutoFit(gfx, runs, w, maxPt);
        double textW = MeasureRuns(gfx, runs, size);

        // Natural line box from the Noto metrics, not a fixed multiple of the size.
        var metrics = Font(NotoFace.SansRegular, size).Metrics;
        // A font reporting zero or negative units per em is treated as 1000 units, which avoids a
        // division by zero.
        int upem = metrics.UnitsPerEm <= 0 ? 1000 : metrics.UnitsPerEm;
        double ascent = metrics.Ascent * size / upem;
        double descent = metrics.Descent * size / upem;

        double startX = align switch
        {
            // Centred across the box, never closer to the left edge than the inset..
            Align.Center => x + Math.Max(inset, (w - textW) / 2),
            // ..and right-aligned text ends at the inset from the right edge.
            Align.Right => x + Math.Max(inset, w - textW - inset),
            _ => x + inset
        };

        // Baseline = center the natural line box vertically, so glyphs with ascenders and descenders
        // do not hang outside the box.
        double lineTotal = ascent + descent;
        // Example: h 20, ascent 9, descent 3 gives a line of 12, so the baseline sits 4 + 9 = 13
        // below y.
        double baseline = y + (h - lineTotal) / 2 + ascent;

        // Save and Restore wrap the clip, so it never leaks into later drawing on the same page,
        // even when a run throws.
        var state = gfx.Save();
        try
        {
            gfx.IntersectClip(new XRect(x, y, w, h));

            double penX = startX;
            foreach (var run in runs)
                penX += DrawRun(gfx, run, penX, baseline, size, brush, color ?? XColors.Black);
        }
        catch (Exception ex)
        {
            FontLog.Warn("DrawInBox failed; field/note appearance may be blank.", ex);
        }
        finally
        {
            gfx.Restore(state);
        }
    }

    /// <summary>
    /// Draws wrapped, aligned multiline text clipped to a box.
    /// </summary>
    public static void DrawMultiline(XGraphics gfx, string text, double x, double y, double w, double h,
        Align align = Align.Left, XColor? color = null, double maxPt = MaxPt)
    {
        if (gfx is null || string.IsNullOrEmpty(text) || w <= 0 || h <= 0)
            return;

        var brush = new XSolidBrush(color ?? XColors.Black);
        const double inset = HInset;

        // Multiline text never shrinks to fit; it is drawn at maxPt, capped at MaxPt, and lines
        // beyond the box are dropped.
        double size = Math.Min(maxPt, MaxPt);
        var metrics = Font(NotoFace.SansRegular, size).Metrics;
        int upem = metrics.UnitsPerEm <= 0 ? 1000 : metrics.UnitsPerEm;
        // Unlike NoteLineHeightPt, this spacing leaves out the font's leading.
        double lineHeight = (metrics.Ascent + metrics.Descent) * size / upem;
        if (lineHeight <= 0)
            lineHeight = size * 1.2;
        double ascent = metrics.Ascent * size / upem;
        // At least one point stays available, so a box narrower than both insets still wraps at
        // one character per line instead of looping on a zero width.
        double avail = Math.Max(1, w - inset * 2);

        var state = gfx.Save();
        try
        {
            gfx.IntersectClip(new XRect(x, y, w, h));

            var lines = WrapLines(gfx, text, size, avail);
            double baseline = y + inset + ascent;
            foreach (var line in lines)
            {
                // Stops at the first line whose top falls below the box; a line that only partly
                // fits is still drawn and clipped.
                if (baseline - ascent > y + h)
                    break;

                var runs = NotoScript.Segment(line);
                double textW = MeasureRuns(gfx, runs, size);
                double startX = align switch
                {
                    Align.Center => x + Math.Max(inset, (w - textW) / 2),
                    Align.Right => x + Math.Max(inset, w - textW - inset),
                    _ => x + inset
                };

                double penX = startX;
                foreach (var run in runs)
                    penX += DrawRun(gfx, run, penX, baseline, size, brush, color ?? XColors.Black);

                baseline += lineHeight;
            }
        }
        catch (Exception ex)
        {
            FontLog.Warn("DrawMultiline failed; field appearance may be blank.", ex);
        }
        finally
        {
            gfx.Restore(state);
        }
    }

    /// <summary>
    /// Draws a comb field's value into N cells. Surrogate pairs are never cut, so each character is
    /// drawn whole in the cell it begins.
    /// </summary>
    public static void DrawComb(XGraphics gfx, string text, double x, double y, double w, double h,
        int cells, XColor? color = null, double maxPt = MaxPt)
    {
        if (gfx is null || string.IsNullOrEmpty(text) || w <= 0 || h <= 0 || cells <= 0)
            return;

        var brush = new XSolidBrush(color ?? XColors.Black);
        // Example: a 100 pt wide field with 10 cells gives 10 pt cells, so size drops from 12 to
        // 10 in half-point steps.
        double cellW = w / cells;
        double size = Math.Min(maxPt, MaxPt);

        // Shrink until the size fits a cell, clamped to the minimum.
        while (size > MinPt && size > cellW)
            size -= 0.5;

        var metrics = Font(NotoFace.SansRegular, size).Metrics;
        int upem = metrics.UnitsPerEm <= 0 ? 1000 : metrics.UnitsPerEm;
        double ascent = metrics.Ascent * size / upem;
        double descent = metrics.Descent * size / upem;
        double baseline = y + (h - (ascent + descent)) / 2 + ascent;

        var state = gfx.Save();
        try
        {
            gfx.IntersectClip(new XRect(x, y, w, h));

            int cell = 0;
            int i = 0;
            // Characters beyond the last cell are dropped rather than squeezed in.
            while (i < text.Length && cell < cells)
            {
                // A high surrogate without its low partner is taken as a single unit on its own.
                int len = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
                var grapheme = text.Substring(i, len);

                // A code point with no script class falls back to the enum's default value.
                var script = NotoScript.ClassifyCodepoint(len == 2 ? char.ConvertToUtf32(text, i) : text[i]).GetValueOrDefault();
                var run = new NotoRun(grapheme, script);

                // Centre each grapheme in its own cell.
                var face = NotoScript.FaceForScript(run.Script);
                double gw;
                try { gw = Measure(gfx, grapheme, Font(face, size)); }
                catch { gw = cellW; }

                double gx = x + cellW * cell + cellW / 2 - gw / 2;
                DrawRun(gfx, run, gx, baseline, size, brush, color ?? XColors.Black);

                cell++;
                i += len;
            }
        }
        catch (Exception ex)
        {
            FontLog.Warn("DrawComb failed; field appearance may be blank.", ex);
        }
        finally
        {
            gfx.Restore(state);
        }
    }

    // MARK: - Wrapping

    /// <summary>
    /// Greedy word wrap that preserves explicit newlines. A single overlong word wraps at a character
    /// boundary only when it cannot fit on a line alone.
    /// </summary>
    private static List<string> WrapLines(XGraphics gfx, string text, double size, double avail)
    {
        var lines = new List<string>();
        // Windows and old Mac line endings both become \n, so every explicit break makes a
        // paragraph.
        var paragraphs = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        foreach (var para in paragraphs)
        {
            if (para.Length == 0)
            {
                // An empty paragraph stays as a blank line, so consecutive newlines keep their
                // spacing.
                lines.Add(string.Empty);
                continue;
            }

            // Splitting on single spaces keeps runs of spaces as empty words, so spacing inside
            // the text is kept as typed.
            var words = para.Split(' ');
            var current = new StringBuilder();

            foreach (var word in words)
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                // A line that is still empty always takes the next word, so a line never ends up
                // empty because its first word overflows.
                if (LineWidth(gfx, candidate, size) <= avail || current.Length == 0)
                {
                    // First word on a line always goes there even if it overflows; a lone overlong
                    // word is broken by grapheme below.
                    if (current.Length == 0 && LineWidth(gfx, word, size) > avail)
                    {
                        foreach (var broken in CharWrap(gfx, word, size, avail))
                            lines.Add(broken);
                        // After a character break the last broken piece is already its own line;
                        // the next word starts a fresh line and is not joined to that piece.
                        current.Clear();
                    }
                    else
                    {
                        current.Clear();
                        current.Append(candidate);
                    }
                    continue;
                }

                lines.Add(current.ToString());
                current.Clear();
                if (LineWidth(gfx, word, size) > avail)
                    lines.AddRange(CharWrap(gfx, word, size, avail));
                else
                    current.Append(word);
            }

            if (current.Length > 0)
                lines.Add(current.ToString());
        }

        return lines;
    }

    private static IEnumerable<string> CharWrap(XGraphics gfx, string word, double size, double avail)
    {
        var line = new StringBuilder();
        int i = 0;
        while (i < word.Length)
        {
            int len = char.IsHighSurrogate(word[i]) && i + 1 < word.Length && char.IsLowSurrogate(word[i + 1]) ? 2 : 1;
            var grapheme = word.Substring(i, len);
            // The first character of a line is always added even when it is wider than the space,
            // so each pass moves forward by at least one character.
            if (line.Length > 0 && LineWidth(gfx, line + grapheme, size) > avail)
            {
                yield return line.ToString();
                line.Clear();
            }
            line.Append(grapheme);
            i += len;
        }
        if (line.Length > 0)
            yield return line.ToString();
    }

    // MARK: - Measurement and drawing

    private static double LineWidth(XGraphics gfx, string line, double size)
        => MeasureRuns(gfx, NotoScript.Segment(line), size);

    /// <summary>
    /// Full note-text line box in points from NotoSans metrics.
    /// </summary>
    public static double NoteLineHeightPt(double sizePt)
    {
        try
        {
            var metrics = Font(NotoFace.SansRegular, sizePt).Metrics;
            int upem = metrics.UnitsPerEm <= 0 ? 1000 : metrics.UnitsPerEm;
            // Unlike the line step in DrawMultiline, this height includes leading; a zero or
            // negative result falls back to 1.2 times the size.
            double h = (metrics.Ascent + metrics.Descent + metrics.Leading) * sizePt / upem;
            return h > 0 ? h : sizePt * 1.2;
        }
        catch
        {
            return sizePt * 1.2;
        }
    }

    /// <summary>
    /// Ascent in points for note text (distance from the top of the line to the baseline).
    /// </summary>
    public static double NoteAscentPt(double sizePt)
    {
        try
        {
            var metrics = Font(NotoFace.SansRegular, sizePt).Metrics;
            int upem = metrics.UnitsPerEm <= 0 ? 1000 : metrics.UnitsPerEm;
            double a = metrics.Ascent * sizePt / upem;
            return a > 0 ? a : sizePt * 0.8;
        }
        catch
        {
            return sizePt * 0.8;
        }
    }

    /// <summary>
    /// Draws one run at (<paramref name="penX"/>, <paramref name="baseline"/>) in its own Noto face, and
    /// returns the width actually drawn.
    /// </summary>
    public static double DrawRun(XGraphics gfx, NotoRun run, double penX, double baseline,
        double sizePt, XBrush brush, XColor color)
    {
        // An empty run draws nothing and reports a width of zero.
        if (string.IsNullOrEmpty(run.Text))
            return 0;

        var face = NotoScript.FaceForScript(run.Script);
        try
        {
            var font = Font(face, sizePt);
            gfx.DrawString(run.Text, font, brush, new XPoint(penX, baseline), XStringFormats.BaseLineLeft);
            // The width returned is measured with the same font that drew the run, so callers can
            // move the pen by it.
            return Measure(gfx, run.Text, font);
        }
        catch (Exception ex)
        {
            FontLog.Warn($"Run draw fell back to sans for script {run.Script}.", ex);
            // If the script's face fails, the run is drawn again in the regular sans face; if that
            // also fails, the run counts as zero width.
            try
            {
                var sans = Font(NotoFace.SansRegular, sizePt);
                gfx.DrawString(run.Text, sans, brush, new XPoint(penX, baseline), XStringFormats.BaseLineLeft);
                return Measure(gfx, run.Text, sans);
            }
            catch
            {
                return 0;
            }
        }
    }

    private static double AutoFit(XGraphics gfx, IReadOnlyList<NotoRun> runs, double boxW, double maxPt)
    {
        double size = Math.Min(maxPt, MaxPt);
        double avail = Math.Max(1, boxW - HInset * 2);
        // Shrinks in half-point steps; text still too wide at MinPt is drawn at MinPt and clipped.
        while (size > MinPt && MeasureRuns(gfx, runs, size) > avail)
            size -= 0.5;
        // The result is never below MinPt, even when maxPt is smaller than MinPt.
        return Math.Max(MinPt, size);
    }

    private static double MeasureRuns(XGraphics gfx, IReadOnlyList<NotoRun> runs, double sizePt)
    {
        double width = 0;
        foreach (var run in runs)
        {
            var face = NotoScript.FaceForScript(run.Script);
            try { width += Measure(gfx, run.Text, Font(face, sizePt)); }
            catch
            {
                // If measuring in the script's face fails, the run is measured in sans, matching
                // the fallback DrawRun draws with.
                try { width += Measure(gfx, run.Text, Font(NotoFace.SansRegular, sizePt)); }
                catch { /* a run that will not measure adds nothing; do not fail the line */ }
            }
        }
        return width;
    }

    private static double Measure(XGraphics gfx, string text, XFont font)
        => gfx.MeasureString(text, font).Width;
}
