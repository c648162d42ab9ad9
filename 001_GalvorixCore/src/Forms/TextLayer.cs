using Galvorix.Core.Geometry;

namespace Galvorix.Core.Forms;

/// <summary>
/// A character on a page and the rectangle it was drawn in, in PDF default-user
/// space.
/// </summary>
public readonly record struct TextGlyph(string Text, RectD Box, double FontSize);

/// <summary>The text against which find-on-page runs.</summary>
/// <remarks>
/// Glyphs are in storage order. On scans and illustrated pages that order is
/// not reading order.
/// </remarks>
public sealed class TextLayer : ITextLayer
{
    public TextLayer(IEnumerable<TextGlyph> glyphs)
    {
        ArgumentNullException.ThrowIfNull(glyphs);
        // The glyphs are copied once here, so a lazy or changing source is read a single time.
        Glyphs = glyphs.ToList();
    }

    /// <summary>
    /// A shared layer with no glyphs, so every query on it returns no lines.
    /// </summary>
    public static readonly TextLayer Empty = new([]);

    public IReadOnlyList<TextGlyph> Glyphs { get; }
}
