namespace Galvorix.Core.Guides;

/// <summary>The kinds of item the guides can be taken from.</summary>
public enum GuideTargetKind
{
    /// <summary>
    /// Items of a kind not listed above take this value.
    /// </summary>
    PlacedText, Stamp, FreeText, Shape, Line, Cover, Widget, Ink, Markup, Other,
}
