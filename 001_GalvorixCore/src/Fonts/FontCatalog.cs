using System.Buffers.Binary;
using System.Collections.Concurrent;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Fonts;

/// <summary>An installed font, resolved from the stored name.</summary>
public sealed class FontFace
{
    internal FontFace(string storedName, string title, bool isSystem, bool isAlias,
        OpenTypeFont drawing, VerticalMetrics metrics, IReadOnlyList<OpenTypeFont> fallbacks, bool isResolved = true)
    {
        this.IsResolved = isResolved;
        StoredName = storedName;
        Title = title;
        IsSystem = isSystem;
        IsAlias = isAlias;
        Drawing = drawing;
        Metrics = metrics;
        Fallbacks = fallbacks;
    }

    /// <summary>The name documents store for this face.</summary>
    public string StoredName { get; }

    /// <summary>
    /// The stored name, or empty for the system face.
    /// </summary>
    public string StyleName => IsSystem ? "" : StoredName;

    /// <summary>What the font menu shows.</summary>
    public string Title { get; }

    public bool IsSystem { get; }

    /// <summary>True for a generic face without its own instance.</summary>
    public bool IsAlias { get; }

    /// <summary>False for a face built only for measurement.</summary>
    /// <remarks>
    /// It still supplies metrics and glyph coverage. Generating a new embedded
    /// font must use a resolved face instead.
    /// </remarks>
    public bool IsResolved { get; }

    /// <summary>The glyph source for rendering, and for embedding on save.</summary>
    public OpenTypeFont Drawing { get; }

    /// <summary>What the layout engine measures.</summary>
    public VerticalMetrics Metrics { get; }

    /// <summary>Faces consulted when the text face cannot draw a glyph.</summary>
    public IReadOnlyList<OpenTypeFont> Fallbacks { get; }

    public override string ToString() => $"{Title} ({StoredName})";
}

/// <summary>
/// Resolves a stored font name to a face and its fallbacks.
/// </summary>
public sealed class FontCatalog
{
    private readonly IFontSource _source;

    // Name lookups probe the font source, and that costs; misses are cached too.
    private readonly ConcurrentDictionary<string, FontFace> _resolved =
        new(StringComparer.Ordinal);

    public FontCatalog(IFontSource source)
    {
        _source = source;

        var notoSans = Bundled("NotoSans-Regular");
        // The system face has no file of its own. Noto Sans draws it, and it takes the first
        // MacFaces entry's metrics.
        System = new FontFace(".AppleSystemUIFont", "System",
            isSystem: true, isAlias: true, drawing: notoSans, metrics: MacFaces.All[0].Metrics, source.ScriptFallbacks);
    }

    /// <summary>The system UI alias, rendered in Noto Sans.</summary>
    public FontFace System { get; }

    /// <summary>The faces the font menu offers: System first, then the catalog.</summary>
    public IReadOnlyList<FontFace> MenuFaces
    {
        get
        {
            var faces = new List<FontFace> { System };
            // The first MacFaces entry is skipped because System already stands for it. Names that
            // fail to resolve are left off the menu.
            foreach (var mac in MacFaces.All.Skip(1))
            {
                var face = Resolve(mac.StoredName);
                if (face is not null) faces.Add(face);
            }
            return faces;
        }
    }

    /// <summary>
    /// Resolves a stored name.
    /// </summary>
    public FontFace Resolve(string name)
    {
        // The system name bypasses the cache and always returns the same instance.
        if (MacFaces.IsSystemName(name)) return System;
        // A null result is cached too, so an unresolvable name is not looked up again for the life
        // of this catalog. A font installed later is not seen.
        return _resolved.GetOrAdd(name, ResolveUncached);
    }

    /// <summary>
    /// A face for measurement only: <see cref="FontFace.Metrics"/> and glyph coverage.
    /// </summary>
    /// <remarks>
    /// When the name does not resolve, a known name gets its own metrics with the
    /// system face's glyphs, marked unresolved; an unknown one gets the system face.
    /// </remarks>
    public FontFace MetricsFace(string name)
    {
        if (Resolve(name) is { } resolved) return resolved;
        if (MacFaces.ByStoredName(name) is not {} mac) return System;

        // A new, uncached face is built on each call.
        return new(mac.StoredName, mac.Title,
            isSystem: false, isAlias: false, drawing: System.Drawing,
            metrics: mac.Metrics, fallbacks: System.Fallbacks, isResolved: false);
    }

    /// <summary>Resolves a stored font name, or the system face when the name is unknown.</summary>
    public FontFace ResolveOrSystem(string name) => Resolve(name) ?? System;

    private FontFace ResolveUncached(string name)
    {
        var mac = MacFaces.ByStoredName(name);
        // Fallbacks are built for every name, even one that will resolve to null.
        var fallbacks = FallbacksFor();

        OpenTypeFont installed = null;
        // Any exception, whatever its type, counts as not installed.
        try { installed = _source.FindInstalled(name); }
        catch
        {
            // A face that fails to load counts as not installed.
        }

        if (installed is not null)
        {
            // Only TrueType faces that allow embedding can be saved.
            if (!installed.HasTrueTypeOutlines || !installed.EmbeddingAllowed)
                installed = null;
        }

        if (mac is not null)
        {
            // The named face is drawn when it is installed.
            if (installed is not null)
                return new FontFace(mac.StoredName, mac.Title, false, false, installed, mac.Metrics, fallbacks);

            // Otherwise its bundled stand-in draws, with the named face's metrics.
            if (mac.Alias is not null)
                return new FontFace(mac.StoredName, mac.Title,
                    false, true, Bundled(mac.Alias), mac.Metrics, fallbacks);

            return null; // no plausible face to honor the name with
        }

        // An unknown name takes its metrics from the installed font itself, and its title is the
        // name as stored.
        return installed is not null
            ? new FontFace(name, name, false, false, installed, VerticalMetrics.Of(installed), fallbacks)
            : null;
    }

    private IReadOnlyList<OpenTypeFont> FallbacksFor()
    {
        // Noto Sans always comes first, ahead of any script fallbacks from the source.
        var fallbacks = new List<OpenTypeFont> { Bundled("NotoSans-Regular") };
        fallbacks.AddRange(_source.ScriptFallbacks);
        return fallbacks;
    }

    /// <summary>Bundled faces by name, parsed once.</summary>
    private static readonly ConcurrentDictionary<string, OpenTypeFont> BundledCache = new(StringComparer.Ordinal);

    /// <summary>The catalog backed by the app's bundled fonts only — renders without the host's font store.</summary>
    public static FontCatalog BundledOnly { get; } = new(BundledOnlyFontSource.Instance);

    /// <summary>Loads a bundled face by name.</summary>
    public static OpenTypeFont Bundled(string name) => BundledCache.GetOrAdd(name, static n =>
    {
        // The resource name is built from the face name. A missing resource throws, and GetOrAdd
        // does not cache the failure, so the next call throws again.
        using var stream = typeof(FontCatalog).Assembly.GetManifestResourceStream("Galvorix.Core.Fonts." + n + ".ttf")
            ?? throw new InvalidOperationException($"The bundled font {n} is missing.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The bytes are copied out so the stream can be disposed.
        return OpenTypeFont.Load(memory.ToArray());
    });

    /// <summary>The bytes of a bundled file, for embedding on save.</summary>
    public static byte[] BundledBytes(string name) => Bundled(name).Data.ToArray();
}
