// Stands in for the maker offers library's OfferTheme: the commerce colours of an app.
namespace BravelyAccount.Offer;

public enum OfferInkRole
{
    Primary,
    Secondary,
}

public sealed class OfferTheme
{
    private OfferTheme(string appSlug, string accent, string accentStrong, string cyan, string inkLight, string inkDark)
    {
        AppSlug = appSlug;
        Accent = accent;
        AccentStrong = accentStrong;
        Cyan = cyan;
        _inkLight = inkLight;
        _inkDark = inkDark;
    }

    private readonly string _inkLight;
    private readonly string _inkDark;

    /// <summary>The theme for an app slug; every app here uses the yellow commerce theme.</summary>
    public static OfferTheme For(string appSlug)
        => new(appSlug ?? string.Empty, "#FFD60A", "#FFB800", "#38D9F5", "#6F5A00", "#FFD60A");

    public string AppSlug { get; }
    public string Accent { get; }
    public string AccentStrong { get; }
    public string Cyan { get; }

    /// <summary>The stroke colour for an ink role: the accent where it reads, a darker ink on light backgrounds.</summary>
    public string Stroke(OfferInkRole role, bool isLight) => role switch
    {
        OfferInkRole.Primary => isLight ? _inkLight : _inkDark,
        _ => isLight ? "rgba(0, 0, 0, 0.18)" : "rgba(255, 255, 255, 0.22)",
    };
}
