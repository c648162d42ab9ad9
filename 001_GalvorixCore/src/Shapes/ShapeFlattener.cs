#nullable enable

using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.Globalization;
using System.Text;
using Galvorix.Core.Pdf;

namespace Galvorix.Core.Shapes;

/// <summary>
/// Flattens editable shape annotations into page content:
/// each one becomes its form XObject placed over the annotation's rectangle,
/// then the annotation goes. The rendering is unchanged; the editability is
/// spent. Save-time, one way.
/// </summary>
public static class ShapeFlattener
{
    /// <summary>Flatten every editable shape on the document; returns how many.</summary>
    public static int Flatten(PdfDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var flattened = 0;
        for (var p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            // A page with no editable shapes gets neither a content append nor a copy of its
            // resources.
            var existing = ShapeReader.FileShapes(page, p);
            if (existing.Count == 0)
            {
                continue;
            }

            var xobjects = PageContent.OwnXObjects(doc, page);
            var content = new StringBuilder();
            var leaving = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            foreach (var shape in existing)
            {
                // Every editable shape's annotation goes, including the skipped flagged ones,
                // whose paint is already in the content.
                leaving.Add(shape.Dict);
                // A flagged shape is one the baker claimed this session — it
                // sits in the page content already, and its annotation is
                // decode-and-forget: painting it again doubles it.
                // 34 is the Hidden (2) and NoView (32) annotation flags.
                var flags = PlacedTextReader.TryNumber(shape.Dict.Elements["/F"], out var f) ? (int)f : 0;
                // Either bit alone is enough to skip the shape.
                if ((flags & 34) != 0)
                {
                    continue;
                }

                // An appearance form held by reference is drawn as it is,
                // its BBox mapped onto the annotation's /Rect; without one
                // the shape is drawn from its model.
                var original = ShapeAppearance.Normal(shape.Dict);
                // Only a form held by reference can be named from the page's resources; a direct
                // appearance falls back to drawing the model.
                if (original?.Reference is { } form)
                {
                    var name = PageContent.FreeName(xobjects, "/BravelyShape");
                    xobjects.Elements[name] = form;
                    var m = PlacedTextFlattener.PlacementMatrix(original, shape.FileRect);
                    // Up to five decimals, with the dot forced by invariant culture.
                    content.Append(string.Create(CultureInfo.InvariantCulture,
                        $"q {m.A:0.#####} {m.B:0.#####} {m.C:0.#####} {m.D:0.#####} {m.Tx:0.#####} {m.Ty:0.#####} cm {name} Do Q\n"));
                }
                else
                {
                    content.Append(ShapeBaker.Draw(doc, xobjects, shape.Model));
                }
                // Counts only shapes painted now, not the flagged ones that were only removed.
                flattened++;
            }
            PageContent.Append(doc, page, content.ToString());
            ShapeBaker.RemoveAnnots(page, leaving);
        }
        return flattened;
    }
}
