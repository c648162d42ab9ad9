using GALVORIX.Services.Pdf;

namespace GALVORIX.Services.Pdf;

public sealed class PdfAnnotationItem
{
    public AnnotationKind Kind { get; init; }
    public int PageIndex { get; init; }
    public double NormX { get; init; }
    public double NormY { get; init; }
    public double NormWidth { get; init; }
    public double NormHeight { get; init; }
    public System.Windows.Media.Color Color { get; init; } = System.Windows.Media.Colors.Black;
    /// <summary>
    /// The points list defaults to empty, never null, so consumers can iterate it without a check.
    /// </summary>
    public IReadOnlyList<(double x, double y)> Points { get; init; } = Array.Empty<(double, double)>();
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// Fraction (0–1) of the note width that the visible text occupies.
    /// 0 means unavailable.
    /// </summary>
    public double NoteFontFraction { get; init; }

    /// <summary>
    /// The note text wrapped as it is drawn, newline-joined. Empty when not computed.
    /// </summary>
    public string NoteDisplayText { get; init; } = string.Empty;
}

public static class AnnotationPalette
{
    // Annotation colours offered to the user; the first is the default.
    public static readonly IReadOnlyList<System.Windows.Media.Color> Colors =
    [
        System.Windows.Media.Color.FromRgb(255, 214,  10),  // Yellow
        System.Windows.Media.Color.FromRgb( 26,  26,  26),  // Black
        System.Windows.Media.Color.FromRgb(237,  68,  68),  // Red
        System.Windows.Media.Color.FromRgb( 51, 140, 242),  // Blue
        System.Windows.Media.Color.FromRgb( 77, 199, 115),  // Green
    ];

    /// <summary>
    /// The default depends on list order, so inserting a colour at the front of the palette changes
    /// it.
    /// </summary>
    public static System.Windows.Media.Color Default => Colors[0]; // Yellow
}
