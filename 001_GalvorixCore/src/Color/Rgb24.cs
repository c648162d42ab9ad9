using System.Globalization;

namespace Galvorix.Core.Color;

/// <summary>
/// An opaque sRGB colour: 24 bits, red then green then blue. Opaque because
/// this is where ink's colour enters the domain; opacity is the editor's
/// other concern, applied after a colour is chosen.
/// </summary>
public readonly record struct Rgb24(byte R, byte G, byte B)
{
    public static readonly Rgb24 Black = new(0, 0, 0);

    /// <summary>
    /// The format is always uppercase and always has the leading #, for example "#1A2B3C".
    /// </summary>
    public string Hex => $"#{R:X2}{G:X2}{B:X2}";

    public override string ToString() => Hex;

    /// <summary>
    /// Read six hex digits, with or without the leading <c>#</c>. Everything
    /// else is rejected rather than guessed at.
    /// </summary>
    public static bool TryParse(string? text, out Rgb24 color)
    {
        // A failed parse still leaves color set, to Black, so a caller must go by the return
        // value.
        color = Black;
        if (text is null)
        {
            return false;
        }
        // Surrounding whitespace is allowed; whitespace inside the six digits is not.
        var hex = text.Trim();
        if (hex.StartsWith('#'))
        {
            hex = hex[1..];
        }
        if (hex.Length != 6)
        {
            return false;
        }
        foreach (var ch in hex)
        {
            // Checking every digit here leaves uint.Parse only valid input, so it can't throw. It
            // also refuses a sign or a "0x" prefix.
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }
        var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // The byte casts keep only the low eight bits of each shift, giving red, green and blue in
        // order.
        color = new Rgb24((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    /// <summary>Null when <paramref name="text"/> is not a colour.</summary>
    public static Rgb24? Parse(string? text) => TryParse(text, out var color) ? color : null;
}
