using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Bakes form-field edits, placed text, shapes, native marks and overlays (pictures,
/// signatures, stamps) into a copy of a PDF with PDFsharp and returns or saves the new file.
/// The source bytes are never modified. The write itself runs on a worker thread, since
/// PDFsharp is synchronous and can spend real time on a large document.
///
/// <para>The overlay <b>order determines z-order</b>: marks stack bottom-to-top in the order
/// given; the caller supplies that order.</para>
/// </summary>
public sealed class PdfSigningService
{
    /// <summary>
    /// Supplies the shape plan to write when a flatten is not handed one explicitly.
    /// </summary>
    public Func<ShapeWritePlan?>? ShapesProvider { get; set; }

    /// <summary>
    /// Supplies the document's detected form fields at the start of each flatten, so the
    /// values the user filled are written into the saved copy.
    /// </summary>
    public Func<IReadOnlyList<DetectedField>>? DetectedFieldsProvider { get; set; }

    /// <summary>
    /// Supplies the effective color of a signature overlay when it is detached for the bake.
    /// Default null leaves the overlay's own color.
    /// </summary>
    public Func<PdfOverlay, string?>? SignatureColorProvider { get; set; }

    /// <summary>
    /// Flattens the overlays onto a copy of the supplied PDF bytes and returns the new file's
    /// bytes. Throws if the input cannot be opened or an overlay cannot be written, so the
    /// caller never persists a silently wrong file.
    /// </summary>
    public Task<byte[]> FlattenAsync(
        byte[] sourcePdf,
        OverlayDocument overlays,
        IReadOnlyList<FormFieldEdit>? formEdits = null,
        CancellationToken ct = default)
    {
        // This overload never writes placed text and never makes a flattened copy, so both are
        // passed as null and false.
        return FlattenAsync(sourcePdf, overlays, formEdits, null, false, ct);
    }

    /// <summary>
    /// Flattens the overlays onto a copy of the supplied PDF bytes, and additionally — when
    /// <paramref name="placedTexts"/> is non-null — writes the placed text into the saved copy
    /// through <see cref="PlacedTextWriter"/>.
    /// </summary>
    public Task<byte[]> FlattenAsync(
        byte[] sourcePdf,
        OverlayDocument overlays,
        IReadOnlyList<FormFieldEdit>? formEdits,
        IReadOnlyList<PlacedTextGroup>? placedTexts,
        bool flattenPlacedText,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(overlays);
        // The overlays are copied into an array, so later changes to the OverlayDocument do not
        // affect this save.
        return FlattenMarksAsync(sourcePdf, [.. overlays.All], formEdits, placedTexts,
            flattenPlacedText, ct);
    }

    /// <summary>
    /// Flattens an explicit mark list, bottom-to-top as given.
    /// </summary>
    public Task<byte[]> FlattenMarksAsync(
        byte[] sourcePdf,
        IReadOnlyList<PdfOverlay> marksInOrder,
        IReadOnlyList<FormFieldEdit>? formEdits,
        IReadOnlyList<PlacedTextGroup>? placedTexts,
        bool flattenPlacedText,
        CancellationToken ct = default) => FlattenMarksAsync(
        sourcePdf, marksInOrder, formEdits, placedTexts, flattenPlacedText, null, ct);

    /// <summary>
    /// Writes the marks, with <paramref name="shapes"/> (else <see cref="ShapesProvider"/>),
    /// and returns the saved copy's bytes.
    /// </summary>
    public async Task<byte[]> FlattenMarksAsync(
        byte[] sourcePdf,
        IReadOnlyList<PdfOverlay> marksInOrder,
        IReadOnlyList<FormFieldEdit>? formEdits,
        IReadOnlyList<PlacedTextGroup>? placedTexts,
        bool flattenPlacedText,
        ShapeWritePlan? shapes,
        CancellationToken ct = default)
        => (await WriteAsync(
            sourcePdf, marksInOrder, formEdits, placedTexts, flattenPlacedText, shapes, ct)
            .ConfigureAwait(false)).File;

    /// <summary>
    /// Bakes the session — shapes, placed text, detected fields, form-field edits, native
    /// marks and overlays — into a copy, and returns the written bytes, the saved file and
    /// the native marks that were written. With <paramref name="flattenedCopy"/> true the
    /// result is a flattened copy; otherwise the marks are baked into a regular saved copy.
    /// </summary>
    public Task<WriteOutput> WriteAsync(
        byte[] sourcePdf,
        IReadOnlyList<PdfOverlay> marksInOrder,
        IReadOnlyList<FormFieldEdit>? formEdits,
        IReadOnlyList<PlacedTextGroup>? placedTexts,
        bool flattenedCopy,
        ShapeWritePlan? shapes = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePdf);
        ArgumentNullException.ThrowIfNull(marksInOrder);
        var seen = new List<PdfOverlay>(marksInOrder.Count);
        // Each mark is detached before the worker thread starts. Only signatures ask
        // SignatureColorProvider for a color, and the providers are called here on the caller's
        // thread rather than inside Task.Run.
        foreach (var o in marksInOrder)
            seen.Add(o.Detached(o.Kind == OverlayKind.Signature
                ? SignatureColorProvider?.Invoke(o) : null));
        var marks = seen;
        var plan = shapes ?? ShapesProvider?.Invoke();
        var detectedFields = DetectedFieldsProvider?.Invoke();
        return Task.Run(() =>
        {
            using var input = new MemoryStream(sourcePdf, writable: false);
            using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
            // The boxes every mark is mapped against, and the stamp boxes pictures and stamps
            // are relocated with.
            var boxes = new Dictionary<int, PageGeometry.Box>();
            var stampBoxes = new Dictionary<int, PageGeometry.Box>();
            // The boxes are read before any writer touches the pages. Marks are then mapped
            // against each page's geometry as it stood when the source was opened.
            for (var i = 0; i < doc.PageCount; i++)
            {
                boxes[i] = PageGeometry.Read(doc.Pages[i]);
                stampBoxes[i] = StampOverlays.StampBox(doc.Pages[i]);
            }
            // The write order sets the stacking: shapes, then placed text, then detected fields
            // and form edits, then native marks.
            var shapeWritten = plan != null ? Galvorix.Core.Shapes.ShapeWriter.Apply(doc, plan.Shapes) : null;
            if (placedTexts != null) PlacedTextWriter.Apply(doc, placedTexts, PlacedTextFonts.Catalog);
            // Shape order is fixed only after the placed text is in place, because placed-text
            // annotations share the shape slots being reordered.
            if (plan != null && shapeWritten != null)
                StackShapesAsShown(doc, plan.Shapes, shapeWritten);
            if (detectedFields != null)
                DetectedFieldWriter.Apply(doc, detectedFields, PlacedTextFonts.Catalog);
            PdfFormFields.ApplyFieldEdits(doc, formEdits);
            // Native marks — each holds its own page — are written as annotations on that page.
            var written = new List<Galvorix.Core.Marks.Mark>();
            foreach (var o in marks)
            {
                ct.ThrowIfCancellationRequested();
                // Native marks whose page index falls outside the document are skipped and do not
                // appear in the written list.
                if (o.IsNativeMark && o.PageIndex >= 0 && o.PageIndex < doc.PageCount)
                {
                    var targetPage = doc.Pages[o.PageIndex];
                    var mark = NativeMarks.ToMark(o, boxes[o.PageIndex], MediaBoxOf(targetPage));
                    if (mark != null) written.Add(mark);
                }
            }
            Galvorix.Core.Marks.MarkWriter.Apply(doc, written, PlacedTextFonts.MarkCatalog);
            using var buf = new MemoryStream();
            doc.Save(buf, closeStream: false);
            // The live bytes are the annotation-only save. Anchors are resolved against these
            // bytes, and the bake takes them as its input.
            var live = buf.ToArray();
            // Bind the plan to the shapes just written; none are baked into overlay images.
            if (plan != null && shapeWritten != null)
            {
                plan.Binding = shapeWritten.Binding();
                // Every shape is written as an annotation, so none is left for the image bake.
                plan.Baked = [];
                plan.Result = shapeWritten;
            }
            ct.ThrowIfCancellationRequested();
            // Native marks sharing a page with model-only marks are bound to their annotations
            // in the written file, so the bake can keep their stacking order.
            var anchors = AnchorsFor(marks, written, live);
            var dragged = BakePages(marks, plan, boxes, anchors, stampBoxes);
            var stampsBaked = false;
            var file = flattenedCopy
                ? DocumentFlattener.FlattenedCopy(live, dragged, PlacedTextFonts.Catalog, true)
                : SaveBake.SavedCopy(live, dragged, out stampsBaked);
            // When stamps are baked, the save still succeeds and only logs a warning, so the
            // caller is not told through an exception.
            if (stampsBaked)
                DiagnosticLogBuffer.Shared.Warn("pictures", "The save could not keep the pictures and signatures " +
                    "as marks; they were drawn into their pages.", null);
            return new WriteOutput(live, file, written) { StampsBaked = stampsBaked };
        }, ct);
    }

    private static Galvorix.Core.Geometry.RectD MediaBoxOf(PdfSharp.Pdf.PdfPage page)
    {
        var m = page.MediaBox;
        return new Galvorix.Core.Geometry.RectD(m.X1, m.Y1, m.Width, m.Height);
    }

    /// <summary>
    /// Builds the per-page stacks for the content-stream bake: shapes, picture/stamp marks,
    /// and — when they were bound — native marks as anchors to their annotations, merged into
    /// one order by <see cref="MarkStack.Merge"/>. Only pages that carry a non-native mark are
    /// baked.
    /// </summary>
    private static Dictionary<int, IReadOnlyList<SaveBakeMark>> BakePages(
        IReadOnlyList<PdfOverlay> marks, ShapeWritePlan? plan,
        IReadOnlyDictionary<int, PageGeometry.Box> boxes,
        IReadOnlyDictionary<Guid, Galvorix.Core.Marks.MarkSource>? anchors = null,
        IReadOnlyDictionary<int, PageGeometry.Box>? stampBoxes = null)
    {
        var result = new Dictionary<int, IReadOnlyList<SaveBakeMark>>();
        // Only pages that carry at least one non-native mark are baked. A page holding only native
        // marks keeps its annotations as written.
        foreach (var group in marks.Where(o => !o.IsNativeMark).GroupBy(o => o.PageIndex))
        {
            // A mark whose page index has no box, for example an out-of-range page, is ignored.
            if (!boxes.TryGetValue(group.Key, out var box)) continue;
            var pageShapes = (plan?.Shapes.Where(s => s.PageIndex == group.Key)
                .Select(s => plan.Binding?.Rebind(s) ?? s) ?? [])
                .ToList();
            // With anchors present, the native marks on the page also enter the merge, so
            // model-only marks can sit below or above them. Without anchors, only the model-only
            // marks are merged, and the bake draws them above the annotations.
            var merged = MarkStack.Merge(
                anchors is { Count: > 0 }
                    ? marks.Where(o => o.PageIndex == group.Key
                        && (!o.IsNativeMark || anchors.ContainsKey(o.Id))).ToList()
                    : [.. group],
                pageShapes, id => plan?.ZOf(id) ?? 0);
            var baked = new List<SaveBakeMark>(merged.Count);
            foreach (var item in merged)
            {
                if (item.Shape is { } s) baked.Add(new SaveBakeMark.Shape(s));
                else if (item.Overlay is { IsNativeMark: true } nm)
                {
                    // A native mark with no anchor is dropped from the bake. Its annotation is
                    // still in the file.
                    if (anchors!.TryGetValue(nm.Id, out var src))
                        baked.Add(new SaveBakeMark.Anchor(src.ObjectNumber, src.Generation,
                            OverlayUserRect(nm, box)));
                }
                else if (item.Overlay is { } o)
                {
                    // Pictures and stamps relocate with the page's stamp box when there is one.
                    var frame = stampBoxes != null && stampBoxes.TryGetValue(group.Key, out var sbox) ? sbox : box;
                    var mark = BakeMarkOf(o, frame);
                    if (mark != null) baked.Add(mark);
                }
            }
            if (baked.Count > 0) result[group.Key] = baked;
        }
        return result;
    }

    /// <summary>
    /// Binds the written native marks on pages that also carry model-only marks (shapes,
    /// pictures, stamps) to their annotations in the saved bytes, so the bake can order the
    /// model-only marks against them. Returns an empty map when there is nothing to bind or
    /// the binding fails; the pictures then go over the annotations.
    /// </summary>
    private static IReadOnlyDictionary<Guid, Galvorix.Core.Marks.MarkSource> AnchorsFor(
        IReadOnlyList<PdfOverlay> marks, IReadOnlyList<Galvorix.Core.Marks.Mark> written, byte[] live)
    {
        var modelOnlyPages = marks.Where(o => !o.IsNativeMark).Select(o => o.PageIndex).ToHashSet();
        // Binding is attempted only when some written native mark shares a page with a model-only
        // mark.
        if (modelOnlyPages.Count == 0 || !written.Any(m => modelOnlyPages.Contains(m.PageIndex)))
            return new Dictionary<Guid, Galvorix.Core.Marks.MarkSource>();
        try
        {
            return Galvorix.Core.Marks.MarkBinding.AfterSave(
                [.. written.Where(m => modelOnlyPages.Contains(m.PageIndex))], live).Sources;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("pictures", "Finding the page's notes for the pictures' order " +
                "failed; the pictures go over them.", ex);
            return new Dictionary<Guid, Galvorix.Core.Marks.MarkSource>();
        }
    }

    /// <summary>One mark's entry for the bake: pictures and signatures ride as
    /// <see cref="SaveBakeMark.Stamp"/>, other decoded overlays as
    /// <see cref="SaveBakeMark.Picture"/>, and an overlay whose pixels could not be decoded is
    /// drawn onto the page.</summary>
    private static SaveBakeMark? BakeMarkOf(PdfOverlay o, PageGeometry.Box box)
    {
        var rect = OverlayUserRect(o, box);
        // The negated comparisons also reject NaN sizes, which a plain width <= 0 test would let
        // through.
        if (!(rect.Width > 0) || !(rect.Height > 0)) return null;
        if (o.IsPicture)
        {
            if (PictureImport.DecodeRgba(o.ImagePng) is not (var rgba, var w, var h))
            {
                DiagnosticLogBuffer.Shared.Warn("pictures", "A picture's pixels did not decode at save; it was left out of the file.", null);
                return null;
            }
            // A JPEG picture keeps its source JPEG, so the save can write it verbatim.
            var jpeg = o.SourceJpeg ?? (PictureImport.IsPng(o.ImagePng)
                || Galvorix.Core.Pictures.StampPixels.JpegInfo(o.ImagePng) is null
                    ? null : new Galvorix.Core.Pictures.StampJpegSource(o.ImagePng,
                        Galvorix.Core.Pictures.StampPixels.Hash(rgba, w, h)));
            return new SaveBakeMark.Stamp(new Galvorix.Core.Pictures.PictureStamp(o.StampId,
                Galvorix.Core.Pictures.StampKind.Picture, new Galvorix.Core.Pictures.PictureBake(
                    rect, box.Rotation, o.PictureCrop, o.PictureBorder, w, h, rgba), null)
            { Jpeg = jpeg });
        }
        // Other overlays: decode the composited PNG to RGBA pixels; signatures keep their color.
        if (PictureImport.DecodeRgba(o.ImagePng) is (var stampRgba, var stampW, var stampH))
        {
            var bake = new Galvorix.Core.Pictures.PictureBake(rect, box.Rotation, Galvorix.Core.Pictures.ImageCrop.Unit, null,
                stampW, stampH, stampRgba);
            if (o.Kind != OverlayKind.Signature)
                return new SaveBakeMark.Picture(bake);
            return new SaveBakeMark.Stamp(new Galvorix.Core.Pictures.PictureStamp(o.StampId,
                Galvorix.Core.Pictures.StampKind.Signature, bake,
                SignatureColors.All.Contains(o.SignatureColor ?? "") ? o.SignatureColor! : "black"));
        }
        // Any mark the pixel decode could not read is drawn onto the page.
        return new SaveBakeMark.Drawn(rect, page => DrawOverlay(page, o));
    }

    /// <summary>
    /// Reorders each page's shape annotations, in place within the slots they already hold,
    /// into the plan's shape order. Placed-text and text-border annotations share those slots:
    /// one stays ahead of the next shape when it came first and no remaining shape overlaps it.
    /// A page whose annotations do not match the written shapes one-to-one is left alone.
    /// </summary>
    private static void StackShapesAsShown(PdfDocument doc,
        IReadOnlyList<Galvorix.Core.Shapes.ShapeModel> shapes, Galvorix.Core.Shapes.ShapeWriteResult written)
    {
        foreach (var page in shapes.GroupBy(s => s.PageIndex))
        {
            if (page.Key < 0 || page.Key >= doc.PageCount) continue;
            var pageDict = doc.Pages[page.Key];
            var annotsItem = pageDict.Elements["/Annots"];
            // /Annots may be stored directly or through a reference. Both forms resolve to the
            // same array, which is edited in place.
            var annots = annotsItem is PdfSharp.Pdf.Advanced.PdfReference { Value: PdfArray indirectAnnots }
                ? indirectAnnots
                : annotsItem as PdfArray;
            if (annots == null) continue;
            var byShape = page
                .Select(s => (ann: written.AnnotationOf(s.Id), rect: s.Bounds))
                .Where(x => x.ann != null)
                .Select(x => (ann: x.ann!, x.rect))
                .ToList();
            if (byShape.Count == 0) continue;
            // Keys compare by reference, so two annotation dictionaries with equal contents still
            // map to their own shapes.
            var byAnnotation = new Dictionary<PdfDictionary, int>(
                ReferenceEqualityComparer.Instance);
            for (var i = 0; i < byShape.Count; i++) byAnnotation[byShape[i].ann] = i;
            var slots = new List<int>();
            var shapeAnns = new List<(PdfItem item, int si, Galvorix.Core.Geometry.RectD rect)>();
            for (var x = 0; x < annots.Elements.Count; x++)
            {
                var element = annots.Elements[x];
                var member = element is PdfSharp.Pdf.Advanced.PdfReference { Value: PdfDictionary indirect }
                    ? indirect
                    : element as PdfDictionary;
                if (member == null) continue;
                if (byAnnotation.TryGetValue(member, out var si))
                {
                    slots.Add(x);
                    shapeAnns.Add((element, si, byShape[si].rect));
                }
                else if (PlacedTextReader.IsMember(member) || TextBorderSquares.IsSquare(member))
                {
                    slots.Add(x);
                    shapeAnns.Add((element, -1,
                        PlacedTextReader.ReadRect(member) ?? Galvorix.Core.Geometry.RectD.Null));
                }
            }
            // Every written shape must appear exactly once among this page's annotations. If any
            // is missing or repeated, reordering could drop or duplicate an annotation, so the
            // page is left as written.
            if (shapeAnns.Count(x => x.si >= 0) != byShape.Count) continue;
            if (shapeAnns.Where(x => x.si >= 0).Select(x => x.si).Distinct().Count() != byShape.Count) continue;
            // The array slots the shape annotations hold, the shapes in plan order, and the
            // text annotations with their own slots.
            var shapeAt = shapeAnns.Select((x, n) => (x, n)).Where(t => t.x.si >= 0)
                .Select(t => slots[t.n]).ToList();
            var ordered = shapeAnns.Where(x => x.si >= 0).OrderBy(x => x.si).ToList();
            var texts = shapeAnns.Select((x, n) => (x, slot: slots[n])).Where(t => t.x.si < 0).ToList();
            var reordered = new List<PdfItem>(shapeAnns.Count);
            var p = 0;
            var ti = 0;
            while (p < ordered.Count || ti < texts.Count)
            {
                // Take the next text annotation only while its slot comes before the next shape's
                // slot and no shape still to be placed overlaps it; otherwise the shape goes
                // first. Once every shape is placed, the remaining texts follow in their own
                // order.
                var takeText = ti < texts.Count
                    && (p >= ordered.Count || texts[ti].slot < shapeAt[p])
                    && !ordered.Skip(p).Any(sh => sh.rect.Intersects(texts[ti].x.rect));
                if (takeText || p >= ordered.Count)
                    reordered.Add(texts[ti++].x.item);
                else
                    reordered.Add(ordered[p++].item);
            }
            // If the new order matches the array item for item, the page is skipped and its
            // /Annots array is not rewritten.
            var unchanged = true;
            for (var m = 0; m < reordered.Count && unchanged; m++)
                unchanged = ReferenceEquals(annots.Elements[slots[m]], reordered[m]);
            if (unchanged) continue;
            // Only the collected slots are reassigned. Annotations that are neither shapes nor
            // text keep their positions, and the array keeps its length.
            var whole = annots.Elements.Cast<PdfItem>().ToList();
            for (var m = 0; m < reordered.Count; m++) whole[slots[m]] = reordered[m];
            annots.Elements.Clear();
            foreach (var item in whole) annots.Elements.Add(item);
        }
    }

    /// <summary>
    /// The overlay's rect in PDF user space: its display-space (top-left origin) rect on the
    /// page's displayed frame, mapped into the page box.
    /// </summary>
    internal static Galvorix.Core.Geometry.RectD OverlayUserRect(PdfOverlay overlay, in PageGeometry.Box box) =>
        PictureGeometry.ToUserFrame(PictureGeometry.ToDisplay(overlay,
            PageGeometry.DisplayedW(box), PageGeometry.DisplayedH(box)), box);

    /// <summary>
    /// Draws one overlay's PNG upright onto the page's content, at the rect the page geometry
    /// maps it to.
    /// </summary>
    private static void DrawOverlay(PdfPage page, PdfOverlay overlay)
    {
        var pngBytes = overlay.ImagePng;
        // Null or empty image bytes draw nothing.
        if (pngBytes is not { Length: > 0 }) return;
        // Geometry is reread from the page being drawn, not from the boxes captured at open.
        var gBox = PageGeometry.Read(page);
        var destination = PageGeometry.ToDrawRect(gBox,
            overlay.X, overlay.Y, overlay.Width, overlay.Height);
        using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
        using var ms = new MemoryStream(pngBytes, writable: false);
        using var image = XImage.FromStream(ms);
        PageGeometry.DrawImageUpright(gfx, image, gBox, destination);
    }

    /// <summary>
    /// Save as: writes the flattened PDF to a path the user chose. Flattens off the
    /// UI thread, then atomically replaces the destination — so the "Save as" and
    /// "overwrite original" flows are the same atomic write.
    /// </summary>
    public async Task SaveAsAsync(byte[] sourcePdf, OverlayDocument overlays, string destinationPath,
        IReadOnlyList<FormFieldEdit>? formEdits = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);
        // This path always uses the plain flatten overload, with no placed text and no shapes
        // passed in. ShapesProvider still supplies shapes if it is set.
        var bytes = await FlattenAsync(sourcePdf, overlays, formEdits, ct).ConfigureAwait(false);
        await WriteAtomicAsync(destinationPath, bytes, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> to <paramref name="destinationPath"/> atomically in
    /// one call: stream into a same-directory temp file, flush + fsync it (so the data is
    /// durable), then <see cref="File.Move(string,string,bool)"/> over the destination.
    /// On POSIX, rename(2) replaces the named dirent atomically, so <b>any open handle on
    /// the destination keeps pointing at the prior inode</b> until it closes — a caller
    /// holding such a handle must drop it before calling this, or the next read of that
    /// handle yields the old bytes. Cross-device moves take the .NET copy+delete fallback,
    /// which is not atomic.
    /// </summary>
    public static async Task WriteAtomicAsync(
        string destinationPath, byte[] bytes, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);
        ArgumentNullException.ThrowIfNull(bytes);

        // The full path is resolved first, so a bare file name still gives its directory for
        // creation and for the directory fsync.
        var dir = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // Capture the destination's Unix mode before the temp file is created (the temp file
        // gets umask defaults), so a save over an existing file keeps its permissions.
        var preserveMode = TryGetUnixFileMode(destinationPath);

        // The temp file sits beside the destination, so File.Move stays on one filesystem and is a
        // rename. The GUID keeps concurrent saves to the same path from colliding.
        var temp = destinationPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write,
                FileShare.None, bufferSize: 1 << 16, useAsync: true))
            {
                await fs.WriteAsync(bytes, ct).ConfigureAwait(false);
                await fs.FlushAsync(ct).ConfigureAwait(false);
                // FlushAsync only empties the managed buffer. Flush(true) also forces the OS to
                // write the data to disk before the rename makes the file visible.
                fs.Flush(flushToDisk: true);    // fsync the data before the rename
            }
            // Best-effort restore: File.SetUnixFileMode is POSIX-only.
            if (preserveMode is { } mode && !OperatingSystem.IsWindows())
            {
                // A failure to set the mode is swallowed, so the save can go ahead with default
                // permissions.
                try { File.SetUnixFileMode(temp, mode); }
                catch { /* read-only fs etc. — the rename still happens */ }
            }
            // On any failure before this line, the destination is untouched. After it, the new
            // bytes are in place.
            File.Move(temp, destinationPath, overwrite: true);
            // fsync the containing directory so the rename's metadata change
            // (the dirent update) is durable across power loss.
            FsyncDirectory(dir);
        }
        catch
        {
            // The temp file is removed on any failure, including cancellation, and the original
            // exception is rethrown.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { /* best effort */ }
            throw;
        }
    }

    private static UnixFileMode? TryGetUnixFileMode(string path)
    {
        try
        {
            // Windows has no Unix mode, and a new destination has nothing to keep, so both return
            // null.
            return OperatingSystem.IsWindows() || !File.Exists(path)
                ? null
                : File.GetUnixFileMode(path);
        }
        catch
        {
            return null; // best-effort: any stat / permission error falls through to the default umask
        }
    }

    private static void FsyncDirectory(string? dir)
    {
        if (string.IsNullOrEmpty(dir) || OperatingSystem.IsWindows()) return;
        try
        {
            // A directory cannot be opened with new FileStream(path). The handle is opened through
            // File.OpenHandle and then wrapped so Flush(true) can fsync it.
            using var dirHandle = new FileStream(
                File.OpenHandle(dir, FileMode.Open, FileAccess.Read,
                                FileShare.ReadWrite, FileOptions.None), FileAccess.Read);
            dirHandle.Flush(flushToDisk: true);
        }
        // Best-effort: if opening the directory handle or fsyncing it fails (read-only fs,
        // permission, etc.) the rename has already happened — the file isn't gone, just not
        // fully durable across a crash. Don't fail the caller for it.
        catch { }
    }

    /// <param name="Live">The written bytes before the bake — the file the written marks
    /// map to.</param>
    /// <param name="File">The returned save bytes (bake applied).</param>
    /// <param name="Marks">The native marks written, in session order.</param>
    /// <param name="StampsBaked">True when the save could not keep pictures and signatures
    /// as marks and drew them into their pages.</param>
    public sealed record WriteOutput(
        byte[] Live, byte[] File,
        IReadOnlyList<Galvorix.Core.Marks.Mark> Marks)
    {
        public bool StampsBaked { get; init; }
    }
}
