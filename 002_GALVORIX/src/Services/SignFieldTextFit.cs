using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GALVORIX.Services;

/// <summary>
/// Decides, from the box's space and the measured ink width, which size a signature field's text
/// is drawn at and where its lines break. Sizes step down a grid from a ceiling set by the box
/// height, and the horizontal inset is carved out before anything is measured. Text that cannot
/// fit even at the minimum size is flagged as overflowing rather than drawn past the box edges.
/// <para>
/// This class is pure computation — no toolkit involved. Every metric comes from the
/// <c>measure</c> callback.
/// </para>
/// </summary>
public static class SignFieldTextFit
{
    /// <summary>The ceiling size as a fraction of the box height.</summary>
    public const double FillRatio = 0.62;

    /// <summary>With wrapping allowed, a single unbroken line may shrink to this fraction of the
    /// ceiling before greedy wrapping is tried.</summary>
    public const double ShrinkFloor = 0.75;

    /// <summary>Line advance per unit of size.</summary>
    public const double LineAdvanceFactor = 1.15;

    /// <summary>The smallest size ever drawn. A box too small for even this overflows rather
    /// than printing microscopic text.</summary>
    public const double MinSize = 5.0;

    /// <summary>Grid, in points. Sizes are quantized to it; inner extents round down and inked
    /// extents round up, so an accepted line count physically fits the box.</summary>
    public const double Grid = 0.25;

    /// <summary>
    /// Lengths are compared as whole micropoints so rounding decisions stay exact and the same on
    /// every platform; a double compare would flip at the edges.
    /// </summary>
    private const long Micro = 1_000_000;
    private const long MicroPerMilli = 1_000;
    /// <summary>
    /// One grid step of 0.25pt is 250,000 micropoints, so a size in grid steps Q is Q * 0.25
    /// points.
    /// </summary>
    private const long MicroPerGrid = 250_000;

    /// <summary>The horizontal padding on each side of the value — proportional to the box,
    /// capped at 3pt.</summary>
    public static double Inset(double boxW) => Math.Min(boxW * 0.04, 3.0);

    /// <summary>
    /// Flattens line breaks (CRLF, CR, LF) and tabs to single spaces. Collapsing consecutive
    /// spaces is deliberately not applied.
    /// </summary>
    public static string Normalize(string text)
    {
        // Null and empty both normalize to the empty string, which Fit then treats as nothing to
        // draw.
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch == '\r')
            {
                // A CR directly followed by LF is consumed as one break, so CRLF becomes one space
                // rather than two.
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                sb.Append(' ');
            }
            else if (ch == '\n' || ch == '\t')
            {
                sb.Append(' ');
            }
            else
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }

    /// <summary>How many lines of the minimum size fit the box's height; may be zero.</summary>
    public static int MaxLines(double boxH)
    {
        // Height is rounded down and inked height rounded up, so a counted line always fits
        // physically.
        var availH = Inward(boxH);
        var lines = 0;
        // Example: a box 20pt tall has 20.000 available; one line of 5.75 fits, two of 11.5 fit,
        // three of 17.25 fit, four of 23.0 do not, giving 3.
        while (Outward((lines + 1) * LineAdvanceFactor * MinSize) <= availH)
            lines++;
        return lines;
    }

    /// <summary>
    /// The largest grid size, not below <see cref="MinSize"/>, at which <paramref name="lines"/>
    /// lines of the design advance <see cref="LineAdvanceFactor"/> fit the box's height.
    /// <c>0</c> when none fits.
    /// </summary>
    public static double MaxSizeForLines(double boxH, int lines)
    {
        // Zero or negative line counts never fit anything, so they answer the same as no fit.
        if (lines <= 0) return 0.0;

        var availH = Inward(boxH);
        // Start from the largest grid size whose nominal advance could fill the height, then step
        // down one grid step at a time until the rounded extent fits.
        var sizeQ = FloorGridQ(boxH / (lines * LineAdvanceFactor));
        var minQ = CeilGridQ(MinSize);
        // The loop stops at MinSize; any box too short for that leaves the loop and yields 0.
        for (; sizeQ >= minQ; sizeQ--)
        {
            var size = sizeQ * Grid;
            if (Outward(lines * LineAdvanceFactor * size) <= availH) return size;
        }
        return 0.0;
    }

    /// <summary>
    /// Chooses the size, the line breaks, the inset, and whether the text overflows the box.
    /// <para>
    /// The ceiling is the largest grid step at or below <see cref="FillRatio"/> of the box height,
    /// never under <see cref="MinSize"/>. A single whole line is tried first, from the ceiling
    /// down — to <see cref="ShrinkFloor"/> times the ceiling when wrapping is allowed, to
    /// <see cref="MinSize"/> otherwise. With wrapping allowed, greedy wrapping into two or more
    /// lines (or one, below the shrink floor) that clear both the inner width and the box height
    /// is then tried from the ceiling down to <see cref="MinSize"/>.
    /// </para>
    /// <para>
    /// The inset is carved out of the width on each side before the text is measured. Words wider
    /// than the inner width are split per character — only inside the wrap path, so a phrase that
    /// fits on one line is never split.
    /// </para>
    /// </summary>
    public static FitResult Fit(string text, double boxW, double boxH, MeasureText measure,
        bool allowWrap)
    {
        // Measurement is the only source of widths, so it is required up front even for empty
        // text.
        if (measure is null) throw new ArgumentNullException(nameof(measure));

        var inset = Inset(boxW);
        var normalized = Normalize(text);
        // MinSize rounded up to the grid, so the smallest size tried is never under MinSize.
        var minQ = CeilGridQ(MinSize);
        // Floor at the minimum so a box too short for even that still yields MinSize.
        var ceilingQ = Math.Max(minQ, FloorGridQ(boxH * FillRatio));
        // The shrink floor never drops below MinSize.
        var shrinkQ = Math.Max(minQ, CeilGridQ(ceilingQ * Grid * ShrinkFloor));
        // Nor does it rise above the ceiling.
        if (shrinkQ > ceilingQ) shrinkQ = ceilingQ;
        // Example: a 20pt box gives 20 * 0.62 = 12.4, floored to 12.25; the shrink floor is 12.25
        // * 0.75 = 9.1875, rounded up to 9.25.
        var ceiling = ceilingQ * Grid;

        // Empty text is not an overflow; it reports the ceiling size with no lines.
        if (normalized.Length == 0)
            return new FitResult(Array.Empty<string>(), ceiling, inset, false);

        // Inner width is rounded down to a thousandth of a point so measured ink, rounded up, is
        // compared conservatively.
        var availInWQ = Inward(boxW - 2.0 * inset);
        var availInHQ = Inward(boxH);

        // The inset consumes whole box: nothing can be printed, so it overflows by definition.
        if (availInWQ <= 0)
            return new FitResult(Array.Empty<string>(), ceiling, inset, true);

        // One line kept whole, largest step first: down to the shrink floor when wrapping is
        // allowed, down to MinSize otherwise.
        for (var sizeQ = ceilingQ; sizeQ >= (allowWrap ? shrinkQ : minQ); sizeQ--)
        {
            var size = sizeQ * Grid;
            // Measured on the whole normalized string, so a single line is only accepted if no
            // break at all is needed.
            if (Outward(measure(normalized, size)) <= availInWQ)
                return new FitResult(new[] { normalized }, size, inset, false);
        }

        // Without wrapping, a line too wide at MinSize overflows; no partial text is returned.
        if (!allowWrap)
            return new FitResult(Array.Empty<string>(), minQ * Grid, inset, true);

        // Greedy wrap, largest step first: two or more lines, or one below the shrink floor, that
        // clear both the inner width and the box height.
        for (var sizeQ = ceilingQ; sizeQ >= minQ; sizeQ--)
        {
            var size = sizeQ * Grid;
            var wrapped = GreedyWrap(normalized, size, availInWQ, measure);
            // Null means a grapheme cannot fit at this size; a single-line result at or above the
            // shrink floor was already rejected above, so there only two or more lines count.
            if (wrapped is null || wrapped.Count == 0 || (wrapped.Count < 2 && sizeQ >= shrinkQ)) continue;

            // The wrapped block must clear the box height too; a smaller size may give fewer or
            // shorter lines, so stepping down continues.
            if (Outward(wrapped.Count * LineAdvanceFactor * size) <= availInHQ)
                return new FitResult(wrapped, size, inset, false);
        }

        // Every step too tall even after wrapping: overflow at the minimum size.
        return new FitResult(Array.Empty<string>(), minQ * Grid, inset, true);
    }

    /// <summary>Convenience overload keyed off the field kind: text fields wrap, signature and
    /// date fields stay on one line.</summary>
    public static FitResult Fit(string text, double boxW, double boxH, MeasureText measure,
        SignFieldKind kind) => Fit(text, boxW, boxH, measure, allowWrap: kind == SignFieldKind.Text);

    /// <summary>
    /// Greedy wrap at a fixed size: pack words onto a line while the measured width stays within
    /// <paramref name="availFx"/>. A word too wide for a line of its own is split per character.
    /// </summary>
    private static List<string>? GreedyWrap(string text, double size, long availFx,
        MeasureText measure)
    {
        var lines = new List<string>();
        var current = string.Empty;

        // Words come from SplitWords, so repeated spaces are dropped and lines are rejoined with
        // exactly one space.
        foreach (var word in SplitWords(text))
        {
            var candidate = current.Length == 0 ? word : current + " " + word;
            if (Outward(measure(candidate, size)) <= availFx)
            {
                current = candidate;
                continue;
            }

            // The current line is closed before the word is retried alone, so a word never shares
            // a line it overflows.
            if (current.Length > 0)
            {
                lines.Add(current);
                current = string.Empty;
            }

            if (Outward(measure(word, size)) <= availFx)
            {
                current = word;
                continue;
            }

            // Too wide even alone: split per grapheme cluster (a base glyph plus its combining
            // marks stays together — only whole graphemes are placed on a line), and let the
            // next size step try again if even one cannot fit.
            foreach (var grapheme in Graphemes(word))
            {
                var joined = current + grapheme;
                if (Outward(measure(joined, size)) <= availFx)
                {
                    current = joined;
                    continue;
                }

                // An empty line with one grapheme still too wide means this size cannot hold the
                // text at all.
                if (current.Length == 0) return null;
                lines.Add(current);
                current = grapheme;
                // A grapheme pushed to a fresh line is rechecked alone; if it is still too wide
                // the whole size step fails.
                if (Outward(measure(current, size)) > availFx) return null;
            }
        }

        // The last partial line is kept; a text of only spaces yields no lines at all.
        if (current.Length > 0) lines.Add(current);
        return lines;
    }

    // Splits on single spaces; runs of spaces and a trailing space yield no empty words.
    private static IEnumerable<string> SplitWords(string text)
    {
        var start = -1;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == ' ')
            {
                if (start >= 0)
                {
                    yield return text[start..i];
                    start = -1;
                }
            }
            else if (start < 0)
            {
                start = i;
            }
        }
        if (start >= 0) yield return text[start..];
    }

    /// <summary>
    /// Splits a word into grapheme clusters — each a single user-perceived character, including
    /// its combining characters — so a split never separates a base letter from a combining
    /// accent and no character is ever added or dropped by the split.
    /// </summary>
    private static IEnumerable<string> Graphemes(string text)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
            yield return (string)enumerator.Current;
    }

    /// <summary>A length in millionths of a point, rounded half up.</summary>
    private static long MicroPoints(double v) => (long)Math.Floor(v * Micro + 0.5);

    /// <summary>Largest whole thousandth of a point less than or equal to <paramref name="v"/>.</summary>
    private static long Inward(double v) => FloorDiv(MicroPoints(v), MicroPerMilli);

    /// <summary>Smallest whole thousandth of a point greater than or equal to <paramref name="v"/>.</summary>
    private static long Outward(double v) => CeilDiv(MicroPoints(v), MicroPerMilli);

    private static long FloorGridQ(double v) => FloorDiv(MicroPoints(v), MicroPerGrid);

    private static long CeilGridQ(double v) => CeilDiv(MicroPoints(v), MicroPerGrid);

    private static long FloorDiv(long a, long b)
    {
        var q = a / b;
        // Integer division truncates toward zero; for differing signs with a remainder it is moved
        // down to give a true floor.
        if (a % b != 0 && (a < 0) != (b < 0)) q--;
        return q;
    }

    private static long CeilDiv(long a, long b)
    {
        var q = a / b;
        // For equal signs with a remainder the truncated quotient is moved up to give a true
        // ceiling.
        if (a % b != 0 && (a < 0) == (b < 0)) q++;
        return q;
    }

    /// <summary>
    /// The measurement the composer hands over — text and the point size to measure it at, as the
    /// width it inks.
    /// </summary>
    public delegate double MeasureText(string text, double size);

    /// <summary>
    /// The fitted type plan: the breaks, the size, the inset, and whether the text overflows.
    /// </summary>
    /// <param name="Lines">Greedy line breaks. Empty only when nothing could be printed (empty text,
    /// inset consuming the whole box, or overflow at the minimum size).</param>
    /// <param name="Size">The shared, inset-aware draw size, quantized to the grid.</param>
    /// <param name="Inset">Horizontal padding on each side of the value.</param>
    /// <param name="Overflow">True when the text does not fit the box even at the minimum size.</param>
    public readonly record struct FitResult(IReadOnlyList<string> Lines, double Size, double Inset, bool Overflow)
    {
        /// <summary>Line advance at this size.</summary>
        public double LineAdvance => LineAdvanceFactor * Size;

        /// <summary>
        /// Top-relative baseline of line <paramref name="index"/> in a box of height
        /// <paramref name="boxH"/>: the block is centred at the design line advance, and each
        /// baseline sits 0.3 of the size below its line's centre.
        /// </summary>
        public double BaselineFromTop(int index, double boxH)
        {
            var adv = LineAdvance;
            // Example: boxH 20, two lines at size 10 give advance 11.5; line 0 sits at (20 - 23)/2
            // + 5.75 + 3 = 7.25 and line 1 at 18.75.
            return (boxH - Lines.Count * adv) / 2.0 + adv / 2.0 + 0.3 * Size + index * adv;
        }
    }
}
