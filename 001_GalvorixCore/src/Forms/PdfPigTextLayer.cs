using Galvorix.Core.Geometry;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;

namespace Galvorix.Core.Forms;

/// <summary>
/// A read-only text layer built from PdfPig's already-extracted page letters.
/// PdfPig owns the PDF semantics: fonts, encodings, ToUnicode, CMaps, text matrices, and user-space
/// coordinates. This adapter adds the character boxes, the fallback metrics for fonts without a
/// descriptor, and the offset between PdfPig's page space and the page's own MediaBox.
/// </summary>
public static class PdfPigTextLayer
{
    /// <summary>
    /// Glyph-space units per 1000 of the point size, used when a font has no descriptor metrics;
    /// 770 up and -230 down give a cell exactly one point size tall.
    /// </summary>
    public const double FallbackAscent = 770d;
    public const double FallbackDescent = -230d;

    public static ITextLayer FromPage(PdfDocument document, Page page)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(page);

        // Metrics are read once per page so each letter only does a dictionary lookup.
        IReadOnlyDictionary<string, (double Ascent, double Descent)> metrics = DescriptorMetrics(document, page);
        (double DeltaX, double DeltaY) = UserSpaceOffset(document, page);
        var glyphs = new List<TextGlyph>(page.Letters.Count);
        foreach (UglyToad.PdfPig.Content.Letter letter in page.Letters)
        {
            // A letter with no text value has nothing to place or hit-test, so it is dropped
            // rather than kept as an empty glyph.
            if (string.IsNullOrEmpty(letter.Value))
            {
                continue;
            }

            RectD box;
            // The font cell is preferred because its height is uniform across a line; the tight
            // glyph rectangle varies with each letter's shape.
            RectD? exact = CharacterBox(letter, metrics);
            if (exact.HasValue)
            {
                box = exact.Value.Offset(DeltaX, DeltaY);
            }
            else
            {
                // The glyph rectangle is already in PdfPig's page space, so it takes the same
                // offset as the exact box.
                PdfRectangle glyph = letter.GlyphRectangle;
                box = RectD.FromEdges(glyph.Left + DeltaX, glyph.Bottom + DeltaY, glyph.Right + DeltaX, glyph.Top + DeltaY);
            }

            glyphs.Add(new TextGlyph(letter.Value, box, letter.PointSize));
        }

        return new TextLayer(glyphs);
    }

    /// <summary>
    /// A horizontal glyph cell, in PDF user-space coordinates: from the letter's start to its end
    /// on the baseline, and from the font's descent to its ascent scaled by the point size. The
    /// metrics come from <paramref name="metrics"/> by font name, or the fallback ascent and descent
    /// when the font is not listed. Returns null — the caller falls back to the glyph rectangle —
    /// for a non-horizontal glyph or a non-positive or non-finite size.
    /// </summary>
    public static RectD? CharacterBox(UglyToad.PdfPig.Content.Letter letter,
                                      IReadOnlyDictionary<string, (double Ascent, double Descent)> metrics)
    {
        ArgumentNullException.ThrowIfNull(letter);
        ArgumentNullException.ThrowIfNull(metrics);

        double pointSize = letter.PointSize;
        // The negated comparison also rejects NaN, which would pass a plain "pointSize <= 0" test.
        if (letter.TextOrientation != TextOrientation.Horizontal
            || !(pointSize > 0d) || !double.IsFinite(pointSize))
        {
            return null;
        }
        (double ascent, double descent) =
            metrics.TryGetValue(letter.FontName ?? "", out (double Ascent, double Descent) found)
                ? found
                : (FallbackAscent, FallbackDescent);

        double baseline = letter.StartBaseLine.Y;
        // Descriptor metrics are in thousandths of the text size: ascent 718 at 12 pt puts the top
        // 8.616 above the baseline.
        return RectD.FromEdges(letter.StartBaseLine.X, baseline + descent / 1000d * pointSize,
                               letter.EndBaseLine.X, baseline + ascent / 1000d * pointSize);
    }

    /// <summary>
    /// How far the page's own MediaBox — read from the page or inherited from its parents — sits
    /// from the bounds PdfPig reports for it: the lower-left corner of the one minus that of the
    /// other. Zero when no MediaBox can be read or one of its entries is not a number.
    /// </summary>
    public static (double DeltaX, double DeltaY) UserSpaceOffset(PdfDocument document, Page page)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(page);

        // The depth cap stops a cyclic or absurdly deep Parent chain from looping forever.
        int depth = 0;
        for (DictionaryToken? node = page.Dictionary;
             node is not null && depth < 32;
             node = Get(document, node, "Parent") as DictionaryToken, depth++)
        {
            // A node without a usable four-entry MediaBox defers to its parent, as inherited page
            // attributes do.
            if (Get(document, node, "MediaBox") is not ArrayToken boxToken || boxToken.Length != 4)
            {
                continue;
            }

            var box = new double[4];
            for (int index = 0; index < 4; index++)
            {
                if (Deref(document, boxToken[index]) is not NumericToken number)
                {
                    // One non-numeric entry gives no offset at all rather than a partial one.
                    return (0, 0);
                }

                box[index] = number.Double;
            }

            PdfRectangle bounds = page.MediaBox.Bounds;
            // Min of each coordinate pair tolerates boxes written with corners in either order; a
            // MediaBox of [100 100 712 892] against bounds at 0,0 gives (100, 100).
            return (Math.Min(box[0], box[2]) - Math.Min(bounds.Left, bounds.Right),
                    Math.Min(box[1], box[3]) - Math.Min(bounds.Bottom, bounds.Top));
        }

        return (0, 0);
    }

    /// <summary>
    /// The first ascent/descent pair each font declares in its descriptor, positive and negative
    /// respectively, keyed by base font name. Found by walking the font dictionaries of the page's
    /// resources and those of its parents — plus, recursively, those of their XObjects — so a font
    /// named only inside a form XObject is measured exactly as one named directly.
    /// </summary>
    public static IReadOnlyDictionary<string, (double Ascent, double Descent)> DescriptorMetrics(PdfDocument document, Page page)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(page);

        var result = new Dictionary<string, (double Ascent, double Descent)>(StringComparer.Ordinal);
        // Reference equality lets one set track both resources and font dictionaries reached by
        // several routes.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        int depth = 0;
        // Walking up through Parent picks up fonts from inherited Resources as well as the page's
        // own.
        for (DictionaryToken? node = page.Dictionary;
             node is not null && depth < 32;
             node = Get(document, node, "Parent") as DictionaryToken, depth++)
        {
            if (Get(document, node, "Resources") is DictionaryToken resources)
            {
                ReadResources(document, resources, result, seen, 0);
            }
        }

        return result;
    }

    /// <summary>
    /// One resources dictionary's fonts, and those of its XObjects' own resources, recursively.
    /// A font without its own descriptor is measured through its first descendant font.
    /// <paramref name="seen"/> stops a self-referential form XObject rather than overflowing the
    /// stack; <paramref name="depth"/> stops a merely pathological one.
    /// </summary>
    private static void ReadResources(PdfDocument document, DictionaryToken resources,
                                      Dictionary<string, (double Ascent, double Descent)> result,
                                      HashSet<object> seen, int depth)
    {
        // Checking seen before descending means a shared resources dictionary is read only once
        // per page.
        if (depth > 8 || !seen.Add(resources))
        {
            return;
        }

        if (Get(document, resources, "Font") is DictionaryToken fonts)
        {
            foreach (IToken member in fonts.Data.Values)
            {
                // A font dictionary already read is skipped, so its first descriptor values stay
                // in place.
                if (Deref(document, member) is not DictionaryToken font || !seen.Add(font))
                {
                    continue;
                }

                if (Get(document, font, "BaseFont") is not NameToken baseFont)
                {
                    continue;
                }

                DictionaryToken? descriptor = Get(document, font, "FontDescriptor") as DictionaryToken;
                // Composite fonts keep their descriptor on the descendant font, not on the
                // top-level dictionary.
                if (descriptor is null && Get(document, font, "DescendantFonts") is ArrayToken descendants
                    && descendants.Length > 0 && Deref(document, descendants[0]) is DictionaryToken descendant)
                {
                    descriptor = Get(document, descendant, "FontDescriptor") as DictionaryToken;
                }

                if (descriptor is not null)
                {
                    double ascent = Number(document, descriptor, "Ascent") ?? 0d;
                    double descent = Number(document, descriptor, "Descent") ?? 0d;
                    // Both zero means the descriptor gives no usable height, so the fallback is
                    // kept for that font.
                    if (ascent != 0d || descent != 0d)
                    {
                        // TryAdd keeps the first pair for a base font name; signs are normalised
                        // because some files write descent as positive.
                        result.TryAdd(baseFont.Data, (Math.Abs(ascent), -Math.Abs(descent)));
                    }
                }
            }
        }

        if (Get(document, resources, "XObject") is DictionaryToken xObjects)
        {
            foreach (IToken member in xObjects.Data.Values)
            {
                if (Deref(document, member) is StreamToken stream
                    && Get(document, stream.StreamDictionary, "Resources") is DictionaryToken nested)
                {
                    ReadResources(document, nested, result, seen, depth + 1);
                }
            }
        }
    }

    /// <summary>
    /// The value under <paramref name="key"/>, with indirect references resolved; null when the key
    /// is missing or the reference cannot be resolved.
    /// </summary>
    private static IToken? Get(PdfDocument document, DictionaryToken dictionary, string key)
        => dictionary.TryGet(NameToken.Create(key), out IToken? token) ? Deref(document, token!) : null;

    private static double? Number(PdfDocument document, DictionaryToken dictionary, string key)
        => Get(document, dictionary, key) is NumericToken number ? number.Double : null;

    private static IToken? Deref(PdfDocument document, IToken token)
    {
        // Up to 16 hops of chained references are followed; a longer chain returns the reference
        // token itself.
        for (int hop = 0; token is IndirectReferenceToken reference && hop < 16; hop++)
        {
            try
            {
                token = document.Structure.GetObject(reference.Data)?.Data;
            }
            catch
            {
                // A broken object is treated as absent so one bad reference cannot fail the whole
                // page.
                return null;
            }
        }

        return token;
    }
}
