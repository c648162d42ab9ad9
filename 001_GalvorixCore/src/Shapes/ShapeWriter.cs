using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;

namespace Galvorix.Core.Shapes;

/// <summary>
/// Writes shapes as annotations tagged with the private keys <see cref="ShapeReader"/> decodes: lines and
/// arrows as <c>/Line</c>, rectangles and squares as <c>/Square</c>, circles and ovals as <c>/Circle</c>,
/// stars as <c>/Ink</c>; each with its appearance form (<see cref="ShapeAppearance"/>) over its rect.
/// </summary>
public static class ShapeWriter
{
    /// <summary>
    /// Makes the document's shapes <paramref name="shapes"/>: the complete set. A shape whose source
    /// annotation is on its page stays as it is when unchanged and is rewritten in place otherwise; a new
    /// one goes on top; our shape annotations the list no longer holds leave their page.
    /// </summary>
    public static ShapeWriteResult Apply(PdfDocument doc, IReadOnlyList<ShapeModel> shapes)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(shapes);
        int untouched = 0, moved = 0, redrawn = 0, created = 0, removed = 0;
        var written = new Dictionary<Guid, (PdfDictionary Annotation, ShapeModel Model)>();
        for (var p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            var existing = ShapeReader.FileShapes(page, p);
            var claimed = new HashSet<FileShape>();
            var fresh = new List<PdfItem>();
            foreach (var model in shapes.Where(s => s.PageIndex == p))
            {
                // The style is free-typed; the kind decides what of it is drawn.
                var fitted = model with { Style = model.Style.FittedTo(model.Kind) };
                var self = fitted.Source is { } source ? Find(existing, claimed, source) : null;
                if (self is not null)
                {
                    claimed.Add(self);
                    written[fitted.Id] = (self.Dict, fitted);
                    if (self.Model.Source.Describes(fitted))
                    {
                        untouched++;
                        continue;
                    }
                    if (self.Model.Kind == fitted.Kind && self.Model.Style.Equals(fitted.Style)) moved++;
                    else redrawn++;
                    Fill(doc, self.Dict, fitted);
                    continue;
                }
                var d = new PdfDictionary(doc);
                d.Elements["/Type"] = new PdfName("/Annot");
                Fill(doc, d, fitted);
                doc.Internals.AddObject(d);
                fresh.Add(d.Reference!);
                written[fitted.Id] = (d, fitted);
                created++;
            }

            var leaving = new HashSet<PdfDictionary>(existing.Where(f => !claimed.Contains(f)).Select(f => f.Dict),
                ReferenceEqualityComparer.Instance);
            removed += leaving.Count;
            ShapeBaker.RemoveAnnots(page, leaving);
            if (fresh.Count == 0) continue;
            var annots = PlacedTextReader.Annots(page);
            if (annots is null)
            {
                annots = new PdfArray(doc);
                page.Elements["/Annots"] = annots;
            }
            foreach (var item in fresh)
                annots.Elements.Add(item);
        }
        return new ShapeWriteResult(untouched, moved, redrawn, created, removed, written);
    }

    /// <summary>
    /// The file shape <paramref name="source"/> names and nobody has claimed: the same indirect object
    /// when it has one on the page, else the first shape holding what the source says.
    /// </summary>
    internal static FileShape? Find(List<FileShape> pageShapes, HashSet<FileShape> used, ShapeSource source)
    {
        if (source is null) return null;
        if (source.ObjectNumber > 0)
        {
            var same = pageShapes.FirstOrDefault(f => !used.Contains(f)
                && f.Dict.Reference?.ObjectID is { } id
                && id.ObjectNumber == source.ObjectNumber && id.GenerationNumber == source.Generation);
            if (same is not null) return same;
        }
        return pageShapes.FirstOrDefault(f => !used.Contains(f) && source.Describes(f.Model));
    }

    /// <summary>Writes every key the reader reads for the shape, clearing the ones its kind leaves out.</summary>
    private static void Fill(PdfDocument doc, PdfDictionary d, ShapeModel model)
    {
        foreach (var key in Owned)
            d.Elements.Remove(key);
        var style = model.Style;
        var rect = ShapeAppearance.Written(model.Bounds);
        var ink = style.Color;
        d.Elements["/Subtype"] = new PdfName(model.Kind switch
        {
            ShapeKind.Line or ShapeKind.Arrow => "/Line",
            ShapeKind.Circle or ShapeKind.Oval => "/Circle",
            ShapeKind.Star => "/Ink",
            _ => "/Square",
        });
        d.Elements["/Rect"] = new PdfArray(doc, ShapeAppearance.Number(rect.MinX), ShapeAppearance.Number(rect.MinY),
            ShapeAppearance.Number(rect.MaxX), ShapeAppearance.Number(rect.MaxY));
        // Printed, like the page it sits on.
        d.Elements["/F"] = new PdfInteger(4);
        d.Elements[ShapeReader.KeyKind] = PdfTextString.Create(model.Kind.RawValue());
        d.Elements["/C"] = Colour(doc, ink);
        var bs = new PdfDictionary(doc);
        bs.Elements["/W"] = ShapeAppearance.Number(style.Weight);
        d.Elements["/BS"] = bs;
        d.Elements[ShapeReader.KeyOpacity] = ShapeAppearance.Number(style.Opacity);
        d.Elements["/CA"] = ShapeAppearance.Number(style.Opacity);
        if (model.IsLine)
        {
            d.Elements["/L"] = new PdfArray(doc, ShapeAppearance.Number(model.Start.X), ShapeAppearance.Number(model.Start.Y),
                ShapeAppearance.Number(model.End.X), ShapeAppearance.Number(model.End.Y));
            if (model.Kind == ShapeKind.Arrow)
                d.Elements["/LE"] = new PdfArray(doc, new PdfName("/None"), new PdfName("/OpenArrow"));
        }
        else if (model.Kind == ShapeKind.Star)
        {
            // An ink annotation says neither fill nor an exact weight or ink: the private keys do.
            if (style.Filled) d.Elements[ShapeReader.KeyFilled] = PdfTextString.Create("1");
            d.Elements[ShapeReader.KeyWeight] = ShapeAppearance.Number(style.Weight);
            d.Elements[ShapeReader.KeyInk] = PdfTextString.Create(style.Ink);
            var inkList = new PdfArray(doc);
            foreach (var op in model.Paint.Path.Ops)
            {
                if (op.Verb == ShapePathVerb.MoveTo) inkList.Elements.Add(new PdfArray(doc));
                if (op.Verb == ShapePathVerb.Close || inkList.Elements.Count == 0) continue;
                var stroke = (PdfArray)inkList.Elements[^1];
                stroke.Elements.Add(ShapeAppearance.Number(op.EndPoint.X));
                stroke.Elements.Add(ShapeAppearance.Number(op.EndPoint.Y));
            }
            d.Elements["/InkList"] = inkList;
        }
        else if (style.Filled)
        {
            // The interior is what says a closed shape is filled.
            d.Elements["/IC"] = Colour(doc, ink);
        }
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = ShapeAppearance.Form(doc, model.Paint, model.Bounds).Reference;
        d.Elements["/AP"] = ap;
    }

    private static PdfArray Colour(PdfDocument doc, Color.Rgb24 c) => new(doc,
        new PdfReal(ShapeAppearance.Component(c.R)), new PdfReal(ShapeAppearance.Component(c.G)),
        new PdfReal(ShapeAppearance.Component(c.B)));

    /// <summary>The keys a shape's kind and style decide, cleared before a rewrite.</summary>
    private static readonly string[] Owned =
    [
        "/L", "/LE", "/IC", "/InkList", "/CA", "/ca", "/Border", "/BE", "/AS", "/AP",
        ShapeReader.KeyOpacity, ShapeReader.KeyFilled, ShapeReader.KeyWeight, ShapeReader.KeyInk,
    ];
}
