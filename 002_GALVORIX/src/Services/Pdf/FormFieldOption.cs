namespace GALVORIX.Services.Pdf;

/// <summary>
/// One option in a radio / dropdown / listbox field: an opaque export value plus the readable
/// label shown to the user. They differ when a viewer normalises case or a PDF uses a different
/// option name on each kid widget – matching and writes must compare export values (then labels),
/// never assume value == label, or a valid on-state gets dropped as an "unknown" choice.
/// </summary>
public sealed class FormFieldOption
{
    /// <summary>
    /// Builds an option whose label equals its export value; use the object initialiser when a PDF
    /// gives the two separately.
    /// </summary>
    public static FormFieldOption Of(string value) => new() { Export = value, Label = value };

    public string Export { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
}
