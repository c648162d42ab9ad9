using System;
using System.Collections.Generic;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Forms;

/// <summary>
/// The PDF-reading halves of field detection: reading a page's occupied rectangles,
/// its effective rotation, and the names already taken on it.
/// <para>
/// The decisions themselves are made by <see cref="FieldDetector"/>; everything here only
/// reads the boxes and names it needs.
/// </para>
/// </summary>
public static class FieldDetectionPdf
{
    /// <summary>
    /// Box size of a /Text (sticky note) annotation's icon. It is fixed, not measured: the
    /// icon is what appears on the page.
    /// </summary>
    public const double NoteIconSize = 24.0;

    /// <summary>
    /// The occupied boxes of a page — what detection must neither cover nor duplicate.
    /// </summary>
    public static IReadOnlyList<RectD> OccupiedRects(PdfPage page, Func<PdfDictionary, bool>? skip = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        var rects = new List<RectD>();
        var annots = PlacedTextReader.Annots(page);
        if (annots == null) return rects;
        foreach (var item in annots.Elements)
        {
            var a = PlacedTextReader.Resolve(item);
            if (a == null) continue;
            // Annotations the caller skips are not counted as claims on the page.
            if (skip != null && skip(a)) continue;
            // Annotations with no readable /Rect claim nothing.
            var r = Bounds(a);
            if (r is not { } rect) continue;
            // A star shape records whether it is filled in its own key; everything
            // else is filled when it has an interior colour.
            var shape = PdfTextString.Read(a.Elements["/BravelyShape"]);
            // Only the literal "1" means a filled star; any other value or a missing key counts as
            // unfilled.
            bool interiorColour = shape == "star"
                ? PdfTextString.Read(a.Elements["/BravelyShapeFilled"]) == "1"
                : HasInteriorColour(a);
            // FieldDetector decides which subtypes and shapes block detection; this method only
            // gathers what it needs.
            if (FieldDetector.IsOccupying(SubtypeOf(a),
                    shape,
                    interiorColour,
                    TextBorderSquares.IsSquare(a)))
                rects.Add(rect);
        }
        return rects;
    }

    /// <summary>
    /// The <c>/Rect</c> of one annotation, widened to its icon box for a <c>/Text</c> note.
    /// <para>
    /// A <c>/Text</c> annotation's <c>/Rect</c> is its anchor point, with the icon hanging
    /// below-right of its top-left corner, so the box is taken as the icon's square.
    /// </para>
    /// </summary>
    public static RectD? Bounds(PdfDictionary annot)
    {
        ArgumentNullException.ThrowIfNull(annot);
        if (PlacedTextReader.ReadRect(annot) is not { } raw) return null;
        // Example: an anchor at MinX 100, MaxY 700 gives the box (100, 676, 24, 24), hanging below
        // the anchor.
        return SubtypeOf(annot) == "Text"
            ? new RectD(raw.MinX, raw.MaxY - NoteIconSize, NoteIconSize, NoteIconSize)
            : raw;
    }

    /// <summary>Every form-field name in use: existing fields anywhere, plus a proposed model.</summary>
    /// <param name="model">When given, detected widgets already in the document are skipped,
    /// since the model is about to replace them, and the model's own names are added.</param>
    public static IReadOnlyCollection<string> TakenNames(
        PdfDocument document, IEnumerable<DetectedField>? model = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var taken = new HashSet<string>(StringComparer.Ordinal);
        // With a model, the document's own detected widgets are left out so their names don't
        // collide with the replacements.
        Func<PdfDictionary, bool>? skip = model == null ? null
            : DetectedFieldReader.IsDetectedWidget;
        foreach (var page in document.Pages)
            AddNames(page, taken, skip);
        if (model != null)
            foreach (var field in model)
                if (!string.IsNullOrEmpty(field.Name)) taken.Add(field.Name);
        return taken;
    }

    /// <summary>The same, for a single page.</summary>
    public static IReadOnlyCollection<string> TakenNames(PdfPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        var taken = new HashSet<string>(StringComparer.Ordinal);
        AddNames(page, taken, null);
        return taken;
    }

    /// <summary>
    /// The qualified name of an annotation — the /T values up its /Parent chain, joined
    /// with dots, outermost first. Null when no node in the chain has a /T.
    /// </summary>
    public static string? QualifiedName(PdfDictionary annot)
    {
        ArgumentNullException.ThrowIfNull(annot);
        var parts = new List<string>();
        PdfDictionary? node = annot;
        // The 32-hop limit stops a /Parent cycle from looping forever; a deeper chain is cut
        // short.
        for (int hops = 0; node != null && hops < 32;
             node = PlacedTextReader.Resolve(node.Elements["/Parent"]), hops++)
        {
            var t = PdfTextString.Read(node.Elements["/T"]);
            // /T is optional on a field node; a node without one adds no segment.
            if (t is { Length: > 0 }) parts.Add(t);
        }
        if (parts.Count == 0) return null;
        // The walk collects names innermost first, so reversing puts the outermost first:
        // "form.address.city".
        parts.Reverse();
        return string.Join(".", parts);
    }

    /// <summary>
    /// Adds the qualified name of every annotation on the page that the skip filter keeps.
    /// </summary>
    static void AddNames(PdfPage page, HashSet<string> taken, Func<PdfDictionary, bool>? skip)
    {
        var annots = PlacedTextReader.Annots(page);
        if (annots == null) return;
        foreach (var item in annots.Elements)
        {
            var a = PlacedTextReader.Resolve(item);
            if (a == null) continue;
            if (skip != null && skip(a)) continue;
            // Names are compared ordinally, so names differing only in case count as different.
            if (QualifiedName(a) is { } qualified) taken.Add(qualified);
        }
    }

    /// <summary>The page's effective rotation, walking up /Parent as the tree does.</summary>
    public static int Rotation(PdfPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        PdfDictionary? node = page;
        // /Rotate is inheritable, so the nearest node that has it wins; the same 32-hop limit
        // applies.
        for (int hops = 0; node != null && hops < 32;
             node = PlacedTextReader.Resolve(node.Elements["/Parent"]), hops++)
            if (PlacedTextReader.TryNumber(node.Elements["/Rotate"], out var rotate))
                return (int)rotate;
        return 0;
    }

    /// <summary>Whether the detector scans a page at this page's rotation.</summary>
    public static bool Scans(PdfPage page) => FieldDetector.ScansRotation(Rotation(page));

    /// <summary>"/Square" → "Square".</summary>
    static string? SubtypeOf(PdfDictionary annot)
    {
        if (annot.Elements["/Subtype"] is not PdfName name) return null;
        return name.Value.TrimStart('/');
    }

    static bool HasInteriorColour(PdfDictionary annot)
    {
        // /IC holds a colour when it is an array (direct or referenced) of 1, 3 or 4
        // components. Read from the raw item so a malformed entry reads as no colour.
        var array = annot.Elements["/IC"] as PdfArray
                 ?? (annot.Elements["/IC"] as PdfReference)?.Value as PdfArray;
        // Any other component count, including an empty array meaning transparent, reads as no
        // interior colour.
        return array?.Elements is { Count: 1 or 3 or 4 };
    }
}
