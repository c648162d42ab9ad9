using Galvorix.Core.Pictures;
using Galvorix.Core.Shapes;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Galvorix.Core.Pdf;

/// <summary>
/// Burns the drawn marks a page is carrying into its PDF bytes before the SAVE — the inverse of
/// open-time materialization. Open promotes stamps and bakeable shapes into the document so the UI edits
/// ONE representation; save demotes them back.
///
/// Demotion reuses the bake, on a COPY of the live bytes the pipeline hands in (the document model keeps
/// its own live bytes). A page with nothing to burn keeps its current rendering.
/// </summary>
public static class SaveBake
{
    /// <summary>
    /// Returns <paramref name="liveBytes"/> with every bakeable mark the page carries re-drawn into its
    /// own content. A PDF with no bakeable marks anywhere comes back untouched, unopened.
    /// </summary>
    public static byte[] BakedCopy(
        byte[] liveBytes,
        IReadOnlyDictionary<int, IReadOnlyList<SaveBakeMark>> pages)
    {
        ArgumentNullException.ThrowIfNull(liveBytes);
        ArgumentNullException.ThrowIfNull(pages);

        // A page qualifies only if it carries a mark that Bakes accepts. A page whose marks are
        // all shapes or anchors is never opened here, even though Steps would turn its shapes into
        // draw steps. Pages are processed in ascending page index.
        var bakes = pages.Where(kv => kv.Value is not null && kv.Value.Any(Bakes))
            .OrderBy(kv => kv.Key)
            .ToList();
        // This returns the caller's own array, not a copy, so the no-bake result shares storage
        // with liveBytes.
        if (bakes.Count == 0) return liveBytes;

        // The read stream is not writable, so the input bytes are never changed. All edits go into
        // the copy saved below.
        using var doc = PdfReader.Open(new MemoryStream(liveBytes, writable: false),
            PdfDocumentOpenMode.Modify);

        foreach (var (index, marks) in bakes)
        {
            // Casting to uint rejects negative and too-large page indexes in one comparison: -1
            // becomes 4294967295, which is never below PageCount. Such pages are skipped silently.
            if ((uint)index >= (uint)doc.PageCount) continue;

            var steps = Steps(marks);
            if (steps.Count == 0) continue;

            ShapeBaker.BakeInOrder(doc, index, steps);
        }

        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// How a page's marks — bottom-up — burn, in THEIR OWN ORDER: anchors never burn; of the
    /// rest, the marks the bake order selects become draw steps as they fall — pictures and stamps as
    /// pictures, client-drawn content as client draws, shapes as shapes.
    /// </summary>
    public static IReadOnlyList<BakeStep> Steps(IReadOnlyList<SaveBakeMark> marksBottomUp)
    {
        ArgumentNullException.ThrowIfNull(marksBottomUp);

        // Anchors are dropped before the order is computed, so bakes[i] and marksBottomUp[i] refer
        // to the same mark.
        marksBottomUp = marksBottomUp.Where(m => m is not SaveBakeMark.Anchor).ToList();

        // Here stamps are reported as Picture kind. The bake order therefore treats them exactly
        // like pictures, unlike the preserve path, which reports them as Stamp.
        var bakes = ShapeBakeOrder.Bakes(
            marksBottomUp.Select(m => new BakeMark(
                m is SaveBakeMark.Shape ? BakeMarkKind.Shape : BakeMarkKind.Picture,
                m.Bounds)).ToList());

        var steps = new List<BakeStep>();
        for (var i = 0; i < marksBottomUp.Count; i++)
        {
            if (!bakes[i])
            {
                continue;
            }

            switch (marksBottomUp[i])
            {
                case SaveBakeMark.Picture pic:
                    steps.Add(new BakeStep.Picture(pic.Bake));
                    break;
                case SaveBakeMark.Stamp stamp:
                    steps.Add(new BakeStep.Picture(stamp.Mark.Bake));
                    break;
                case SaveBakeMark.Drawn drawn:
                    steps.Add(new BakeStep.Client(drawn.Draw));
                    break;
                case SaveBakeMark.Shape shape:
                    // A shape without a Source gets one built from its model restyled with its own
                    // style. The with-expression leaves the caller's model unchanged.
                    var model = shape.Model.Source is not null
                        ? shape.Model
                        : shape.Model with { Source = ShapeSource.Of(shape.Model.Restyled(shape.Model.Style), 0, 0) };
                    steps.Add(new BakeStep.Shape(model));
                    break;
            }
        }
        return steps;
    }

    /// <summary>True iff at least one page carries a bakeable mark — the cheap gate the pipeline runs
    /// before doing any byte work at all.</summary>
    public static bool NeedsBake(IReadOnlyDictionary<int, IReadOnlyList<SaveBakeMark>> pages) =>
        pages.Values.Any(v => v is not null && v.Any(Bakes));

    /// <summary>A mark that is burnt on save: anything but a shape or an anchor.</summary>
    private static bool Bakes(SaveBakeMark m) =>
        !(m is SaveBakeMark.Shape || m is SaveBakeMark.Anchor);

    /// <summary>
    /// The PRESERVE-stamps save. Tries <see cref="StampedCopy"/> first, which burns the
    /// drawings and keeps the STAMPS as annotations in place. Whether the burn keeps every stamp is
    /// verified, not assumed.
    ///
    /// When preserving cannot be guaranteed — the stamped save failed, or its result is missing a stamp
    /// it was given — the caller gets the full-bake behavior: bake the stamps too, with
    /// <paramref name="stampsBaked"/> telling whether any stamp was burnt that way.
    /// </summary>
    public static byte[]? SavedCopy(
        byte[] liveBytes,
        IReadOnlyDictionary<int, IReadOnlyList<SaveBakeMark>> pages,
        out bool stampsBaked)
    {
        ArgumentNullException.ThrowIfNull(liveBytes);
        ArgumentNullException.ThrowIfNull(pages);

        try
        {
            var stamped = StampedCopy(liveBytes, pages);
            if (stamped is not null)
            {
                stampsBaked = false;
                return stamped;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed preserve falls back to the full bake below.
        }

        // This is true whenever any page holds a stamp mark, including pages skipped by BakedCopy
        // for being out of range.
        stampsBaked = pages.Values.Any(v => v is not null && v.Any(m => m is SaveBakeMark.Stamp));
        return BakedCopy(liveBytes, pages);
    }

    /// <summary>
    /// The stamps' own; see <see cref="SavedCopy"/> for the full hand-off policy. Verified end to
    /// end: the saved bytes must read back with a stamp for every stamp mark with the SAME id,
    /// page, and image size — any other result is discarded (null) and the caller bakes.
    /// </summary>
    public static byte[]? StampedCopy(
        byte[] liveBytes,
        IReadOnlyDictionary<int, IReadOnlyList<SaveBakeMark>> pages)
    {
        ArgumentNullException.ThrowIfNull(liveBytes);
        ArgumentNullException.ThrowIfNull(pages);

        var bakes = pages.Where(kv => kv.Value is not null && kv.Value.Any(Bakes))
            .OrderBy(kv => kv.Key)
            .ToList();
        // Nothing is drawn, so no stamp is placed and no read-back check runs. The caller receives
        // the input array itself.
        if (bakes.Count == 0) return liveBytes; // nothing to burn, no work done
        var burned = new List<(int Page, string StampId, int W, int H, bool Jpeg)>();

        byte[] drawn;
        using (var doc = PdfReader.Open(new MemoryStream(liveBytes, writable: false),
                   PdfDocumentOpenMode.Modify))
        {
            foreach (var (index, all) in bakes)
            {
                if ((uint)index >= (uint)doc.PageCount)
                {
                    continue;
                }

                // The page's marks — bottom-up, as the list lives — in THEIR OWN ORDER,
                // minus the anchors, whose live annotation stays put. The marks the bake order selects
                // are drawn into the page; the rest stay, and the stamps among them are placed as
                // annotations afterwards.
                var drawable = all.Where(m => m is not SaveBakeMark.Anchor).ToList();
                // This list is parallel to drawable and not to all. The loop below advances
                // drawableIndex only for non-anchor marks to stay aligned with it.
                var drawableBakes = ShapeBakeOrder.Bakes(
                    drawable.Select(m => new BakeMark(
                        m is SaveBakeMark.Shape ? BakeMarkKind.Shape
                        : m is SaveBakeMark.Stamp ? BakeMarkKind.Stamp
                        : BakeMarkKind.Picture,
                        m.Bounds)).ToList());
                var drawings = new List<SaveBakeMark>();
                for (var i = 0; i < drawable.Count; i++)
                {
                    if (drawableBakes[i])
                    {
                        drawings.Add(drawable[i]);
                    }
                }
                var steps = BakeSteps(drawings);
                if (steps.Count > 0)
                {
                    ShapeBaker.BakeInOrder(doc, index, steps);
                }

                var page = doc.Pages[index];

                var stay = new List<SaveBakeMark>();
                var drawableIndex = 0;
                // This walks all in list order, so stay keeps the original bottom-up order with
                // the anchors in their positions.
                foreach (var m in all)
                {
                    if (m is SaveBakeMark.Anchor)
                    {
                        stay.Add(m);
                    }
                    else if (!drawableBakes[drawableIndex++])
                    {
                        stay.Add(m);
                    }
                }

                // A page with no remaining stamps never has its annotation array touched or
                // created.
                var stamps = stay.OfType<SaveBakeMark.Stamp>();
                if (stamps.Any())
                {
                    var annots = PlacedTextReader.Annots(page);
                    if (annots is null)
                    {
                        annots = new PdfArray(doc);
                        // The annotation array is created only when it is absent, so a page that
                        // has one keeps its existing entries.
                        page.Elements["/Annots"] = annots;
                    }
                    var pageShapes = ShapeReader.FileShapes(page, index);
                    // The used set stops two identical shape marks from claiming the same
                    // FileShape. Each file member maps to at most one mark.
                    var used = new HashSet<FileShape>();

                    // ONE annotation per MARK, in mark order: an anchor maps to its own member by
                    // (object, generation), a shape to its matching FileShape (each member claimed
                    // at most once), anything else or an unfindable source to null.
                    var markAnnots = new PdfDictionary[stay.Count];
                    for (var m = 0; m < stay.Count; m++)
                    {
                        if (stay[m] is SaveBakeMark.Anchor anchor)
                        {
                            markAnnots[m] = AnnotOf(annots, anchor.ObjectNumber, anchor.Generation);
                        }
                        else if (stay[m] is SaveBakeMark.Shape shape)
                        {
                            var model = shape.Model.Source is not null
                                ? shape.Model
                                : shape.Model with
                                {
                                    Source = ShapeSource.Of(shape.Model.Restyled(shape.Model.Style), 0, 0),
                                };
                            var member = ShapeWriter.Find(pageShapes, used, model.Source!);
                            if (member is not null)
                            {
                                used.Add(member);
                                markAnnots[m] = member.Dict;
                            }
                        }
                    }
                    // Existing annotations are arranged to match mark order before any stamp is
                    // inserted. The insertion positions below depend on that arrangement.
                    StampOrder.KeepStackOrder(annots, markAnnots);

                    var bakedHere = new List<PdfDictionary>();
                    for (var s = 0; s < stay.Count; s++)
                    {
                        if (stay[s] is not SaveBakeMark.Stamp stamp)
                        {
                            continue;
                        }

                        // Recomputed per stamp: the marks before it in the list sit below, the
                        // marks after it above, and every stamp placed earlier on this page below.
                        var below = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
                        var above = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
                        for (var m = 0; m < stay.Count; m++)
                        {
                            if (markAnnots[m] is not { } annot)
                            {
                                continue;
                            }

                            (m < s ? below : above).Add(annot);
                        }
                        // Adding the stamps already placed on this page to below puts each later
                        // stamp above the earlier ones, so stacking follows list order.
                        foreach (var earlier in bakedHere)
                        {
                            below.Add(earlier);
                        }

                        var playOrder = annots.Elements
                            .Select(item => StampOrder.RoleOf(PlacedTextReader.Resolve(item), below, above))
                            .ToList();
                        var appearance = StampAppearance.Create(doc, page, stamp.Mark);
                        // The insertion index comes from every current entry's below/above role.
                        // This includes the stamps already inserted for this page.
                        annots.Elements.Insert(StampOrder.InsertAt(playOrder), appearance.Reference);
                        bakedHere.Add(appearance);

                        var (pixels, w, h) = StampAppearance.UserPixels(stamp.Mark.Bake);
                        // These are the expected id, page, pixel size and JPEG-ness that the
                        // read-back check must find.
                        burned.Add((index, stamp.Mark.StampId, w, h,
                            StampAppearance.KeepsItsJpeg(stamp.Mark, pixels, w, h) is not null));
                    }
                }
            }

            using var drawnMs = new MemoryStream();
            doc.Save(drawnMs);
            drawn = drawnMs.ToArray();
        }

        if (burned.Count > 0)
        {
            // Read the saved bytes back and claim one stamp for every stamp placed.
            using var burnedDoc = PdfReader.Open(new MemoryStream(drawn, writable: false),
                PdfDocumentOpenMode.Import);
            // A document with no pages is not passed to StampReader. An empty list then makes any
            // expected stamp fail the check.
            var bakedNow = burnedDoc.PageCount == 0
                ? new List<SavedStamp>()
                : StampReader.Read(burnedDoc, null, long.MaxValue).ToList();
            foreach (var (page, stampId, w, h, expectJpeg) in burned)
            {
                // Matching requires the same page and the same stamp id. The size is checked on
                // the raw JPEG info or on the decoded image, depending on expectJpeg.
                var index = bakedNow.FindIndex(s =>
                    s.PageIndex == page && s.StampId == stampId
                    && (expectJpeg
                        // A mark expected to keep its JPEG must read back as a JPEG of the same
                        // dimensions.
                        ? StampReader.ImageInfo(s.Dict) is var info
                          && info?.Jpeg == true && info.Value.Width == w && info.Value.Height == h
                        // Otherwise the decoded image must have the same dimensions.
                        : s.Image is not null && s.Image.Width == w && s.Image.Height == h));
                if (index < 0)
                {
                    // The save did not keep this stamp: back to the draws-and-bake path.
                    return null;
                }

                // Each match is removed, so two placed stamps with the same id need two read-back
                // stamps. One cannot satisfy both.
                bakedNow.RemoveAt(index);
            }
        }

        return drawn;
    }

    /// <summary>The annotation that is EXACTLY this indirect object, matched by both numbers.</summary>
    private static PdfDictionary? AnnotOf(PdfArray annots, int number, int generation)
    {
        // An object number of zero or less cannot name an indirect object, so no entry is
        // searched.
        if (number <= 0)
        {
            return null;
        }

        foreach (var item in annots.Elements)
        {
            // Only indirect references can match. Inline dictionaries in the array have no object
            // number and are passed over.
            if (item is PdfReference { ObjectID: var id } && id.ObjectNumber == number
                                                         && id.GenerationNumber == generation)
            {
                return PlacedTextReader.Resolve(item);
            }
        }

        return null;
    }

    /// <summary>The given marks, in the given order, as the writer's draw steps (used for the drawings
    /// of the preserve path, which already sorted them out).</summary>
    private static List<BakeStep> BakeSteps(IReadOnlyList<SaveBakeMark> marks)
    {
        var steps = new List<BakeStep>();
        foreach (var mark in marks)
        {
            switch (mark)
            {
                case SaveBakeMark.Picture pic:
                    steps.Add(new BakeStep.Picture(pic.Bake));
                    break;
                case SaveBakeMark.Stamp stamp:
                    steps.Add(new BakeStep.Picture(stamp.Mark.Bake));
                    break;
                case SaveBakeMark.Drawn drawn:
                    steps.Add(new BakeStep.Client(drawn.Draw));
                    break;
                case SaveBakeMark.Shape shape:
                    var model = shape.Model.Source is not null
                        ? shape.Model
                        : shape.Model with { Source = ShapeSource.Of(shape.Model.Restyled(shape.Model.Style), 0, 0) };
                    steps.Add(new BakeStep.Shape(model));
                    break;
            }
        }
        return steps;
    }
}
