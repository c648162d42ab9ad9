using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using PdfSharp.Pdf;

namespace Galvorix.Core.Forms;

/// <summary>
/// A field widget as read from the file, one per annotation.
/// </summary>
public sealed record FormWidget
{
    public required int PageIndex { get; init; }
    /// <summary>
    /// Position in the page's annotation array, so two widgets on one page can be told apart.
    /// </summary>
    public required int AnnotIndex { get; init; }
    public required RectD Rect { get; init; }   // MediaBox space

    /// <summary>
    /// True for an GALVORIX detected-field widget: managed by a sidecar anchored on
    /// the page's painted blank line. The remaining fields are the document's own.
    /// </summary>
    public required bool IsDetected { get; init; }
    /// <summary>
    /// The id of the detected field this widget belongs to, when it has one.
    /// </summary>
    public string? DetectedFieldId { get; init; }

    /// <summary>The (possibly hierarchical) fully-qualified name — /T values joined.</summary>
    public string FullName { get; init; } = "";
    /// <summary>
    /// An empty string when the type could not be read.
    /// </summary>
    public string FieldType { get; init; } = "";            // Tx | Ch | Btn | Sig, best-effort

    public string Value { get; init; } = "";
    /// <summary>
    /// Used with FieldType to decide whether the widget takes an in-place editor.
    /// </summary>
    public TextFieldFormat Format { get; init; } = new();

    /// <summary>Widget background for rendering (/MK /BG); null → white.</summary>
    public Rgb24? Background { get; init; }

    /// <summary>Editable in place on the rendered page: one-line text, dropdown.
    /// Everything else keeps its place in the file and is edited from the Fields
    /// panel instead of being drawn a second time at a size nobody asked for.</summary>
    public bool TakesInPlaceEditor => FieldTextLayout.TakesInPlaceEditor(FieldType, Format);
}
