using System;
using PdfSharp.Fonts;

namespace GALVORIX.Services.Pdf.Fonts;

/// <summary>
/// PDFsharp font resolver backed by the bundled Noto files via <see cref="NotoFonts"/>.
/// Family names passed to <see cref="ResolveTypeface"/> are mapped to a
/// <see cref="NotoFace"/> token; the matching glyph data is then returned by
/// <see cref="GetFont"/>.
/// </summary>
public sealed class BravelyNotoFontResolver : IFontResolver, IFontResolverMarker
{
    /// <summary>
    /// A single shared instance, so the reference check in EnsureRegistered can tell whether it is
    /// still the active resolver.
    /// </summary>
    public static readonly BravelyNotoFontResolver Instance = new();

    private static bool _registered;
    private static readonly object Gate = new();

    private BravelyNotoFontResolver()
    {
    }

    /// <summary>
    /// Installs the resolver as both the primary and fallback PDFsharp font resolver.
    /// Safe to call any number of times: double-checked lock, warns via FontLog if
    /// installation fails or another resolver is active afterwards, and marks
    /// registration done either way.
    /// </summary>
    public static void EnsureRegistered()
    {
        // Unlocked fast path; the second check inside the lock stops two threads from both
        // installing.
        if (_registered)
        {
            return;
        }

        lock (Gate)
        {
            if (_registered)
            {
                return;
            }

            try
            {
                // The fallback is set to the same instance so glyphs the primary cannot resolve
                // still come back as Noto data.
                GlobalFontSettings.FontResolver = Instance;
                GlobalFontSettings.FallbackFontResolver = Instance;
            }
            catch (Exception ex)
            {
                FontLog.Warn(
                    "Could not install the bundled Unicode font resolver (a different resolver may already be installed or a font was already used). Verifying the active resolver.",
                    ex);
            }

            if (!ReferenceEquals(GlobalFontSettings.FontResolver, Instance))
            {
                FontLog.Warn(
                    "The active PdfSharp font resolver is NOT the bundled Unicode resolver after registration; non-Latin text may not embed.");
            }

            // Set even after a failure, so the warning is logged once and installation is not
            // retried on every call.
            _registered = true;
        }
    }

    /// <summary>
    /// Maps the family names back to a <see cref="NotoFace"/>. "GALVORIX Sans" depends on the
    /// caller's bold flag; the script families pick their single weight-agnostic face.
    /// </summary>
    private static NotoFace MapFamily(string familyName, bool bold) => familyName switch
    {
        "GALVORIX Sans" => bold ? NotoFace.SansBold : NotoFace.SansRegular,
        "GALVORIX CJK" => NotoFace.Cjk,
        "GALVORIX Arabic" => NotoFace.Arabic,
        "GALVORIX Hebrew" => NotoFace.Hebrew,
        "GALVORIX Devanagari" => NotoFace.Devanagari,
        // Unknown family: use the default Latin face rather than throwing.
        _ => bold ? NotoFace.SansBold : NotoFace.SansRegular,
    };

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var face = MapFamily(familyName, bold);
        // The enum name is the face token, so GetFont can parse it straight back with
        // Enum.TryParse.
        return new FontResolverInfo(face.ToString());
    }

    public byte[]? GetFont(string faceName)
    {
        if (Enum.TryParse(faceName, out NotoFace face) && NotoFonts.TryLoad(face, out var bytes))
        {
            return bytes;
        }

        // Unknown token or a face that failed to load: degrade to Latin Regular.
        return NotoFonts.TryLoad(NotoFace.SansRegular, out var fallback) ? fallback : null;
    }
}
