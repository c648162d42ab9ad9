using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Text;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// The chain between a typed note string and the numbers a <see cref="PdfOverlay"/> carries: its
/// size presets, the box that exactly contains the text, and the font-size hit test. It uses the same
/// font, the same wrap, and the same line pitch as the saved marks, so the box on screen is the
/// rectangle the PDF draws into.
/// </summary>
public static class NoteGeometry
{
    /// <summary>The no-box default size: 13 pt on a 792 pt page.</summary>
    public const double NoteFontSizeFraction = 13.0 / 792.0;

    /// <summary>The smallest and largest note text height, in points.</summary>
    public const double NoteFontMinPt = 4.0;

    public const double NoteFontMaxPt = 400.0;

    /// <summary>The space between the note box edge and the text: two points.</summary>
    public const double NoteInsetPt = 2.0;

    /// <summary>The narrowest a note box may be, in typographic points.</summary>
    public const double MinNoteWidthPt = 24;

    /// <summary>The no-box default for a page height: 13 typographic points reduced to a fraction.
    /// A page height of one point or less means no page exists yet, and the fixed size applies.</summary>
    public static double DefaultFraction(double pageHeightPt)
    {
        // The negated test also sends NaN down this path, so a NaN page height yields the fixed
        // fraction rather than NaN.
        if (!(pageHeightPt > 1)) return NoteFontSizeFraction;
        return 13.0 / pageHeightPt;
    }

    /// <summary>A size the note may have: 4 to 400 points of text height, measured against the page
    /// the note sits on. A fraction outside that range is brought into it.</summary>
    public static double ClampNoteFontFraction(double fraction, double pageHeightPt)
    {
        // Without a usable page height there are no points to clamp against, so the fraction is
        // returned unchanged.
        if (pageHeightPt <= 1) return fraction;
        // Clamped in points, then turned back into a fraction: on a 792 pt page, 0.001 is 0.79 pt,
        // raised to 4 pt and returned as 4/792.
        return Math.Clamp(fraction * pageHeightPt, NoteFontMinPt, NoteFontMaxPt) / pageHeightPt;
    }

    /// <summary>The displayed text height a note draws at on a page shown at a given displayed height,
    /// floored at one displayed point.</summary>
    public static double NoteFontSizeFromFraction(double fontFraction, double displayedPageHeight) =>
        Math.Max(1, fontFraction * displayedPageHeight);

    /// <summary>How much a resize gesture's width and height drags together scale the text: the
    /// geometric mean of the two factors. Exactly 1 when both dimensions are unchanged or the start
    /// box is empty.</summary>
    public static double NoteResizeScale(double startW, double startH, double endW, double endH)
    {
        // A zero or negative starting side would divide by zero, so the scale stays 1.
        if (startW <= 0 || startH <= 0) return 1;
        var product = Math.Max(0, endW) / startW * (Math.Max(0, endH) / startH);
        // A drag that collapses either side to zero or below gives a tiny positive scale rather
        // than 0, so the text shrinks but never reaches size zero.
        return product > 0 ? Math.Sqrt(product) : 1e-4;
    }

    /// <summary>Everything one note's layout reads off a string, gathered so the text can change
    /// without remeasuring it in several places.</summary>
    public readonly record struct NoteBox(
        double WidthFraction,
        double HeightFraction,
        double FontFraction,
        string DisplayText,
        IReadOnlyList<string> Lines);

    /// <summary>Measures a note once, on native fractions: the wrapped lines are measured at the size
    /// that was asked, the ink rectangle maps to page fractions, and the box is tightened over it and
    /// the text re-wrapped and re-measured at the size that then fits. With no page in hand there is
    /// no size to clamp and the fixed-size, unwrapped layout stands.</summary>
    public static NoteBox Measure(
        string? text, double fontFraction, double boxWidthFraction,
        double pageWidthPt, double pageHeightPt, string? face = null)
    {
        try
        {
            if (pageWidthPt <= 1 || pageHeightPt <= 1)
                return Fallback(text, fontFraction);
            var fraction = ClampNoteFontFraction(
                fontFraction <= 0 ? DefaultFraction(pageHeightPt) : fontFraction, pageHeightPt);
            TextFont font = NativeMarks.FontOf(face, fraction * pageHeightPt, PlacedTextFonts.MarkCatalog);
            string normalized = NoteLayout.Normalize(text);
            // An explicit width is held between 24 pt and the page width; the Max keeps the upper
            // bound valid on pages narrower than 24 pt. With no width, the natural one-line width
            // is capped at 180 pt.
            double startWidthPt = boxWidthFraction > 0
                ? Math.Clamp(boxWidthFraction * pageWidthPt, MinNoteWidthPt, Math.Max(MinNoteWidthPt, pageWidthPt))
                : Math.Min(NoteLayout.NaturalWidth(normalized, font, pageWidthPt), 180.0);

            // The starting rectangle is one point tall at the bottom of the page, so only the
            // tightening step sets the height.
            var bounds = new RectD(0, 0, pageWidthPt, pageHeightPt);
            (RectD ink, double fittedSize) = NoteLayout.Tightened(
                new RectD(0, pageHeightPt - 1, startWidthPt, 1), normalized, font, bounds, true,
                size => NativeMarks.FontOf(face, size, PlacedTextFonts.MarkCatalog));
            // Measured at one size, tightened at another: once the size the ink belongs to is known,
            // the box is laid out and measured again at that size.
            if (Math.Abs(fittedSize - font.RequestedSize) > 1e-9)
            {
                font = NativeMarks.FontOf(face, fittedSize, PlacedTextFonts.MarkCatalog);
                fraction = fittedSize / pageHeightPt;
            }

            // Wrapping at the ink width makes the stored lines match the box returned with them.
            var lines = NoteLayout.Lines(normalized, font, ink.Width);
            return new NoteBox(
                Math.Clamp(ink.Width / pageWidthPt, 0, 1),
                Math.Clamp(ink.Height / pageHeightPt, 0, 1),
                fraction,
                string.Join('\n', lines),
                lines);
        }
        catch
        {
            // The unclamped requested fraction is kept here, unlike the measured path.
            return Fallback(text, fontFraction);
        }
    }

    /// <summary>The one-line remeasure: no ink box and no wrap, only the single-line natural width of
    /// the normalized text at the resolved size, as a fraction of the page width.</summary>
    public static double NaturalWidthFraction(string? text, double fontFraction,
        double pageWidthPt, double pageHeightPt, string? face = null)
    {
        try
        {
            if (pageWidthPt <= 1 || pageHeightPt <= 1)
                return 0.32;
            var fraction = ClampNoteFontFraction(
                fontFraction <= 0 ? DefaultFraction(pageHeightPt) : fontFraction, pageHeightPt);
            TextFont font = NativeMarks.FontOf(face, fraction * pageHeightPt, PlacedTextFonts.MarkCatalog);
            return Math.Clamp(NoteLayout.NaturalWidth(NoteLayout.Normalize(text), font, pageWidthPt)
                              / pageWidthPt, 0.0, 1.0);
        }
        catch
        {
            return 0.32;
        }
    }

    /// <summary>The unmeasured fallback shape returned when no page exists or anything throws.</summary>
    private static NoteBox Fallback(string? text, double fontFraction)
    {
        double fraction = fontFraction <= 0 ? NoteFontSizeFraction : fontFraction;
        // Newlines become spaces, so the fallback is always a single line; a CRLF pair turns into
        // one space, not two.
        var normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', ' ').Replace('\n', ' ');
        return new NoteBox(0.32, 0.12, fraction, normalized, new List<string> { normalized });
    }
}
