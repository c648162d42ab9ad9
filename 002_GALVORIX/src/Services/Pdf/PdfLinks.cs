using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// The <b>document's own</b> links: each link the author put in the PDF — a link with
/// a destination or a web address — beside the page it starts on, its area in
/// <b>PDF points</b> (bottom-up PDF space). It is a geometry <i>read</i> of the
/// document's annotations; a web address is kept only when it may be followed.
/// </summary>
public static class PdfLinks
{
    /// <summary>Each page's links, in document order, keyed by page index; a page with
    /// none is absent. An unreadable document yields none — links are an enhancement.</summary>
    public static IReadOnlyDictionary<int, IReadOnlyList<PdfLink>> Read(byte[] bytes)
    {
        Dictionary<int, IReadOnlyList<PdfLink>> byPage = [];
        try
        {
            using MemoryStream stream = new(bytes, writable: false);
            using PdfDocument document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
            // Page dictionaries are matched by reference, not by content, so a destination
            // resolves only when it points at the very page object this document holds.
            Dictionary<PdfDictionary, int> pageOf = new(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < document.PageCount; i++)
            {
                pageOf[document.Pages[i]] = i;
            }

            for (int p = 0; p < document.PageCount; p++)
            {
                List<PdfLink> links = [];
                foreach (PdfDictionary annotation in Annots(document.Pages[p]))
                {
                    if (((string?)annotation.Elements.GetName("/Subtype")) is not "/Link")
                    {
                        continue;
                    }

                    if (RectOf(annotation) is not { } rect)
                    {
                        continue;
                    }

                    PdfDictionary? action = Resolve(annotation.Elements["/A"]);
                    if (action is not null)
                    {
                        switch ((string?)action.Elements.GetName("/S"))
                        {
                            case "/URI":
                                // The address is checked for followability before it is trimmed
                                // and kept, so a link that may not be opened leaves no trace in
                                // the result.
                                if (Text(action.Elements["/URI"]) is { } uri && IsFollowable(uri))
                                {
                                    links.Add(new PdfLink(p, rect, uri.Trim(), null, null));
                                }

                                continue;
                            case "/GoTo":
                                // A GoTo action whose destination cannot be resolved adds no link,
                                // and the annotation's own /Dest is not tried as a fallback.
                                if (Destination(document, pageOf, action.Elements["/D"]) is var (target, top))
                                {
                                    links.Add(new PdfLink(p, rect, null, target, top));
                                }

                                continue;
                        }
                        // Once an annotation carries an /A action, its /Dest is never consulted,
                        // whatever the action kind.
                        continue; // A launch or another action kind is not this reader's to open.
                    }

                    if (Destination(document, pageOf, annotation.Elements["/Dest"]) is var (dest, destTop))
                    {
                        links.Add(new PdfLink(p, rect, null, dest, destTop));
                    }
                }

                // A page without links never gets an entry, so callers test for the key rather
                // than for an empty list.
                if (links.Count > 0)
                {
                    byPage[p] = links;
                }
            }
        }
        catch (Exception e)
        {
            DiagnosticLogBuffer.Shared.Warn("pdf", "Reading the document's links failed; its pages show without them.", e);
        }

        return byPage;
    }

    /// <summary>
    /// A web address a click may open: an absolute <c>http(s)</c> URL or a
    /// <c>mailto</c> — never a launch, a <c>javascript</c> or a <c>file://</c> the
    /// document might carry. A relative address (no scheme, no base) is not followable.
    /// </summary>
    public static bool IsFollowable(string? uri)
    {
        // The scheme test is lower-case only; System.Uri reports schemes in lower case, so "HTTP:"
        // passes as well.
        return !string.IsNullOrWhiteSpace(uri) && Uri.TryCreate(uri.Trim(), UriKind.Absolute, out Uri? parsed)
            && parsed.Scheme is "http" or "https" or "mailto";
    }

    private static IEnumerable<PdfDictionary> Annots(PdfPage page)
    {
        if (ArrayOf(((PdfDictionary)page).Elements["/Annots"]) is not { } annots)
        {
            yield break;
        }

        foreach (PdfItem item in annots.Elements)
        {
            if (Resolve(item) is { } annotation)
            {
                yield return annotation;
            }
        }
    }

    /// <summary>The dictionary an item names: a direct dictionary, or an indirect one
    /// its reference resolves to; another item (or a dangling reference) yields null.</summary>
    private static PdfDictionary? Resolve(PdfItem? item) => item switch
    {
        PdfReference { Value: PdfDictionary d } => d,
        PdfDictionary d => d,
        _ => null,
    };

    private static PdfArray? ArrayOf(PdfItem? item) => item switch
    {
        PdfReference { Value: PdfArray a } => a,
        PdfArray a => a,
        _ => null,
    };

    private static double? Number(PdfItem? item)
        => PlacedTextReader.TryNumber(item, out double value) && double.IsFinite(value) ? value : null;

    /// <summary>An item read as text — a string, its decoded form, or a name (which
    /// reads without its leading '/'), naming a destination for instance; null when it
    /// is none of them.</summary>
    private static string? Text(PdfItem? item)
        => item is PdfName name ? name.Value.TrimStart('/') : PdfTextString.Read(item);

    /// <summary>An annotation's <c>/Rect</c> as a rectangle in the document's points
    /// (bottom-up PDF space), or null when it is degenerate or unreadable.</summary>
    private static RectD? RectOf(PdfDictionary annot)
    {
        if (ArrayOf(annot.Elements["/Rect"]) is not { } rect || rect.Elements.Count < 4)
        {
            return null;
        }

        // Only the first four numbers count; a non-finite or unreadable one makes the whole
        // rectangle unreadable.
        double?[] values = rect.Elements.Take(4).Select(Number).ToArray();
        if (values.Any(v => v is null))
        {
            return null;
        }

        // The corners may be written in any order, so min and max normalise them; [100 700 50 650]
        // becomes left 50, bottom 650, right 100, top 700.
        RectD area = RectD.FromEdges(Math.Min(values[0]!.Value, values[2]!.Value),
            Math.Min(values[1]!.Value, values[3]!.Value),
            Math.Max(values[0]!.Value, values[2]!.Value),
            Math.Max(values[1]!.Value, values[3]!.Value));
        // A zero-width or zero-height area could never be clicked, so it yields no link.
        return area.Width > 0 && area.Height > 0 ? area : null;
    }

    /// <summary>A destination — an explicit <c>/Dest [page /Fit…]</c> array, a named
    /// destination, or a GoTo action's <c>/D</c> — as a target page index and, when the
    /// view fit names one, the top edge of the fit in <b>PDF-up</b> points (null: no
    /// height on the page is fixed). Null when the target page cannot be resolved.</summary>
    private static (int Page, double? TopPdfUp)? Destination(PdfDocument doc, IReadOnlyDictionary<PdfDictionary, int> pages, PdfItem? item, int depth = 0)
    {
        // The depth bound stops a named destination or action that leads back to itself; after
        // five hops the link is dropped.
        if (item is null || depth > 4)
        {
            return null;
        }

        if (ArrayOf(item) is { } array)
        {
            return Explicit(pages, array);
        }

        PdfDictionary? dict = Resolve(item);
        if (dict is not null && dict.Elements.ContainsKey("/D"))
        {
            // A dictionary with /D is read as a GoTo action and followed one level deeper, before
            // it is tried as a name.
            return Destination(doc, pages, dict.Elements["/D"], depth + 1); // A GoTo action's own /D.
        }

        // A string or name is looked up as a named destination, and whatever that maps to is read
        // again, so a name may map to an array or to a dictionary with /D.
        if (Text(item) is { } named && Named(doc, named) is { } mapped)
        {
            return Destination(doc, pages, mapped, depth + 1);
        }

        return null;
    }

    /// <summary>An explicit destination array: a page reference, then the fit; the
    /// array's geometric parameters that name a point in doc-points, PDF-up from this
    /// page's bottom edge, so the owning app can place the view —
    /// null where the fit holds none.</summary>
    private static (int Page, double? TopPdfUp)? Explicit(IReadOnlyDictionary<PdfDictionary, int> pages, PdfArray array)
    {
        if (array.Elements.Count == 0)
        {
            return null;
        }

        int index;
        if (Resolve(array.Elements[0]) is { } pageDict && pages.TryGetValue(pageDict, out int found))
        {
            index = found;
        }
        else if (Number(array.Elements[0]) is { } n && n >= 0)
        {
            // The integer is taken as a page index without a range check, so it may lie beyond the
            // document's last page.
            index = (int)n; // A by-number target — some producers write the page as an integer.
        }
        else
        {
            return null;
        }

        double? top = null;
        // A missing or non-name fit leaves the kind empty, so no top is read and the target page
        // keeps no height.
        string kind = array.Elements.Count > 1 && array.Elements[1] is PdfName fit ? fit.Value : "";
        // For /XYZ the elements are page, fit, left, top, so the top sits at index 3; for /FitH
        // and /FitBH it follows the fit directly at index 2.
        if (kind == "/XYZ" && array.Elements.Count > 3)
        {
            top = Number(array.Elements[3]);
        }
        else if (kind is "/FitH" or "/FitBH" && array.Elements.Count > 2)
        {
            top = Number(array.Elements[2]);
        }

        return (index, top);
    }

    /// <summary>A named destination's value — the catalog's <c>/Dests</c> dictionary,
    /// then the <c>/Names</c> name tree's <c>/Dests</c> tree — or null.</summary>
    private static PdfItem? Named(PdfDocument doc, string name)
    {
        PdfCatalog catalog = doc.Internals.Catalog;
        // The name gains a leading '/' here because Text strips it when the destination is given
        // as a name.
        if (Resolve(((PdfDictionary)catalog).Elements["/Dests"]) is { } legacy
            && legacy.Elements["/" + name] is { } direct)
        {
            return direct;
        }

        if (Resolve(((PdfDictionary)catalog).Elements["/Names"]) is { } names
            && Resolve(names.Elements["/Dests"]) is { } tree)
        {
            return InTree(tree, name);
        }

        return null;
    }

    /// <summary>A name-tree node's value for a name: its own <c>/Names</c> pairs, then
    /// its <c>/Kids</c>' — the tree's depth guarded against a cycle or an
    /// extravagant document.</summary>
    private static PdfItem? InTree(PdfDictionary node, string name, int depth = 0)
    {
        // The depth bound ends a search through a cyclic or very deep name tree after 33 levels.
        if (depth > 32)
        {
            return null;
        }

        if (ArrayOf(node.Elements["/Names"]) is { } pairs)
        {
            // Pairs are read two at a time; a trailing key without a value is ignored.
            for (int i = 0; i + 1 < pairs.Elements.Count; i += 2)
            {
                // Only the first matching key is returned; this node's pairs are searched before
                // its kids, in kid order.
                if (Text(pairs.Elements[i]) == name)
                {
                    return pairs.Elements[i + 1];
                }
            }
        }

        if (ArrayOf(node.Elements["/Kids"]) is { } kids)
        {
            foreach (PdfItem item in kids.Elements)
            {
                if (Resolve(item) is { } kid && InTree(kid, name, depth + 1) is { } found)
                {
                    return found;
                }
            }
        }

        return null;
    }
}
