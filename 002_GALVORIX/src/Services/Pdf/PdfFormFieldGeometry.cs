using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace GALVORIX.Services.Pdf;

/// <summary>Where a widget's read-only state is known from, apart from its field's /Ff flag.</summary>
public enum PdfFormFieldReadOnlySource
{
    /// <summary>Nothing beyond the field flags says the widget is read-only.</summary>
    Unknown,
    /// <summary>The widget is locked or read-only as an annotation, or the document is certified
    /// with no changes allowed.</summary>
    KnownReadOnly,
}

/// <summary>Reads of a form widget's placement and locks that the field dictionary alone doesn't carry.</summary>
public static class PdfFormFieldGeometry
{
    // Annotation flags (PDF 32000 table 165): ReadOnly is bit 7, Locked bit 8.
    private const int AnnotationReadOnly = 1 << 6;
    private const int AnnotationLocked = 1 << 7;

    public static PdfFormFieldReadOnlySource ReadReadOnlyHint(PdfDocument? document, PdfDictionary widget)
    {
        int flags = widget.Elements["/F"] is PdfInteger f ? f.Value : 0;
        if ((flags & (AnnotationReadOnly | AnnotationLocked)) != 0) return PdfFormFieldReadOnlySource.KnownReadOnly;
        return IsCertifiedNoChanges(document) ? PdfFormFieldReadOnlySource.KnownReadOnly : PdfFormFieldReadOnlySource.Unknown;
    }

    // A DocMDP certification with /P 1 allows no changes at all, form filling included.
    private static bool IsCertifiedNoChanges(PdfDocument? document)
    {
        if (Resolve(document?.Internals.Catalog.Elements["/Perms"]) is not PdfDictionary perms
            || Resolve(perms.Elements["/DocMDP"]) is not PdfDictionary signature
            || Resolve(signature.Elements["/Reference"]) is not PdfArray references)
            return false;
        foreach (var item in references.Elements)
        {
            if (Resolve(item) is PdfDictionary reference
                && Resolve(reference.Elements["/TransformParams"]) is PdfDictionary parameters
                && parameters.Elements["/P"] is PdfInteger p && p.Value == 1)
                return true;
        }
        return false;
    }

    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;
}
