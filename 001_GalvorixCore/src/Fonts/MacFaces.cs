using System;
using System.Collections.Generic;

namespace Galvorix.Core.Fonts;

/// <summary>The vertical metrics of one face.</summary>
public readonly record struct VerticalMetrics(int UnitsPerEm, int Ascender, int Descender, int YMax)
{
    /// <summary>
    /// Copies the four metrics as the font reports them, in its own units per em.
    /// </summary>
    public static VerticalMetrics Of(OpenTypeFont font) =>
        new(font.UnitsPerEm, font.Ascender, font.Descender, font.YMax);
}

/// <summary>
/// One Mac face by title and stored name, with its vertical metrics and, where
/// there is one, the bundled metric-compatible face that stands in for it.
/// </summary>
public sealed record MacFace(string Title, string StoredName, VerticalMetrics Metrics, string? Alias);

public static class MacFaces
{
    /// <summary>
    /// The system UI font's stored name, which begins with a dot like other system names.
    /// </summary>
    public const string SystemStoredName = ".AppleSystemUIFont";

    public const string Arimo = "Arimo-Regular";
    public const string Tinos = "Tinos-Regular";
    public const string Cousine = "Cousine-Regular";
    public const string Gelasio = "Gelasio-Regular";
    public const string NotoSans = "NotoSans-Regular";

    /// <summary>
    /// The system face must stay first, since ByStoredName returns All[0] for any system name.
    /// Metrics are in font units, so entries with different UnitsPerEm compare only after scaling;
    /// 1980 / 2048 is about 0.97 em of ascent.
    /// </summary>
    public static readonly IReadOnlyList<MacFace> All = new[]
    {
        new MacFace("System",          ".AppleSystemUIFont",    new(2048, 1980, -432, 1960), NotoSans),
        new MacFace("Helvetica",       "Helvetica",             new(2048, 1577, -471, 2297), Arimo),
        new MacFace("Arial",           "ArialMT",               new(2048, 1854, -434, 2060), Arimo),
        new MacFace("Times New Roman", "TimesNewRomanPSMT",     new(2048, 1825, -443, 2062), Tinos),
        new MacFace("Georgia",         "Georgia",               new(2048, 1878, -449, 2201), Gelasio),
        new MacFace("Palatino",        "Palatino-Roman",        new(2048, 1685, -568, 2403), null),
        new MacFace("Baskerville",     "Baskerville",           new(2048, 1839, -504, 1968), null),
        new MacFace("Optima",          "Optima-Regular",        new(1000,  919, -268,  919), null),
        new MacFace("Gill Sans",       "GillSans",              new(2048, 1880, -472, 1896), null),
        new MacFace("Avenir Next",     "AvenirNext-Regular",    new(1000, 1000, -366, 1192), null),
        new MacFace("Futura",          "Futura-Medium",         new(2048, 2127, -532, 2164), null),
        new MacFace("Verdana",         "Verdana",               new(2048, 2059, -430, 2049), null),
        new MacFace("Trebuchet MS",    "TrebuchetMS",           new(2048, 1923, -455, 1931), null),
        new MacFace("Courier New",     "CourierNewPSMT",        new(2048, 1705, -615, 2091), Cousine),
        new MacFace("Menlo",           "Menlo-Regular",         new(2048, 1901, -483, 2133), null),
        new MacFace("American Typewriter", "AmericanTypewriter",new(1000,  904, -250, 1097), null),
        new MacFace("Noteworthy",      "Noteworthy-Light",      new( 800, 1024, -256, 1018), null),
        new MacFace("Marker Felt",     "MarkerFelt-Thin",       new(1000,  868, -218, 1172), null),
        new MacFace("Bradley Hand",    "BradleyHandITCTT-Bold", new(1000,  850, -399, 1042), null),
        new MacFace("Snell Roundhand", "SnellRoundhand",        new(1000,  937, -324, 1119), null),
    };

    /// <summary>
    /// Looks a face up by its exact stored name; any system name answers with
    /// the system face, and an unknown name with null.
    /// </summary>
    public static MacFace? ByStoredName(string? storedName)
    {
        // Null, empty and dotted names all answer with the system face before any exact match is
        // tried.
        if (IsSystemName(storedName)) return All[0];
        foreach (var face in All)
            if (string.Equals(face.StoredName, storedName, StringComparison.Ordinal))
                return face;
        return null;
    }

    /// <summary>
    /// True for a missing name or one that starts with a dot, as the system's
    /// own UI font names do.
    /// </summary>
    public static bool IsSystemName(string? storedName) =>
        string.IsNullOrEmpty(storedName) || storedName.StartsWith('.');
}
