using System.Globalization;
using Galvorix.Core.Color;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;

namespace Galvorix.Core.Marks;

/// <summary>
/// Writes marks as the annotations <see cref="MarkReader"/> reads back: highlights, ink, notes,
/// replacement text and covers, each with its appearance.
/// </summary>
public static class MarkWriter
{
    /// <summary>
    /// Makes the document's marks <paramref name="marks"/>: the complete set. A mark whose source
    /// annotation is still on its page is left as it is when unchanged (and the page not turned since),
    /// rewritten in place otherwise; a mark without one is added on top; a mark annotation the list
    /// no longer holds leaves its page.
    /// </summary>
    public static void Apply(PdfDocument doc, IReadOnlyList<Mark> marks, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(marks);
        ArgumentNullException.ThrowIfNull(catalog);
        MarkAppearanceWriter appearances = new(doc, catalog);
        for (var p = 0; p < doc.PageCount; p++)
        {
            PdfPage page = doc.Pages[p];
            var rotate = PageThumbnail.Rotation(page);
            List<FileMark> files = MarkReader.FileMarks(page, p);
            var claimed = new HashSet<FileMark>();
            List<PdfItem> fresh = [];
            foreach (var mark in marks.Where(m => m.PageIndex == p))
            {
                var self = mark.Source is { } source ? Find(files, claimed, source) : null;
                if (self is not null)
                {
                    claimed.Add(self);
                    // Unchanged since it was read, on a page not turned since: the file's own annotation stands.
                    if (mark.Source!.Describes(mark) && mark.Source.PageRotate == rotate && self.Model.SameContent(mark))
                        continue;
                    Fill(doc, appearances, self.Dict, mark, rotate);
                    continue;
                }
                PdfDictionary d = new(doc);
                d.Elements["/Type"] = new PdfName("/Annot");
                Fill(doc, appearances, d, mark, rotate);
                doc.Internals.AddObject(d);
                fresh.Add(d.Reference!);
            }

            var leaving = new HashSet<PdfDictionary>(files.Where(f => !claimed.Contains(f)).Select(f => f.Dict),
                ReferenceEqualityComparer.Instance);
            if (leaving.Count == 0 && fresh.Count == 0)
                continue;
            var annots = PlacedTextReader.Annots(page);
            if (annots is null)
            {
                annots = new PdfArray(doc);
                page.Elements["/Annots"] = annots;
            }
            var rebuilt = annots.Elements
                .Where(item => PlacedTextReader.Resolve(item) is not { } d || !leaving.Contains(d))
                .Concat(fresh)
                .ToList();
            // Rebuilt in place, so an indirect /Annots array stays the one the page refers to.
            annots.Elements.Clear();
            foreach (var item in rebuilt)
                annots.Elements.Add(item);
        }
        appearances.Flush();
    }

    /// <summary>Gives every mark annotation that has no normal appearance one drawn from its model.</summary>
    public static void DrawMissingAppearances(PdfDocument doc, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(catalog);
        MarkAppearanceWriter appearances = new(doc, catalog);
        for (var p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            var rotate = PageThumbnail.Rotation(page);
            foreach (var f in MarkReader.FileMarks(page, p))
                if (MarkReader.Normal(f.Dict) is null)
                    Draw(appearances, f.Dict, f.Model, rotate);
        }
        appearances.Flush();
    }

    /// <summary>
    /// The file mark <paramref name="source"/> names: the same indirect object when it has one,
    /// else the first unclaimed one holding the same content.
    /// </summary>
    private static FileMark? Find(List<FileMark> files, HashSet<FileMark> claimed, MarkSource source)
    {
        if (source.ObjectNumber > 0)
        {
            var same = files.FirstOrDefault(f => !claimed.Contains(f)
                && f.Dict.Reference?.ObjectID is { } id
                && id.ObjectNumber == source.ObjectNumber && id.GenerationNumber == source.Generation);
            if (same is not null) return same;
        }
        return files.FirstOrDefault(f => !claimed.Contains(f) && f.Model.SameContent(source.FileState));
    }

    /// <summary>Writes every key the reader reads for the mark's kind, dropping the ones a kind does not use.</summary>
    private static void Fill(PdfDocument doc, MarkAppearanceWriter appearances, PdfDictionary d, Mark mark, int rotate)
    {
        foreach (var key in Owned)
            d.Elements.Remove(key);
        // A pair name is the writer's own; any other /NM stays.
        if (MarkReader.IsPairName(PdfTextString.Read(d.Elements["/NM"])))
            d.Elements.Remove("/NM");
        // Printed, like the page it sits on.
        d.Elements["/F"] = new PdfInteger(4);
        d.Elements["/Rect"] = Numbers(doc, mark.Bounds.MinX, mark.Bounds.MinY, mark.Bounds.MaxX, mark.Bounds.MaxY);
        switch (mark)
        {
            case HighlightMark h:
                d.Elements["/Subtype"] = new PdfName("/Highlight");
                d.Elements["/QuadPoints"] = Numbers(doc, [.. h.Quads.SelectMany(q => new[]
                {
                    q.TopLeft.X, q.TopLeft.Y, q.TopRight.X, q.TopRight.Y,
                    q.BottomLeft.X, q.BottomLeft.Y, q.BottomRight.X, q.BottomRight.Y,
                })]);
                d.Elements["/C"] = Numbers(doc, MarkPalette.Components(h.Ink));
                d.Elements["/CA"] = MarkAppearanceWriter.Real(Math.Clamp(h.Opacity, 0, 1));
                break;
            case InkMark ink:
                d.Elements["/Subtype"] = new PdfName("/Ink");
                var inkList = new PdfArray(doc);
                foreach (var path in ink.Paths)
                    inkList.Elements.Add(Numbers(doc, [.. path.SelectMany(pt => new[] { pt.X, pt.Y })]));
                d.Elements["/InkList"] = inkList;
                d.Elements["/C"] = Numbers(doc, MarkPalette.Components(ink.Ink));
                d.Elements["/BS"] = Border(doc, ink.Weight);
                break;
            case NoteMark note:
                d.Elements["/Subtype"] = new PdfName("/FreeText");
                d.Elements["/Contents"] = PdfTextString.Create(note.Text);
                d.Elements["/DA"] = new PdfString(Da(note.Face, note.Size, note.Ink));
                if (note.Background is { } background)
                    d.Elements["/C"] = Numbers(doc, MarkPalette.Components(background));
                if (note.UserSized)
                    d.Elements[MarkReader.KeyUserSized] = PdfTextString.Create("1");
                // Left is the absent /Q.
                if (note.Alignment is 1 or 2)
                    d.Elements["/Q"] = new PdfInteger(note.Alignment);
                d.Elements["/BS"] = Border(doc, 0);
                break;
            case ReplacementMark replacement:
                d.Elements["/Subtype"] = new PdfName("/FreeText");
                d.Elements["/Contents"] = PdfTextString.Create(replacement.Text);
                d.Elements["/DA"] = new PdfString(Da(replacement.Face, replacement.Size, replacement.Ink));
                Pair(d, replacement.PairId, MarkReader.RoleText);
                d.Elements["/BS"] = Border(doc, 0);
                break;
            case CoverMark cover:
                d.Elements["/Subtype"] = new PdfName("/Square");
                // White inside is what makes an unpaired square a cover.
                d.Elements["/IC"] = Numbers(doc, 1, 1, 1);
                d.Elements["/C"] = Numbers(doc, 1, 1, 1);
                d.Elements["/BS"] = Border(doc, 0);
                if (cover.PairId is { } pairId)
                    Pair(d, pairId, MarkReader.RoleCover);
                break;
        }
        Draw(appearances, d, mark, rotate);
    }

    /// <summary>The mark's appearance; text appearances wait for the writer's flush.</summary>
    private static void Draw(MarkAppearanceWriter appearances, PdfDictionary d, Mark mark, int rotate)
    {
        switch (mark)
        {
            case HighlightMark h: appearances.Highlight(d, h); break;
            case InkMark ink: appearances.Ink(d, ink); break;
            case NoteMark note: appearances.QueueNote(d, note, rotate); break;
            case ReplacementMark replacement: appearances.QueueReplacement(d, replacement, rotate); break;
            case CoverMark cover: appearances.Cover(d, cover.Rect); break;
        }
    }

    private static void Pair(PdfDictionary d, string id, string role)
    {
        d.Elements[MarkReader.KeyEditPair] = PdfTextString.Create(MarkReader.EditPairValue(id, role));
        d.Elements["/NM"] = PdfTextString.Create(MarkReader.PairName(id, role));
    }

    /// <summary>The face, size and ink as a /DA string.</summary>
    private static string Da(string face, double size, string ink) =>
        $"/{face} {MarkAppearanceWriter.N(size)} Tf {GenericRgb.DaColour(Rgb24.Parse(ink) ?? Rgb24.Black)}";

    private static PdfDictionary Border(PdfDocument doc, double width)
    {
        var bs = new PdfDictionary(doc);
        bs.Elements["/W"] = MarkAppearanceWriter.Real(width);
        return bs;
    }

    private static PdfArray Numbers(PdfDocument doc, params double[] values)
    {
        var array = new PdfArray(doc);
        foreach (var v in values)
            array.Elements.Add(MarkAppearanceWriter.Real(v));
        return array;
    }

    /// <summary>The keys a mark's kind decides, cleared before a rewrite so no other kind's stay behind.</summary>
    private static readonly string[] Owned =
    [
        "/Subtype", "/Rect", "/QuadPoints", "/InkList", "/C", "/IC", "/CA", "/ca", "/BS", "/Border", "/BE", "/RD",
        "/Contents", "/DA", "/DS", "/RC", "/Q", "/AP", "/AS", MarkReader.KeyUserSized, MarkReader.KeyEditPair,
    ];
}
