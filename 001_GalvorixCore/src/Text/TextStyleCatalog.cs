using Galvorix.Core.Fonts;

namespace Galvorix.Core.Text;

/// <summary>
/// The settings menus' shared knowledge: the standard point sizes and the menu titles of
/// font faces.
/// </summary>
public static class TextStyleCatalog
{
    public static readonly IReadOnlyList<double> Sizes =
        [8, 9, 10, 11, 12, 13, 14, 16, 18, 20, 24, 28, 32, 36, 48, 60, 72];

    /// <summary>The next standard size up (or down) from <paramref name="size"/>, if any.
    /// A size between two standard ones is between them, not equal to either.</summary>
    public static double? Step(double size, bool up)
    {
        if (up)
        {
            // Sizes are in ascending order; the 0.01 margin means a size that is already standard,
            // such as 12.004, steps to the next one, 13, and not to itself.
            foreach (var s in Sizes) if (s > size + 0.01) return s;
            return null;
        }
        for (int i = Sizes.Count - 1; i >= 0; i--) if (Sizes[i] < size - 0.01) return Sizes[i];
        return null;
    }

    /// <summary>The size's row-title form: whole points bare ("12"), otherwise to one
    /// decimal ("10.5").</summary>
    public static string SizeTitle(double size)
    {
        // Rounds to tenths first, so 11.96 gives 12.0 and its title is "12", not "12.0".
        double v = Math.Round(size * 10, MidpointRounding.AwayFromZero) / 10;
        return v == Math.Round(v) ? ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The menu title of the catalog face whose style name is <paramref name="face"/>,
    /// or null if there is none.</summary>
    public static string? TitleOfFace(string face, FontCatalog catalog) =>
        catalog.MenuFaces.FirstOrDefault(f => f.StyleName == face)?.Title;
}
