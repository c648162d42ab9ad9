using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;

namespace Galvorix.Core.Pictures;

/// <summary>
/// The kind of a live annot's place in its page's order after the take-off.
/// </summary>
public enum StampOrderKind
{
    Stamp,
    Native,
    Shape,
    Mark,
}

public readonly record struct StampOrderItem(StampOrderKind Kind, int Ordinal);

/// <summary>
/// One pass's outcome: the adopted bakes in document reading order
/// (<see cref="Adopted"/>, for the caller to move onto canvas), the survivors
/// (<see cref="Left"/>: non-adoptable or rejected by the caller), and for every file
/// shape the count of adopted bakes preceding it in its page's annots
/// (<see cref="ShapeSlots"/>). <see cref="PageOrder"/> holds, for each page that had
/// adoptions, the live order of its adopted stamps, shapes and marks, each by the
/// ordinal of its own stream.
/// </summary>
public sealed record StampAdoptionResult(
    IReadOnlyList<SavedStamp> Adopted,
    IReadOnlyList<SavedStamp> Left,
    IReadOnlyList<int> ShapeSlots)
{
    public IReadOnlyDictionary<int, IReadOnlyList<StampOrderItem>> PageOrder { get; init; }
        = new Dictionary<int, IReadOnlyList<StampOrderItem>>();
}

/// <summary>
/// The take-off of adoptable saved bakes onto the app canvas: accepted bakes are removed
/// from their pages' Annots arrays and handed to the caller.
/// </summary>
public static class StampAdoption
{
    /// <summary>
    /// Read the document's saved bakes then take off the adoptable ones.
    /// </summary>
    public static StampAdoptionResult TakeOff(
        PdfSharp.Pdf.PdfDocument doc, StampJpegDecoder? jpeg = null, Func<SavedStamp, bool>? accept = null)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Reads every saved bake with a 256 MiB cap, 268,435,456 bytes, passed to StampReader.
        return TakeOff(doc, StampReader.Read(doc, jpeg, StampReader.OpenBudgetBytes), accept);
    }

    /// <summary>
    /// The move proper, over bakes the caller has already read: the accepted flows'
    /// decoded crops were computed from these reads, so re-reading here could diverge
    /// (a document edited in between) and adopt a bake against the wrong crop.
    /// </summary>
    public static StampAdoptionResult TakeOff(
        PdfSharp.Pdf.PdfDocument doc, IReadOnlyList<SavedStamp> read,
        Func<SavedStamp, bool>? accept = null)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(read);
        // A page with no bakes yields an empty group rather than a missing key.
        var byPage = read.ToLookup(s => s.PageIndex);
        var adopted = new List<SavedStamp>();
        var left = new List<SavedStamp>();
        var shapeSlots = new List<int>();
        var pageOrderBuilder = new Dictionary<int, IReadOnlyList<StampOrderItem>>();
        // The shape and mark ordinals are document-wide: each page's ordinals start after the
        // counts of all earlier pages, so page two's first shape follows the last shape of page
        // one.
        var shapeBase = 0;
        var markBase = 0;
        for (var p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            var shapeList = Shapes.ShapeReader.FileShapes(page, p);
            var markList = Marks.MarkReader.FileMarks(page, p);
            var pageBakes = byPage[p];
            // Matched by reference because an annot is identified by its dictionary object, not by
            // its contents.
            var adoptedHere = new HashSet<PdfSharp.Pdf.PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var stamp in pageBakes)
            {
                if (stamp.Adoptable && (accept is null || accept(stamp)))
                {
                    adopted.Add(stamp);
                    adoptedHere.Add(stamp.Dict);
                }
                else
                {
                    left.Add(stamp);
                }
            }
            var annots = PlacedTextReader.Annots(page);
            // Stamp slots continue across pages. With three bakes adopted on earlier pages and two
            // here, the slots on this page start at 3.
            var annotSlot = adopted.Count - adoptedHere.Count;
            if (annots is not null)
            {
                // Dict→document ordinal maps built once per page, then one annot pass:
                // shapes and marks each keep their own ordinal space, and every shape's
                // slot among the adopted bakes is recorded.
                var shapeByDict = new Dictionary<PdfSharp.Pdf.PdfDictionary, int>(ReferenceEqualityComparer.Instance);
                for (var s = 0; s < shapeList.Count; s++) { shapeByDict[shapeList[s].Dict] = shapeBase + s; }
                var markByDict = new Dictionary<PdfSharp.Pdf.PdfDictionary, int>(ReferenceEqualityComparer.Instance);
                for (var m = 0; m < markList.Count; m++) { markByDict[markList[m].Dict] = markBase + m; }
                var pageEntries = new List<StampOrderItem>();
                foreach (var item in annots.Elements)
                {
                    if (PlacedTextReader.Resolve(item) is not { } dict) { continue; }
                    // Adopted bakes are tested first, so a dictionary that is also a shape or mark
                    // is recorded as a stamp.
                    if (adoptedHere.Contains(dict))
                    {
                        // An adopted bake's stacking slot is its place among the adopted stamps.
                        pageEntries.Add(new(StampOrderKind.Stamp, annotSlot++));
                        continue;
                    }
                    if (shapeByDict.TryGetValue(dict, out var ordinal))
                    {
                        // A shape's stacking position: the count of adopted bakes
                        // preceding it among the live annots.
                        shapeSlots.Add(annotSlot);
                        pageEntries.Add(new(StampOrderKind.Shape, ordinal));
                    }
                    else if (markByDict.TryGetValue(dict, out var markOrdinal))
                    {
                        // Marks get an order entry but no slot.
                        pageEntries.Add(new(StampOrderKind.Mark, markOrdinal));
                    }
                }
                // Pages with no adoptions get no PageOrder entry, though their shape slots are
                // still recorded.
                if (adoptedHere.Count > 0) { pageOrderBuilder[p] = pageEntries; }
                // Remove the page's adopted annots from its Annots array: the move
                // completes only with the removal.
                if (adoptedHere.Count > 0)
                {
                    // Keeps unresolvable entries and every non-adopted annot in their original
                    // order.
                    var keep = annots.Elements.Where(item => PlacedTextReader.Resolve(item) is not { } dict
                        || !adoptedHere.Contains(dict)).ToList();
                    // Rebuilding the array in place keeps the same Annots object the page already
                    // refers to.
                    annots.Elements.Clear();
                    foreach (var item in keep) { annots.Elements.Add(item); }
                }
            }
            // The bases advance even for pages without Annots, so the ordinals stay aligned with
            // the shape and mark readers.
            shapeBase += shapeList.Count;
            markBase += markList.Count;
        }
        return new(adopted, left, shapeSlots) { PageOrder = pageOrderBuilder };
    }
}
