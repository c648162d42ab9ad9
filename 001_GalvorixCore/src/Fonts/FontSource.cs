using System.Collections.Concurrent;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Fonts;

/// <summary>Where fonts come from.</summary>
public interface IFontSource
{
    /// <summary>A font from the user's font library, by PostScript name.</summary>
    OpenTypeFont FindInstalled(string postScriptName);

    /// <summary>Faces consulted for glyphs the text face cannot draw.</summary>
    IReadOnlyList<OpenTypeFont> ScriptFallbacks { get; }
}

/// <summary>The source for rendering and saving: nothing from the machine leaks.</summary>
public sealed class BundledOnlyFontSource : IFontSource
{
    public static readonly BundledOnlyFontSource Instance = new();

    /// <summary>
    /// Never finds an installed font, so only bundled faces are drawn.
    /// </summary>
    public OpenTypeFont FindInstalled(string postScriptName) => null;
    /// <summary>
    /// Empty, so faces drawn through this source get no script fallbacks.
    /// </summary>
    public IReadOnlyList<OpenTypeFont> ScriptFallbacks { get; } = [];
}
