using PdfSharp.Pdf;

namespace Galvorix.Core.Marks;

/// <summary>A mark read from a page's /Annots, with the dictionary it came from and its place in the array.</summary>
internal sealed class FileMark
{
    /// <summary>
    /// The dictionary and the item as it sits in /Annots, which may be a reference, together with
    /// its index, let a writer find and replace this exact entry.
    /// </summary>
    public required PdfDictionary Dict { get; init; }
    public required PdfItem AnnotsItem { get; init; }
    public required int AnnotIndex { get; init; }
    public required Mark Model { get; init; }
}
