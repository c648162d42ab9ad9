using System.Collections.Generic;

namespace Galvorix.Core.Fonts;

/// <summary>
/// Where the fonts a document asks for are read from, behind a handle so tests can supply their own.
/// </summary>
public interface IFontSource
{
    /// <summary>One installed font by its PostScript name.</summary>
    OpenTypeFont FindInstalled(string postScriptName);

    /// <summary>The fallback fonts for characters a run's own font does not cover.</summary>
    IReadOnlyList<OpenTypeFont> ScriptFallbacks { get; }
}
