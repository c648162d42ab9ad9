using Galvorix.Core.Fonts;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Font source that wraps another source and covers face names it cannot serve
/// with a usable stand-in. It tries installed metric-compatible twins first. A bold
/// style then falls back to the bundled bold face. After that comes a bundled regular
/// face: Tinos for serif families, Arimo for Arial/Helvetica, Cousine for Courier and
/// Gelasio for Georgia.
/// </summary>
public sealed class CoveredFaceSource : IFontSource
{
    private readonly IFontSource _inner;
    private readonly Func<OpenTypeFont?> _bundledBold;

    /// <param name="inner">The wrapped font source.</param>
    /// <param name="bundledBold">
    /// Supplier of the bold fallback face; defaults to the bundled Noto Sans Bold face.
    /// </param>
    public CoveredFaceSource(IFontSource inner, Func<OpenTypeFont?>? bundledBold = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _bundledBold = bundledBold ?? BundledBold;
    }

    public IReadOnlyList<OpenTypeFont> ScriptFallbacks => _inner.ScriptFallbacks;

    public OpenTypeFont? FindInstalled(string postScriptName)
    {
        // Known stored faces go straight to the wrapped source.
        if (MacFaces.ByStoredName(postScriptName) is not null)
        {
            return _inner.FindInstalled(postScriptName);
        }

        // A usable installed face first, else a stand-in chosen from the name's style.
        return Usable(Installed(postScriptName)) ?? StandIn(StyleOf(postScriptName));
    }

    /// <summary>
    /// The first usable installed candidate for <paramref name="style"/>. If there is none,
    /// a bold style gets the bundled bold face. Otherwise the result is a bundled regular
    /// face for the family or class, or null.
    /// </summary>
    public OpenTypeFont? StandIn(Style style)
    {
        // Candidates are tried in order, so family-own faces and their metric twins win over
        // generic class faces. A regular style yields none and goes straight to the bundled
        // choices.
        foreach (string name in Candidates(style))
        {
            OpenTypeFont? installed = Usable(Installed(name));
            if (installed is not null)
            {
                return installed;
            }
        }

        // A bold style with no installed candidate takes the bundled bold face before the regular
        // bundled faces. That face is sans, so a bold serif or mono name ends up in a sans face.
        if (style.Bold)
        {
            // Safe turns a throwing supplier into null so the bundled regular fallback is still
            // reached.
            OpenTypeFont? bold = Usable(Safe(_bundledBold));
            if (bold is not null)
            {
                return bold;
            }
        }

        // The bundled regular faces are returned without the Usable check. For a Sans class face
        // whose family is Other or Calibri, the result is null.
        return style.Family switch
        {
            Family.Times or Family.Cambria => FontCatalog.Bundled("Tinos-Regular"),
            Family.ArialHelvetica => FontCatalog.Bundled("Arimo-Regular"),
            Family.Courier => FontCatalog.Bundled("Cousine-Regular"),
            Family.Georgia => FontCatalog.Bundled("Gelasio-Regular"),
            _ => style.Class switch
            {
                FaceClass.Serif => FontCatalog.Bundled("Tinos-Regular"),
                FaceClass.Mono => FontCatalog.Bundled("Cousine-Regular"),
                _ => null,
            },
        };
    }

    /// <summary>Broad design class of a face.</summary>
    public enum FaceClass { Sans, Serif, Mono }

    /// <summary>Recognised font family; Other when the name matches none.</summary>
    public enum Family { Other, Times, ArialHelvetica, Courier, Georgia, Calibri, Cambria }

    /// <summary>Style read from a PostScript face name.</summary>
    public readonly record struct Style(FaceClass Class, bool Bold, bool Italic, Family Family);

    /// <summary>
    /// Installed face names to try, in order: the italic names for an italic style, then
    /// the bold names for a bold style. A regular style yields no candidates.
    /// </summary>
    public static IReadOnlyList<string> Candidates(Style style)
    {
        var scan = new List<string>();
        if (style.Italic)
        {
            scan.AddRange(Names(style, italic: true));
        }

        if (style.Bold)
        {
            scan.AddRange(Names(style, italic: false));
        }

        return scan;
    }

    private static IEnumerable<string> Names(Style s, bool italic)
    {
        // The italic flag picks between the bold and bold-italic forms only when the style is
        // bold. A non-bold style always gets the italic suffix, because Candidates only asks for a
        // non-bold style's names when it is italic.
        string Suffix(string bold, string boldItalic, string it) =>
            !s.Bold ? it : italic ? boldItalic : bold;

        // The family's own face and its metric-compatible twin, then the
        // faces of the sans/serif/mono class.
        string[] familyOwn = s.Family switch
        {
            Family.Times => ["TimesNewRomanPS-" + Suffix("BoldMT", "BoldItalicMT", "ItalicMT")],
            Family.ArialHelvetica => ["Arial-" + Suffix("BoldMT", "BoldItalicMT", "ItalicMT")],
            Family.Courier => ["CourierNewPS-" + Suffix("BoldMT", "BoldItalicMT", "ItalicMT")],
            Family.Georgia => ["Georgia-" + Suffix("Bold", "BoldItalic", "Italic"),
                               "Gelasio-" + Suffix("Bold", "BoldItalic", "Italic")],
            Family.Calibri => ["Calibri-" + Suffix("Bold", "BoldItalic", "Italic"),
                               "Carlito-" + Suffix("Bold", "BoldItalic", "Italic")],
            Family.Cambria => ["Cambria-" + Suffix("Bold", "BoldItalic", "Italic"),
                               "Caladea-" + Suffix("Bold", "BoldItalic", "Italic")],
            _ => [],
        };

        // The class faces follow the family's own, so for example "Arial-BoldMT" is tried before
        // "LiberationSans-Bold". The Free faces take no hyphen before the suffix, and the DejaVu
        // sans and mono faces use "Oblique".
        string[] classLane = s.Class switch
        {
            FaceClass.Serif => ["LiberationSerif-" + Suffix("Bold", "BoldItalic", "Italic"),
                                "Tinos-" + Suffix("Bold", "BoldItalic", "Italic"),
                                "DejaVuSerif-" + Suffix("Bold", "BoldItalic", "Italic"),
                                "NotoSerif-" + Suffix("Bold", "BoldItalic", "Italic"),
                                "FreeSerif" + Suffix("Bold", "BoldItalic", "Italic")],
            FaceClass.Mono => ["LiberationMono-" + Suffix("Bold", "BoldItalic", "Italic"),
                               "Cousine-" + Suffix("Bold", "BoldItalic", "Italic"),
                               "DejaVuSansMono-" + Suffix("Bold", "BoldOblique", "Oblique"),
                               "NotoSansMono-" + Suffix("Bold", "BoldItalic", "Italic"),
                               "FreeMono" + Suffix("Bold", "BoldOblique", "Oblique")],
            _ => ["LiberationSans-" + Suffix("Bold", "BoldItalic", "Italic"),
                  "Arimo-" + Suffix("Bold", "BoldItalic", "Italic"),
                  "DejaVuSans-" + Suffix("Bold", "BoldOblique", "Oblique"),
                  "NotoSans-" + Suffix("Bold", "BoldItalic", "Italic"),
                  "FreeSans" + Suffix("Bold", "BoldOblique", "Oblique")],
        };

        return familyOwn.Concat(classLane);
    }

    /// <summary>
    /// Classifies a PostScript face name by case-insensitive substring tests on its
    /// family, class, weight and slant.
    /// </summary>
    public static Style StyleOf(string postScriptName)
    {
        string n = postScriptName ?? string.Empty;
        bool Has(string s) => n.Contains(s, StringComparison.OrdinalIgnoreCase);

        // Courier is tested first, so a name containing both "courier" and "times" classifies as
        // Courier.
        Family family = Has("courier") ? Family.Courier
            : Has("times") ? Family.Times
            : Has("arial") || Has("helvetica") ? Family.ArialHelvetica
            : Has("georgia") ? Family.Georgia
            : Has("calibri") ? Family.Calibri
            : Has("cambria") ? Family.Cambria
            : Family.Other;

        // Courier and Consolas carry no "mono" in their names, so they are
        // matched by family or by name here.
        bool monoish = family is Family.Courier || Has("mono") || Has("consol")
            || Has("menlo") || Has("typewriter");
        // Mono wins over serif. The keyword list applies only to Family.Other, so a Calibri name
        // is never serif even if it contains "roman".
        bool serifish = (!monoish && family is Family.Times or Family.Georgia or Family.Cambria) ||
                        (!monoish && family == Family.Other && (Has("serif") && !Has("sans")
                            || Has("garamond") || Has("minion") || Has("roman") || Has("palatino")
                            || Has("baskerville") || Has("bookman") || Has("antiqua") || Has("schoolbook")
                            || Has("bodoni")
                            || Has("didot") || Has("caslon")));
        // "black" and "heavy" count as bold, so weight-named faces get bold candidates and the
        // bold fallback.
        bool bold = Has("bold") || Has("black") || Has("heavy");
        // "Italic"/"Oblique" anywhere, or the PostScript "-It" face suffix.
        int dash = n.LastIndexOf('-');
        // The "-It" check is case-sensitive and covers names such as "MinionPro-BoldIt". It looks
        // only after the last hyphen, so a name with no hyphen needs "italic" or "oblique".
        bool italic = Has("italic") || Has("oblique")
            || (dash >= 0 && n[(dash + 1)..].EndsWith("It", StringComparison.Ordinal));

        return new Style(monoish ? FaceClass.Mono : serifish ? FaceClass.Serif
            : FaceClass.Sans, bold, italic, family);
    }

    private OpenTypeFont? Installed(string postScriptName)
    {
        try
        {
            // A throwing lookup counts as not installed, so one bad candidate doesn't stop the
            // scan.
            return _inner.FindInstalled(postScriptName);
        }
        catch
        {
            return null;
        }
    }

    // Only faces with TrueType outlines whose embedding is allowed are usable.
    private static OpenTypeFont? Usable(OpenTypeFont? font) =>
        font is not null && font.HasTrueTypeOutlines && font.EmbeddingAllowed ? font : null;

    private static OpenTypeFont? Safe(Func<OpenTypeFont?> load)
    {
        try
        {
            return load();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The bundled Noto Sans Bold face, loaded once; null when the asset cannot be loaded.
    /// </summary>
    public static OpenTypeFont? BundledBold() => BundledBoldFace.Value;

    /// <summary>
    /// Lazy caches the result, including a null, so a failed asset load is not retried.
    /// </summary>
    private static readonly Lazy<OpenTypeFont?> BundledBoldFace = new(static () =>
        GALVORIX.Services.Pdf.Fonts.NotoFonts.TryLoad(GALVORIX.Services.Pdf.Fonts.NotoFace.SansBold,
            out byte[] bytes)
            ? OpenTypeFont.Load(bytes)
            : null);
}
