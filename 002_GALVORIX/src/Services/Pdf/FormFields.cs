
namespace GALVORIX.Services.Pdf;

/// <summary>One entry a choice field offers.</summary>
/// <param name="Export">The value written to the file.</param>
/// <param name="Label">What the inspector prints for the entry.</param>
public sealed record FieldOption(string Export, string Label)
{
    /// <summary>A field whose label is exactly its export value.</summary>
    public static FieldOption Bare(string value) => new(value, value);
}

/// <summary>
/// An immutable read of one form field — what the inspector needs to draw it.
/// </summary>
public sealed class FormFieldInfo
{
    /// Qualified (dotted) field name.
    public string Name { get; init; } = string.Empty;

    /// What kind of control to render as.
    public FormFieldKind Kind { get; init; }

    /// The chosen display text.
    public string CurrentText { get; init; } = string.Empty;

    /// The chosen export value.
    public string CurrentExport { get; init; } = string.Empty;

    /// For checkboxes: whether the box is currently checked.
    public bool CurrentChecked { get; init; }

    /// The entries a combo/list offers.
    public IReadOnlyList<FieldOption> Options { get; init; } = Array.Empty<FieldOption>();

    /// A combo field that also accepts free text.
    public bool EditableCombo { get; init; }

    /// A list box that accepts more than one selection.
    public bool MultiSelect { get; init; }

    /// The field's read-only flag.
    public bool ReadOnly { get; init; }
}

/// <summary>
/// What the inspector asks the app to do for one field.
/// </summary>
public sealed class FormFieldEdit
{
    /// <summary>
    /// The qualified name is what ties an edit to its FormFieldInfo.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Kind chooses whether StringValue or BoolValue carries the new value; the other one is
    /// ignored.
    /// </summary>
    public FormFieldKind Kind { get; init; }

    /// For combo / list / plain-text: the new value.
    public string StringValue { get; init; } = string.Empty;

    /// For checkboxes: the new state.
    public bool BoolValue { get; init; }

    /// Whether the edit clears the field's value.
    public bool ClearsValue { get; init; }
}
