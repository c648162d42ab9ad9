using System.Collections.Generic;

namespace Galvorix.Core.Forms;

/// <summary>
/// A layer of placed text glyphs.
/// </summary>
public interface ITextLayer
{
    /// <summary>The glyphs the layer places.</summary>
    IReadOnlyList<TextGlyph> Glyphs { get; }
}
