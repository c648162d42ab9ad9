#nullable enable

using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.Globalization;
using System.Text;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pictures;
using Galvorix.Core.Pdf;

namespace Galvorix.Core.Shapes;

/// <summary>
/// Bakes shapes into page content as native vector operators.
/// Each one is its form XObject drawn with <c>Do</c> inside its own
/// <c>q … Q</c>, translated to the shape's rectangle.
/// </summary>
public static class ShapeBaker
{
    /// <summary>
    /// Bake a page's shapes into content. <paramref name="shapes"/> must be
    /// the page's complete set; each baked shape's own annotation is removed,
    /// and every sibling annotation stays. Returns the number of shapes
    /// appended.
    /// </summary>
    public static int Bake(PdfDocument doc, int pageIndex,
        IReadOnlyList<ShapeModel> shapes, ShapeWriteResult? written = null)
    {
        // A null document or list throws, unlike a bad page index or an empty list, which quietly
        // bake nothing.
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(shapes);
        if (pageIndex < 0 || pageIndex >= doc.PageCount || shapes.Count == 0)
        {
            return 0;
        }

        var page = doc.Pages[pageIndex];
        var xobjects = PageContent.OwnXObjects(doc, page);
        // Read once before the loop, so every model matches against the page's annotations as they
        // stood before this bake.
        var existing = ShapeReader.FileShapes(page, pageIndex);
        // Each file shape can be claimed by one model only, so two models with the same source
        // never remove the same annotation twice.
        var claimed = new HashSet<FileShape>();
        // Compared by reference: two annotation dictionaries with equal contents are still
        // different annotations.
        var leaving = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);

        var content = new StringBuilder();
        foreach (var model in shapes)
        {
            ArgumentNullException.ThrowIfNull(model, nameof(shapes));
            // The model's line weight is free-typed; fit the style to the
            // shape's kind before drawing it.
            var fitted = model with { Style = model.Style.FittedTo(model.Kind) };
            // Fragments collect in model order, so later shapes paint over earlier ones.
            content.Append(Draw(doc, xobjects, fitted));

            // Its own annotation is decode-and-forget once the content has it;
            // one edited into place this session goes stale and goes too.
            var selfDict = written?.AnnotationOf(fitted.Id);
            // Recorded before the lookup below, whether or not an annotation is found.
            written?.Baked(fitted.Id);
            if (selfDict is null)
            {
                var self = ShapeWriter.Find(existing, claimed, fitted.Source);
                if (self is not null)
                {
                    claimed.Add(self);
                    selfDict = self.Dict;
                }
            }
            if (selfDict is not null)
            {
                leaving.Add(selfDict);
            }
        }

        // One append for the whole run, so the page gains a single q/Q-wrapped fragment rather
        // than one per shape.
        PageContent.Append(doc, page, content.ToString());
        RemoveAnnots(page, leaving);
        // Counts every model drawn, including ones that had no annotation to remove.
        return shapes.Count;
    }

    /// <summary>
    /// Applies <paramref name="steps"/> to one page in order.
    /// A run of pictures or shapes bakes in one pass, and a client step draws
    /// on the page itself; so a mixed sequence bakes each run where it falls
    /// and a saved document keeps its marks in the order they were made.
    /// </summary>
    public static void BakeInOrder(
        PdfDocument doc,
        int pageIndex,
        IReadOnlyList<BakeStep> steps,
        ShapeWriteResult? written = null)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(steps);
        if (pageIndex < 0 || pageIndex >= doc.PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        }

        var page = doc.Pages[pageIndex];
        // The index advances inside each case, since a picture or shape case consumes a whole run
        // of steps.
        var i = 0;
        while (i < steps.Count)
        {
            switch (steps[i])
            {
                case BakeStep.Picture:
                {
                    var pictures = new List<PictureBake>();
                    // Gathers consecutive picture steps only; a shape or client step ends the run,
                    // so the order of marks on the page follows the list.
                    while (i < steps.Count && steps[i] is BakeStep.Picture p)
                    {
                        pictures.Add(p.Bake);
                        i++;
                    }
                    PictureBaker.Bake(page, pictures);
                    break;
                }
                case BakeStep.Shape:
                {
                    var models = new List<ShapeModel>();
                    while (i < steps.Count && steps[i] is BakeStep.Shape s)
                    {
                        models.Add(s.Model);
                        i++;
                    }
                    // A run that is all shapes is baked with one Bake call, and so one content
                    // append.
                    Bake(doc, pageIndex, models, written);
                    break;
                }
                case BakeStep.Client c:
                    c.Draw(page);
                    i++;
                    break;
                // Every real step kind is matched above, so only a null entry reaches here.
                default:
                    throw new ArgumentException($"Step {i} is null.", nameof(steps));
            }
        }
    }

    /// <summary>
    /// The content-stream fragment for one shape: its form XObject named and
    /// drawn with the CTM translated to the shape's written rectangle.
    /// </summary>
    internal static string Draw(PdfDocument doc, PdfDictionary xobjects, ShapeModel model)
    {
        // The translation uses the written rectangle, while the form itself is built from the raw
        // bounds.
        var rect = ShapeAppearance.Written(model.Bounds);
        var form = ShapeAppearance.Form(doc, model.Paint, model.Bounds);

        // A fresh name per shape, so a second shape on the page never overwrites the first one's
        // entry.
        var name = PageContent.FreeName(xobjects, "/BravelyShape");
        xobjects.Elements[name] = form.Reference;
        // Invariant culture keeps the decimal point a dot; a comma would break the content-stream
        // syntax.
        return string.Create(CultureInfo.InvariantCulture,
            $"q 1 0 0 1 {ShapeAppearance.N(rect.MinX)} {ShapeAppearance.N(rect.MinY)} cm {name} Do Q\n");
    }

    /// <summary>
    /// Remove the annotations in <paramref name="leaving"/> from the page's
    /// <c>/Annots</c>. Siblings stay.
    /// </summary>
    internal static void RemoveAnnots(PdfPage page, HashSet<PdfDictionary> leaving)
    {
        // Nothing to remove, so the page's /Annots is left exactly as stored.
        if (leaving.Count == 0)
        {
            return;
        }

        var annots = PlacedTextReader.Annots(page);
        if (annots is null)
        {
            return;
        }

        // Entries that don't resolve to a dictionary are kept rather than dropped.
        var keep = annots.Elements
            .Where(item => PlacedTextReader.Resolve(item) is not { } dict || !leaving.Contains(dict))
            .ToList();
        // Rebuilt in place, so the page keeps the same /Annots array and sibling order is
        // preserved.
        annots.Elements.Clear();
        foreach (var item in keep)
        {
            annots.Elements.Add(item);
        }
    }
}
