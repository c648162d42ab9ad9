using System.Windows;
using System.Windows.Media;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// WPF adapter over <see cref="NoteMetrics"/>: line widths are measured with FormattedText (the
/// engine DrawingContext.DrawText uses), so the note box fit decision matches the on-screen glyphs.
/// The 96-DPI FormattedText world uses pt→DIP (DipPerPt) / DIP→pt (PtPerDip) conversions.
/// </summary>
public static class NoteLayout
{
    /// <summary>
    /// Example: 12 pt becomes 16 DIP for FormattedText, and a 160 DIP width comes back as 120 pt.
    /// </summary>
    private const double PtPerDip = 72.0 / 96.0;   // 0.75 pt per DIP
    private const double DipPerPt = 96.0 / 72.0;   // 1.3333 DIP per pt

    /// <summary>Same sizing + word-wrap + widest-line-+-2*padding contract as NoteMetrics.Measure,
    /// with each line's width taken as the larger of the core width and the WPF-measured width.</summary>
    public static NoteMetrics.NoteBox Measure(string? text, double fontFraction, double pageWidthPt, double pageHeightPt)
        => NoteMetrics.Measure(text, fontFraction, pageWidthPt, pageHeightPt, WpfLineWidthPt);

    private static double WpfLineWidthPt(string line, double sizePt)
    {
        // Empty lines return 0, which makes NoteMetrics keep its own core width.
        if (string.IsNullOrEmpty(line)) return 0;
        try
        {
            // Construction runs inside NoteMetrics' fit loop; any WPF fault must fall through to
            // the caller's core width, never escape.
            var ft = new FormattedText(
                line,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                MarkerTypeface,
                sizePt * DipPerPt,
                Brushes.Black,
                1.0);
            // The width includes trailing spaces, so a line ending in a space measures wider than
            // its glyphs alone.
            return ft.WidthIncludingTrailingWhitespace * PtPerDip;
        }
        catch
        {
            // Returning 0 keeps the core width, because the caller takes the larger of the two.
            return 0;
        }
    }

    // Family fallback list: the optical-size family first, then the plain masters.
    private static readonly Typeface MarkerTypeface = new(
        new FontFamily("Segoe UI Variable Text, Segoe UI Variable, Segoe UI"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
}
