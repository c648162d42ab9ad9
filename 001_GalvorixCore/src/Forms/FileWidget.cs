using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Forms;

/// <summary>
/// Keeps the PDF objects themselves, so the widget can be changed where it sits in the file.
/// </summary>
internal sealed class FileWidget
{
    public required int PageIndex { get; init; }
    public required PdfDictionary Dict { get; init; }
    /// <summary>
    /// The page's annotation array entry that holds this widget, kept next to AnnotIndex.
    /// </summary>
    public required PdfItem AnnotsItem { get; init; }
    public required int AnnotIndex { get; init; }
    /// <summary>
    /// Empty when the widget has no name; TakenNames leaves empty names out.
    /// </summary>
    public string FullName { get; init; } = "";
    public required bool IsDetected { get; init; }
    /// <summary>Assigned when the widget is paired with the blank line it sits on;
    /// null until then, and for every widget that was not made for a sidecar.</summary>
    public string? Id { get; set; }
}
