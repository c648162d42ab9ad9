/*
 * Wraps a font face at a size rounded to a whole number. It turns the face's font-unit metrics
 * into sizes at that size, rounding to 1/65536 em first. Shape maps each code point to one glyph,
 * searching fallback faces when the drawing face lacks it. Width sums the shaped advances, and
 * RectWidth adjusts them for system faces using the SanFrancisco table.
 */
using Galvorix.Core.Fonts;
using System;
using System.Collections.Generic;

namespace Galvorix.Core.Text;

public readonly record struct ShapedGlyph(
    OpenTypeFont Font,
    int GlyphId,
    int CodePoint,
    double Advance,
    string Text);

public sealed class TextFont
{
    const double Eps = 1e-9;

    public TextFont(FontFace face, double size)
    {
        Face = face;
        RequestedSize = size;
        Size = Quantize(size);
    }

    public FontFace Face { get; }

    public double RequestedSize { get; }

    public double Size { get; }

    public static double Quantize(double size)
    {
        // A non-finite size becomes 13. Other sizes round half away from zero, with a minimum of
        // 1: 12.5 gives 13 and 0.3 gives 1.
        if (!double.IsFinite(size)) return 13;
        return Math.Max(1, Math.Round(size, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Rounds the em fraction to a multiple of 1/65536 before any scaling by size.
    /// </summary>
    public static double PerEm(int units, int unitsPerEm) =>
        Math.Round(units * 65536.0 / unitsPerEm, MidpointRounding.AwayFromZero) / 65536.0;

    public double Ascender => PerEm(Face.Metrics.Ascender, Face.Metrics.UnitsPerEm) * Size;

    public double Descender => PerEm(Face.Metrics.Descender, Face.Metrics.UnitsPerEm) * Size;

    public double YMax => PerEm(Face.Metrics.YMax, Face.Metrics.UnitsPerEm) * Size;

    /// <summary>
    /// The epsilon keeps floating noise from moving a value to the next integer, so 12.0000000001
    /// ceils to 12.
    /// </summary>
    public static double Ceil(double v) => Math.Ceiling(v - Eps);

    public static double Floor(double v) => Math.Floor(v + Eps);

    public static double RoundHalfUp(double v) =>
        Math.Round(v, MidpointRounding.AwayFromZero);

    public double Pitch => Math.Max(1, Ceil(Ascender) - Floor(Descender));

    public double BaselineInset => RoundHalfUp(-Descender);

    public double BaselineFromTop => 2 + Ceil(Ascender) + 1;

    public double GlyphReach
    {
        get
        {
            // Ascent is the largest of the ascender, YMax and 1.25 × size; the size itself is used
            // if that is not finite.
            var ascent = Math.Max(Math.Max(Ascender, YMax), 1.25 * Size);
            return BaselineInset + (double.IsFinite(ascent) ? ascent : Size);
        }
    }

    /// <summary>
    /// Gives the whole units the glyph reach extends above a pitch, and 0 when the pitch is not
    /// finite.
    /// </summary>
    public double Headroom(double pitch) =>
        !double.IsFinite(pitch) ? 0 : Math.Max(0, Ceil(GlyphReach - pitch));

    public double MinBoxWidth => 6 * Size;

    public double GlyphBandHeight => Ceil(Ascender) + Ceil(-Descender);

    public IReadOnlyList<ShapedGlyph> Shape(string text)
    {
        var result = new List<ShapedGlyph>(text.Length);
        for (var i = 0; i < text.Length;)
        {
            // A surrogate pair forms one glyph and one code point; the glyph's Text keeps both
            // UTF-16 units.
            var chars = char.IsSurrogatePair(text, i) ? 2 : 1;
            var codePoint = chars == 2 ? char.ConvertToUtf32(text, i) : text[i];
            var glyphText = text.Substring(i, chars);
            i += chars;
            var (ownerFace, glyph) = GlyphFor(codePoint);
            var advance = ownerFace.Advance(glyph) * Size / ownerFace.UnitsPerEm;
            result.Add(new ShapedGlyph(ownerFace, glyph, codePoint, advance, glyphText));
        }
        return result;
    }

    public (OpenTypeFont Font, int GlyphId) GlyphFor(int codePoint)
    {
        var drawing = Face.Drawing;
        var glyph = drawing.GlyphId(codePoint);
        // Glyph 0 means missing. Tab, line feed and carriage return keep the drawing face's glyph
        // even when it is 0, so no fallback search is made for them.
        if (glyph != 0 || IsInvisible(codePoint)) return (drawing, glyph);
        foreach (var fallback in Face.Fallbacks)
        {
            var found = fallback.GlyphId(codePoint);
            if (found != 0) return (fallback, found);
        }
        // When no face has the code point, the drawing face's missing glyph is used.
        return (drawing, 0);
    }

    static bool IsInvisible(int cp) => cp is (>= 9 and <= 10) or 13;

    public double Width(string text)
    {
        var width = 0.0;
        foreach (var glyph in Shape(text)) width += glyph.Advance;
        return width;
    }

    public double RectWidth(string text)
    {
        // For system faces, each glyph uses the larger of its shaped and tabled advances. Glyphs
        // absent from the table are widened by 6%.
        if (!Face.IsSystem) return Width(text);
        var sum = 0.0;
        foreach (var glyph in Shape(text))
        {
            var systemAdvance = SanFrancisco.Advance(glyph.CodePoint, Size);
            sum += systemAdvance.HasValue
                ? Math.Max(glyph.Advance, systemAdvance.Value) : glyph.Advance * 1.06;
        }
        return sum;
    }
}
