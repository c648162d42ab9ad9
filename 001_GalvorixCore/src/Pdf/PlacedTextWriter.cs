using System.Globalization;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;
using PdfSharp.Pdf;

namespace Galvorix.Core.Pdf;

/// <summary>
/// Writes placed Text Boxes into a page's annotations: the writing half of <see cref="PlacedTextReader"/>.
/// Every member line is one <c>/FreeText</c> annotation carrying the <c>/BravelyText*</c> keys the reader
/// decodes, with an appearance drawn in an embedded subset of the group's face.
/// </summary>
public static class PlacedTextWriter
{
    /// <summary>
    /// The page's visible box: the crop box, else the media box, else the page size PDFsharp reports.
    /// </summary>
    public static RectD PageBox(PdfPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        var box = page.EffectiveCropBoxReadOnly;
        // Neither box set: the page's own size, from the origin.
        return box.IsZero
            ? new RectD(0, 0, page.Width.Point, page.Height.Point)
            : RectD.FromEdges(box.X1, box.Y1, box.X2, box.Y2);
    }

    /// <summary>
    /// Makes the document's Text Boxes <paramref name="groups"/>: the complete set, page by page. A group
    /// the file already holds unchanged stays untouched, one only moved keeps its appearance and gets its
    /// new rects, any other change rewrites its lines in their old place, new groups go on top, and file
    /// groups the list no longer holds leave the page. The border squares follow last.
    /// </summary>
    public static PlacedTextWriteSummary Apply(PdfDocument doc, IReadOnlyList<PlacedTextGroup> groups, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(catalog);

        AppearanceWriter appearances = new(doc);
        int untouched = 0, moved = 0, rewritten = 0, created = 0, removed = 0, membersRemoved = 0, borders = 0;
        for (int p = 0; p < doc.PageCount; p++)
        {
            PdfPage page = doc.Pages[p];
            List<FileGroup> files = PlacedTextReader.FileGroups(page, p);
            Dictionary<string, FileGroup> byId = new(StringComparer.Ordinal);
            foreach (FileGroup f in files)
                byId.TryAdd(f.Id, f);

            HashSet<string> kept = new(StringComparer.Ordinal);
            // A rewritten group's new lines take the place of its first old line, so its stacking holds.
            Dictionary<PdfDictionary, List<PdfItem>> inPlace = new(ReferenceEqualityComparer.Instance);
            HashSet<PdfDictionary> leaving = new(ReferenceEqualityComparer.Instance);
            List<PdfItem> fresh = [];
            foreach (PlacedTextGroup g in groups.Where(g => g.PageIndex == p))
            {
                if (byId.TryGetValue(g.Id, out FileGroup? file) && kept.Add(g.Id))
                {
                    PlacedTextGroup was = PlacedTextReader.ToModel(file, p, catalog);
                    if (g.KeepsAppearance && SameWords(was, g) && SameSizes(was, g))
                    {
                        if (SameRects(was, g) && was.Lanes.Equals(g.Lanes))
                        {
                            untouched++;
                            continue;
                        }
                        // Only moved: the appearance is relative to /Rect, so the rects and lanes move alone.
                        for (int i = 0; i < file.Members.Count; i++)
                        {
                            file.Members[i].Dict.Elements["/Rect"] = RectArray(doc, g.Members[i].Rect);
                            if (!file.Legacy)
                                file.Members[i].Dict.Elements[PlacedTextReader.KeyLanes] = PdfTextString.Create(g.Lanes.Encode());
                        }
                        moved++;
                        continue;
                    }
                    foreach (FileMember m in file.Members)
                        leaving.Add(m.Dict);
                    membersRemoved += file.Members.Count;
                    if (!Equals(was.Border, g.Border)) borders++;
                    inPlace[file.Members[0].Dict] = [.. g.Members.Select(m => Member(doc, appearances, g, m, catalog))];
                    rewritten++;
                    continue;
                }
                if (g.Border is not null) borders++;
                fresh.AddRange(g.Members.Select(m => Member(doc, appearances, g, m, catalog)));
                created++;
            }

            // File groups the list no longer holds leave the page.
            foreach (FileGroup file in files.Where(f => !kept.Contains(f.Id)))
            {
                foreach (FileMember m in file.Members)
                    leaving.Add(m.Dict);
                membersRemoved += file.Members.Count;
                if (!file.Legacy && TextBorderCodec.Decode(file.Members[0].BorderKey) is not null) borders++;
                removed++;
            }

            if (leaving.Count == 0 && fresh.Count == 0)
                continue;
            PdfArray? annots = PlacedTextReader.Annots(page);
            if (annots == null)
            {
                annots = new PdfArray(doc);
                page.Elements["/Annots"] = annots;
            }
            List<PdfItem> rebuilt = [];
            foreach (PdfItem item in annots.Elements)
            {
                PdfDictionary? d = PlacedTextReader.Resolve(item);
                if (d != null && inPlace.TryGetValue(d, out List<PdfItem>? lines))
                    rebuilt.AddRange(lines);
                if (d == null || !leaving.Contains(d))
                    rebuilt.Add(item);
            }
            rebuilt.AddRange(fresh);
            // Rebuilt in place, so an indirect /Annots array stays the one the page refers to.
            annots.Elements.Clear();
            foreach (PdfItem item in rebuilt)
                annots.Elements.Add(item);
        }

        // Subsets are final only once every line has been queued.
        appearances.Flush();
        TextBorderSyncSummary squares = TextBorderSquares.Sync(doc);
        return new PlacedTextWriteSummary(untouched, moved, rewritten, created, removed, membersRemoved)
        {
            BordersChanged = borders,
            Squares = squares,
        };
    }

    /// <summary>One member line as a new indirect <c>/FreeText</c> annotation; its appearance is queued.</summary>
    private static PdfItem Member(PdfDocument doc, AppearanceWriter appearances, PlacedTextGroup g,
        PlacedTextMember member, FontCatalog catalog)
    {
        PlacedTextStyle style = g.Style;
        PdfDictionary d = new(doc);
        d.Elements["/Type"] = new PdfName("/Annot");
        d.Elements["/Subtype"] = new PdfName("/FreeText");
        d.Elements["/Rect"] = RectArray(doc, member.Rect);
        d.Elements["/Contents"] = PdfTextString.Create(member.Contents);
        d.Elements["/DA"] = new PdfString(DefaultAppearance.ForPlacedText(style.StoredFace, TextFont.Quantize(style.Size), style.Color));
        // Printed, like the page it sits on.
        d.Elements["/F"] = new PdfInteger(4);
        d.Elements[PlacedTextReader.KeyText] = PdfTextString.Create("1");
        d.Elements[PlacedTextReader.KeyGroup] = PdfTextString.Create(g.Id);
        d.Elements[PlacedTextReader.KeyLine] = PdfTextString.Create(member.Line.ToString(CultureInfo.InvariantCulture));
        d.Elements[PlacedTextReader.KeyFull] = PdfTextString.Create(g.Text);
        d.Elements[PlacedTextReader.KeyLanes] = PdfTextString.Create(g.Lanes.Encode());
        d.Elements[PlacedTextReader.KeyFont] = PdfTextString.Create(style.FontKey);
        if (g.Border is { } border)
            d.Elements[PlacedTextReader.KeyBorder] = PdfTextString.Create(TextBorderCodec.Encode(border));
        // Left and a fit-content width are the absent values, so they are never stamped.
        if (TextBoxAlignmentCodec.Encode(g.Alignment) is { } align)
            d.Elements[PlacedTextReader.KeyAlign] = PdfTextString.Create(align);
        if (TextBoxAlignmentCodec.EncodeWidthSet(g.WidthSet) is { } widthSet)
            d.Elements[PlacedTextReader.KeyWidthSet] = PdfTextString.Create(widthSet);
        doc.Internals.AddObject(d);
        appearances.Queue(d, member.Rect, member.Contents, new TextFont(catalog.ResolveOrSystem(style.Face), style.Size), style.Color);
        return d.Reference!;
    }

    /// <summary>Same words, style, chrome and lines: nothing the appearance shows differs.</summary>
    private static bool SameWords(PlacedTextGroup a, PlacedTextGroup b)
        => a.Text == b.Text && a.Style.Equals(b.Style) && Equals(a.Border, b.Border)
           && a.Alignment == b.Alignment && a.WidthSet == b.WidthSet
           && a.Members.Count == b.Members.Count
           && a.Members.Zip(b.Members).All(t => t.First.Line == t.Second.Line && t.First.Contents == t.Second.Contents);

    /// <summary>Every line keeps its rect's size, so its appearance still fits.</summary>
    private static bool SameSizes(PlacedTextGroup a, PlacedTextGroup b)
        => a.Members.Zip(b.Members).All(t => Near(t.First.Rect.Width, t.Second.Rect.Width) && Near(t.First.Rect.Height, t.Second.Rect.Height));

    private static bool SameRects(PlacedTextGroup a, PlacedTextGroup b)
        => a.Members.Zip(b.Members).All(t => Near(t.First.Rect.MinX, t.Second.Rect.MinX) && Near(t.First.Rect.MinY, t.Second.Rect.MinY));

    private static bool Near(double a, double b) => Math.Abs(a - b) < 0.01;

    private static PdfArray RectArray(PdfDocument doc, RectD r)
        => new(doc, AppearanceWriter.Real(r.MinX), AppearanceWriter.Real(r.MinY), AppearanceWriter.Real(r.MaxX), AppearanceWriter.Real(r.MaxY));
}
