using System;
using System.Collections.Concurrent;
using System.IO;
using PdfSharp.Fonts;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// PdfSharp font resolver backed by Noto faces compiled into this assembly as
/// embedded resources — fonts/Noto/*.ttf in GALVORIX.Resources.
/// It resolves family+bold to an embedded face, so exports can carry correct Latin-2, Cyrillic,
/// Greek, and CJK glyphs on every machine, including fresh installs, without the user's OS fonts.
/// </summary>
public sealed class BravelyNotoFontResolver : IFontResolver
{
    /// <summary>
    /// A single shared instance is what Install registers globally, which keeps one font cache per
    /// process.
    /// </summary>
    public static readonly BravelyNotoFontResolver Instance = new();

    // Public family names the app asks for.
    public const string SansFamily           = "GALVORIX Sans";            // Latin/Cyrillic/Greek
    public const string CjkFamily            = "GALVORIX CJK";             // Chinese/Japanese/Korean
    public const string ArabicFamily         = "GALVORIX Arabic";          // Arabic
    public const string HebrewFamily         = "GALVORIX Hebrew";          // Hebrew
    public const string DevanagariFamily     = "GALVORIX Devanagari";      // Devanagari

    // Currently bundled distinct faces.
    private const string FaceSansRegular     = "noto-sans-regular";
    private const string FaceSansBold        = "noto-sans-bold";
    private const string FaceCjk             = "noto-cjk";
    private const string FaceArabic          = "noto-arabic";
    private const string FaceHebrew          = "noto-hebrew";
    private const string FaceDevanagari      = "noto-devanagari";

    /// <summary>
    /// Read once outside the lock as a fast path; the check is repeated inside the lock so two
    /// threads cannot both register.
    /// </summary>
    private static bool _installed;
    private static readonly object InstallLock = new();

    // Embedded-resource layout: <rootnamespace>.<logical name>
    private const string ResourcePrefix = "GALVORIX.Resources.Fonts.Noto.";

    /// <summary>
    /// Any face name not listed here loads the regular sans file, so an unexpected face still gets
    /// font bytes.
    /// </summary>
    private static string ResourceLeaf(string face) => face switch {
        FaceSansRegular => "NotoSans-Regular.ttf",
        FaceSansBold    => "NotoSans-Bold.ttf",
        FaceCjk         => "NotoSansSC-Regular.ttf",
        FaceArabic      => "NotoSansArabic-Regular.ttf",
        FaceHebrew      => "NotoSansHebrew-Regular.ttf",
        FaceDevanagari  => "NotoSansDevanagari-Regular.ttf",
        _               => "NotoSans-Regular.ttf"
    };

    /// <summary>
    /// Ordinal comparison means face names must match exactly, including case.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _cache = new(StringComparer.Ordinal);
    private readonly Func<string, byte[]> _loadLeaf;

    private BravelyNotoFontResolver(Func<string, byte[]>? loadLeaf = null) {
        // Without a loader, faces come from the assembly's embedded resources.
        _loadLeaf = loadLeaf ?? LoadEmbedded;
    }

    /// <summary>Test/CLI seam: build a resolver that doesn't touch process resources.</summary>
    public static BravelyNotoFontResolver ForBytes(Func<string, byte[]> loadLeaf) => new(loadLeaf);

    /// <summary>Logical leaf name for a face (mirrors the bundled Noto files).</summary>
    public static string LeafForFace(string face) => ResourceLeaf(face);

    /// <summary>Which Noto face the resolver picks for a family+bold combo.</summary>
    public static string FaceForFamily(string family, bool bold) => family switch {
        // CJK ignores bold (Noto CJK Regular only).
        CjkFamily           => FaceCjk,
        ArabicFamily        => FaceArabic,
        HebrewFamily        => FaceHebrew,
        // Indic scripts ignore bold (Noto Devanagari Regular only).
        DevanagariFamily    => FaceDevanagari,
        SansFamily          => bold ? FaceSansBold : FaceSansRegular,
        // Unknown families use the shared sans.
        _                   => bold ? FaceSansBold : FaceSansRegular
    };

    /// <summary>Register as PdfSharp's global font resolver (idempotent).</summary>
    public static void Install() {
        if (_installed) return;
        lock (InstallLock) {
            if (_installed) return;
            try {
                // An existing resolver of this type is left in place, so a resolver made with
                // ForBytes is not overwritten by Instance.
                if (GlobalFontSettings.FontResolver is not BravelyNotoFontResolver)
                    GlobalFontSettings.FontResolver = Instance;
            }
            catch {
                // Best-effort: when the resolver can't be set, keep the existing one.
            }
            // Set even when assignment threw, so a failed install is not retried.
            _installed = true;
        }
    }

    /// <summary>
    /// Lookup is exact and case-sensitive, so a family differing only in case falls to the sans
    /// fallback.
    /// </summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) {
        // Unknown families fall back to the Latin sans fallback;
        // italics are not bundled, so they resolve to the matching upright weight.
        string face = familyName switch {
            CjkFamily        => FaceCjk,
            ArabicFamily     => FaceArabic,
            HebrewFamily     => FaceHebrew,
            DevanagariFamily => FaceDevanagari,
            SansFamily       => isBold ? FaceSansBold : FaceSansRegular,
            _                => isBold ? FaceSansBold : FaceSansRegular
        };
        // Italic is never passed on, so no simulated slant is requested either.
        return new FontResolverInfo(face);
    }

    public byte[] GetFont(string faceName) =>
        // Cache key is the logical face name (noto-sans-regular, …); loaded once per process.
        _cache.GetOrAdd(faceName, key => _loadLeaf(ResourceLeaf(key)));

    private static byte[] LoadEmbedded(string leaf) {
        var asm = typeof(BravelyNotoFontResolver).Assembly;
        // A missing resource throws, naming the leaf file so the absent embedded font can be
        // identified.
        using var stream = asm.GetManifestResourceStream(ResourcePrefix + leaf)
            ?? throw new FileNotFoundException($"Bundled Noto face '{leaf}' was not embedded in the assembly.");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
