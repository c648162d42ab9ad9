using System.Globalization;

namespace Galvorix.Core.Color;

/// <summary>
/// Conversion between sRGB, the colours shown and chosen on screen, and
/// Generic RGB (gamma 1.8), the space a field's default-appearance colour is
/// written in (see <see cref="DaColour"/>).
/// </summary>
public static class GenericRgb
{
    /// <summary>Linear sRGB to linear Generic RGB.</summary>
    static readonly double[,] M =
    {
        { 0.974849, 0.02731, -0.002151 },
        { -0.020015, 1.054192, -0.034224 },
        { 0.001684, 0.001557, 0.996743 },
    };

    /// <summary>Linear Generic RGB to linear sRGB: the inverse of <see cref="M"/>.</summary>
    static readonly double[,] Minv =
    {
        { 1.025252, -0.026562, 0.001301 },
        { 0.019408, 0.948043, 0.032593 },
        { -0.001763, -0.001436, 1.003215 },
    };

    /// <summary>
    /// sRGB to Generic RGB, each component between 0 and 1: sRGB's decode, the
    /// matrix, then Generic RGB's encode.
    /// </summary>
    public static (double R, double G, double B) FromSrgb(Rgb24 c)
    {
        var lin = new[] { Linear(c.R / 255.0), Linear(c.G / 255.0), Linear(c.B / 255.0) };
        var outs = new double[3];
        for (int i = 0; i < 3; i++)
        {
            // Row i of M times the linear vector gives output channel i.
            var v = M[i, 0] * lin[0] + M[i, 1] * lin[1] + M[i, 2] * lin[2];
            // Out-of-gamut values are clipped to the space's range, then encoded:
            // a linear segment up to 1/512, a 1/1.8 power law above it.
            v = Math.Clamp(v, 0.0, 1.0);
            // 0.001953125 is 1/512, and 16 times it is 1/32. This matches the 1/32 threshold Gamma
            // decodes with, so the two segments meet.
            outs[i] = v <= 0.001953125 ? 16.0 * v : Math.Pow(v, 0.5555555555555556);
        }
        return (outs[0], outs[1], outs[2]);
    }

    /// <summary>
    /// The colour operator for a field's default appearance: <c>0 g</c> for
    /// black, otherwise the Generic RGB components to three places followed by
    /// <c>rg</c>.
    /// </summary>
    /// <param name="c">An sRGB shade, fully opaque.</param>
    public static string DaColour(Rgb24 c)
    {
        // Exact black skips the conversion and is written as the grey operator.
        if (c.R == 0 && c.G == 0 && c.B == 0)
        {
            return "0 g";
        }

        var (r, g, b) = FromSrgb(c);
        // Invariant culture keeps the decimal separator a period whatever the user's locale, as
        // the appearance string needs.
        return string.Create(CultureInfo.InvariantCulture, $"{r:0.000} {g:0.000} {b:0.000} rg");
    }

    /// <summary>
    /// Generic RGB to sRGB: Generic RGB's decode, the inverse matrix, then
    /// sRGB's encode.
    /// </summary>
    public static Rgb24 ToSrgb(double r, double g, double b)
    {
        var lin = new[] { Gamma(r), Gamma(g), Gamma(b) };
        var outs = new byte[3];
        for (int i = 0; i < 3; i++)
        {
            var v = Minv[i, 0] * lin[0] + Minv[i, 1] * lin[1] + Minv[i, 2] * lin[2];
            // sRGB's own forward curve (IEC 61966-2-1) with its linear segment,
            // then clipped and rounded to a byte. The clamp is what a display
            // does and what keeps a value of 1.003 from coming BACK as 257.
            var gammaV = v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1.0 / 2.4) - 0.055;
            // Midpoints round up, so a component landing exactly on .5 goes to the higher byte.
            outs[i] = (byte)Math.Round(Math.Clamp(gammaV, 0.0, 1.0) * 255.0, MidpointRounding.AwayFromZero);
        }
        return new Rgb24(outs[0], outs[1], outs[2]);
    }

    /// <summary>
    /// sRGB's decode (IEC 61966-2-1): the linear segment up to 0.04045 then
    /// the 2.4 power law above it.
    /// </summary>
    static double Linear(double s) => s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);

    /// <summary>
    /// Generic RGB's decode: a component is clamped to 0..1 (one that is not
    /// finite reads as 0), then a linear segment up to 1/32 and the 1.8 power
    /// law above it.
    /// </summary>
    static double Gamma(double g)
    {
        // NaN and infinities become 0, so the power law never sees them and ToSrgb always yields a
        // byte.
        g = double.IsFinite(g) ? Math.Clamp(g, 0.0, 1.0) : 0.0;
        return g <= 0.03125 ? g / 16.0 : Math.Pow(g, 1.8);
    }
}
