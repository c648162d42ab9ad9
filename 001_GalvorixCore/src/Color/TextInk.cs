using System.Collections.Generic;

namespace Galvorix.Core.Color;

/// <summary>
/// The colours a text box offers, and the checks for a colour keyed in by hand.
/// </summary>
public static class TextInk
{
    /// <summary>True when the hex parses as a colour.</summary>
    public static bool IsValid(string hex) => Rgb24.TryParse(hex, out _);

    /// <summary>The colour in its normalized hex form, or null when the hex is not a colour.</summary>
    public static string Normalize(string hex) => Rgb24.TryParse(hex, out var ink) ? ink.Hex : null;

    /// <summary>The colours a text box offers, each with a name for the picker.</summary>
    public static readonly IReadOnlyList<Swatch> Swatches =
    [
        new("Black", "#000000"),
        new("Dark gray", "#4A4A4A"),
        new("Blue", "#1F4E9E"),
        new("Red", "#C62828"),
        new("Green", "#2E7D32"),
    ];

    /// <summary>A named colour, the name the picker reads and the hex that is stored.</summary>
    public sealed record Swatch(string Name, string Hex);
}
