using Galvorix.Core.Color;

namespace Galvorix.Core.Forms;

/// <summary>
/// The display and layout properties of one editable text field, read from the authored field dictionary.
/// Pure data, consumed by appearance synthesis.
/// </summary>
public sealed record TextFieldFormat
{
    /// <summary>The flag bits of ISO 32000 §12.7.3.3.</summary>
    public const int ReadOnlyFlag = 1;
    /// <summary>
    /// Bit 13 in the one-based numbering of the standard, bit 14 for password and bit 25 for comb.
    /// </summary>
    public const int MultilineFlag = 1 << 12;
    public const int PasswordFlag = 1 << 13;
    public const int CombFlag = 1 << 24;

    public string FontResource { get; init; }
    public string BaseFont { get; init; }
    public double FontSize { get; init; }
    public bool HasDefaultAppearance { get; init; }
    public Rgb24 Ink { get; init; } = Rgb24.Black;
    /// <summary>
    /// Quadding 0 is left, 1 centred, 2 right; any other value falls back to left.
    /// </summary>
    public int Quadding { get; init; }
    public int Flags { get; init; }
    public int? MaxLength { get; init; }

    public bool IsMultiline => (Flags & MultilineFlag) != 0;
    public bool IsReadOnly => (Flags & ReadOnlyFlag) != 0;
    public bool IsPassword => (Flags & PasswordFlag) != 0;
    public bool IsComb => (Flags & CombFlag) != 0;

    public FieldAlignment Alignment => Quadding switch
    {
        1 => FieldAlignment.Center,
        2 => FieldAlignment.Right,
        _ => FieldAlignment.Left,
    };

    /// <summary>
    /// A detected form field has no <c>/DA</c> of its own: Helvetica at the size
    /// <see cref="DetectedFieldFormat"/> derives from the field's height.
    /// </summary>
    public static TextFieldFormat ForDetectedField(double height) =>
        new() { FontResource = "Helvetica", BaseFont = "Helvetica",
            FontSize = DetectedFieldFormat.FontSize(height), HasDefaultAppearance = true };

}
