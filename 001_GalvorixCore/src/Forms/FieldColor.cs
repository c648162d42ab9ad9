using Galvorix.Core.Color;

namespace Galvorix.Core.Forms;

/// <summary>
/// One channel per double, in 0..1, the way the paint classes it stands in for take theirs: Bravely's
/// <c>Rgb24</c>, SwiftUI's <c>Color.init(red:green:blue:)</c>, Compose's <c>Color(r,g,b,a: Float)</c>.
/// Rounding to the eight-bit space is <see cref="Rgb"/>.
/// </summary>
public readonly record struct FieldColor(double R, double G, double B, double A = 1)
{
    /// <summary>The same colour in the eight-bit space the clients share; each channel rounded and clamped.</summary>
    public Rgb24 Rgb => new(B8(R), B8(G), B8(B));

    /// <summary>
    /// Out-of-range channels are clamped first; 0.5 becomes 127.5 and rounds to 128.
    /// </summary>
    private static byte B8(double v) =>
        (byte)Math.Round(Math.Clamp(v, 0, 1) * 255, MidpointRounding.AwayFromZero);
}
