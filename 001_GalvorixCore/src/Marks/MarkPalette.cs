/*
 * Converts between the marker's hex colours and the 0 to 1 components an annotation stores.
 * Components gives a palette colour its stored table row when each channel falls within a
 * tolerance of it, and any other colour its channels divided by 255. HexOf turns gray, RGB or CMYK
 * component arrays back into hex. N formats a component for writing.
 */
using System.Globalization;
using Galvorix.Core.Color;

namespace Galvorix.Core.Marks;

/// <summary>The marker's colours, and the conversion between hex strings and the colour components an annotation stores.</summary>
public static class MarkPalette
{
    public static readonly IReadOnlyList<string> Colors = ["#FFD60A", "#1A1A1A", "#ED4545", "#338CF2", "#4DC773"];
    public const string Yellow = "#FFD60A";

    public const double NoteAlpha = 0.25;

    public const double HighlightAlpha = 0.45;

    private static readonly double[][] MacComponents =
    [
        [1.0, 0.8392156862745098, 0.0392156862745098], // #FFD60A
        [0.1, 0.1, 0.1],                              // #1A1A1A
        [0.93, 0.27, 0.27],                           // #ED4545
        [0.2, 0.55, 0.95],                            // #338CF2
        [0.3, 0.78, 0.45],                            // #4DC773
    ];

    public static bool IsPalette(string hex) => PaletteIndex(hex) >= 0;

    public static int PaletteIndex(string hex)
    {
        if (!Rgb24.TryParse(hex, out var rgb)) return -1;
        for (var i = 0; i < MacComponents.Length; i++)
        {
            var c = MacComponents[i];
            // The 0.004 tolerance is about one 1/255 step, so a parsed hex matches its row:
            // #FFD60A's green, 214/255 = 0.8392, matches row 0.
            if (Math.Abs(rgb.R / 255.0 - c[0]) < 0.004 && Math.Abs(rgb.G / 255.0 - c[1]) < 0.004 && Math.Abs(rgb.B / 255.0 - c[2]) < 0.004) return i;
        }
        return -1;
    }

    public static double[] Components(string hex)
    {
        var i = PaletteIndex(hex);
        // The row is cloned so a caller changing the array cannot alter the shared table.
        if (i >= 0) return (double[])MacComponents[i].Clone();
        // A hex that does not parse gives black's components.
        var rgb = Rgb24.Parse(hex) ?? Rgb24.Black;
        return [rgb.R / 255.0, rgb.G / 255.0, rgb.B / 255.0];
    }

    /// <summary>The components as the file holds them: /C and /DA's are DeviceGray, DeviceRGB or DeviceCMYK, reduced here to one hex. Null when the shape is none of those.</summary>
    public static string? HexOf(IReadOnlyList<double>? components)
    {
        if (components == null) return null;
        // Non-finite values count as 0; e.g. 0.5 scales to 127.5 and rounds to 128.
        static byte B(double v) => (byte)Math.Round(Math.Clamp(double.IsFinite(v) ? v : 0, 0, 1) * 255, MidpointRounding.AwayFromZero);
        // CMYK converts each channel as (1 − colour)(1 − black), so [0, 0, 1, 0] gives red 255,
        // green 255, blue 0.
        return components.Count switch
        {
            1 => new Rgb24(B(components[0]), B(components[0]), B(components[0])).Hex,
            3 => new Rgb24(B(components[0]), B(components[1]), B(components[2])).Hex,
            4 =>
                new Rgb24(B((1 - components[0]) * (1 - components[3])), B((1 - components[1]) * (1 - components[3])), B((1 - components[2]) * (1 - components[3]))).Hex,
            _ => null,
        };
    }

    internal static string N(double v)
    {
        // Seven places, e.g. 0.8392156862745098 is written as 0.8392157.
        var r = Math.Round(v, 7, MidpointRounding.AwayFromZero);
        // A negative zero becomes plain zero, so "-0" is never written.
        if (r == 0) r = 0;
        return r.ToString("0.#######", CultureInfo.InvariantCulture);
    }
}
