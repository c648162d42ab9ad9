using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Galvorix.Core.Fonts;

namespace GALVORIX.Services.Pdf;

/// <summary>Fonts for placed text: the installed font families plus bundled Noto faces for
/// scripts they may lack.</summary>
/// <remarks>
/// <see cref="PlacedTextFonts.FontDirectories"/> lists the system font directories first and
/// the per-user ones after them. The bundled script faces are handed to the source as
/// fallbacks.
/// </remarks>
public static class PlacedTextFonts
{
    private static FontCatalog _catalog;
    private static FontDirectorySource _source;
    private static FontCatalog _markCatalog;
    private static readonly object Gate = new();
    private static readonly Dictionary<OpenTypeFont, SKTypeface> Typefaces =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>The directories the font library reads, in source order.</summary>
    public static IReadOnlyList<string> FontDirectories()
    {
        var dirs = new List<string> { "/usr/share/fonts", "/usr/local/share/fonts" };
        try
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Font directories are taken from XDG_DATA_HOME, falling back to ~/.local/share when
            // it is unset, followed by the legacy ~/.fonts directory.
            string xdgData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrWhiteSpace(xdgData) && !string.IsNullOrEmpty(home))
            {
                xdgData = Path.Combine(home, ".local", "share");
            }
            if (!string.IsNullOrWhiteSpace(xdgData))
            {
                dirs.Add(Path.Combine(xdgData, "fonts"));
            }
            if (!string.IsNullOrEmpty(home))
            {
                dirs.Add(Path.Combine(home, ".fonts"));
            }
        }
        catch
        {
            // Best-effort only.
        }
        return dirs;
    }

    /// <summary>The shared catalog, created on first use.</summary>
    public static FontCatalog Catalog
    {
        get
        {
            lock (Gate)
            {
                if (_catalog != null)
                {
                    return _catalog;
                }
                // The bundled fallbacks are passed as a delegate, so they load only when the
                // source first asks for them.
                _source = new FontDirectorySource(FontDirectories(), null, LoadScriptFallbacks);
                _catalog = new FontCatalog(_source);
                return _catalog;
            }
        }
    }

    /// <summary>Catalog for drawn marks, built over the shared source through
    /// <see cref="CoveredFaceSource"/>.</summary>
    public static FontCatalog MarkCatalog
    {
        get
        {
            lock (Gate)
            {
                if (_markCatalog != null)
                {
                    return _markCatalog;
                }
                // Reading Catalog re-enters the same lock, which is allowed because C# locks are
                // re-entrant.
                FontCatalog unusedWarmup = Catalog; // ensure _source exists
                _markCatalog = new FontCatalog(new CoveredFaceSource(_source, null));
                return _markCatalog;
            }
        }
    }

    /// <summary>Loads the catalog's menu faces on a background thread; a failure is
    /// logged.</summary>
    public static Task WarmUpAsync() => Task.Run(() =>
    {
        try
        {
            // Reading MenuFaces forces the catalog to scan the font directories now, on this
            // background thread.
            _ = Catalog.MenuFaces;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("placed-text",
                "Warming the font catalog failed; the bundled faces still work.", ex);
        }
    });

    /// <summary>An SKTypeface for a face's bytes, cached per face instance. Null when the face
    /// can't be loaded. In a collection the face is picked by PostScript name, else face 0.</summary>
    public static SKTypeface Typeface(OpenTypeFont font)
    {
        lock (Gate)
        {
            // Failures are cached as null too, so a broken face is not retried or logged again.
            if (Typefaces.TryGetValue(font, out SKTypeface cached))
            {
                return cached;
            }
            SKTypeface typeface = null;
            try
            {
                // The face data is copied to an array because the name lookup and SKData both need
                // a byte array.
                byte[] bytes = font.Data.ToArray();
                int index = 0;
                IReadOnlyList<string> names = OpenTypeFont.PostScriptNames(bytes);
                // A PostScript name match is only attempted when the file holds more than one
                // face; with no match, face 0 is used.
                if (names.Count > 1)
                {
                    int match = -1;
                    for (int i = 0; i < names.Count; i++)
                    {
                        if (string.Equals(names[i], font.PostScriptName, StringComparison.Ordinal))
                        {
                            match = i;
                            break;
                        }
                    }
                    index = Math.Max(0, match);
                }
                using SKData data = SKData.CreateCopy(bytes);
                typeface = SKTypeface.FromData(data, index);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("placed-text",
                    "A font could not be opened for drawing (" + font.PostScriptName + ").", ex);
            }
            Typefaces[font] = typeface;
            return typeface;
        }
    }

    /// <summary>Loads the bundled script faces from the embedded resources. Missing or
    /// broken ones are skipped.</summary>
    private static IReadOnlyList<OpenTypeFont> LoadScriptFallbacks()
    {
        var fonts = new List<OpenTypeFont>();
        System.Reflection.Assembly assembly = typeof(PlacedTextFonts).Assembly;
        foreach (string resource in ScriptResources)
        {
            try
            {
                using Stream stream = assembly.GetManifestResourceStream(resource);
                if (stream == null)
                {
                    continue;
                }
                // The resource stream is copied to memory so the font holds its own bytes after
                // the stream is disposed.
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                fonts.Add(OpenTypeFont.Load(copy.ToArray(), null));
            }
            catch
            {
                // One malformed face does not remove the others.
            }
        }
        return fonts;
    }

    /// <summary>Embedded faces for scripts the installed families often lack.</summary>
    private static readonly string[] ScriptResources =
    [
        "GALVORIX.Fonts.NotoSansSC-Regular.ttf",
        "GALVORIX.Fonts.NotoSansArabic-Regular.ttf",
        "GALVORIX.Fonts.NotoSansHebrew-Regular.ttf",
        "GALVORIX.Fonts.NotoSansDevanagari-Regular.ttf",
    ];
}
