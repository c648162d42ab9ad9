using Galvorix.Core.Geometry;

namespace Galvorix.Core.Forms;

/// <summary>
/// One detected text field of the editor's model: the page it sits on, its id, its AcroForm
/// name, its rectangle in PDF space, its value and its display format. Edits return new
/// instances (<see cref="DetectedFieldEdits"/>), so an unchanged field keeps its reference.
/// </summary>
public sealed record DetectedField
{
    public int PageIndex { get; init; }
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public RectD Rect { get; init; }
    public string Value { get; init; } = "";
    public TextFieldFormat Format { get; init; } = new();

    /// <summary>
    /// A new field as detection places it: empty, with the detected format for its height and
    /// the id the reader will give it back once it is written (its name is unique, so occurrence 1).
    /// </summary>
    public static DetectedField Create(int pageIndex, RectD rect, string name) => new()
    {
        PageIndex = pageIndex,
        Id = Ids.For(name, 1),
        Name = name,
        Rect = rect,
        Format = TextFieldFormat.ForDetectedField(rect.Height),
    };

    /// <summary>The same field moved or resized.</summary>
    public DetectedField WithRect(RectD rect) => this with { Rect = rect };

    /// <summary>The same field holding another value.</summary>
    public DetectedField WithValue(string value) => this with { Value = value };

    /// <summary>Deterministic field ids: the AcroForm full name and its occurrence in page order.</summary>
    public static class Ids
    {
        public static string For(string fullName, int occurrence) => $"{fullName}#{occurrence}";
    }
}
