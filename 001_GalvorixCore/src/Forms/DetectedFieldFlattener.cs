using System.Text;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Forms;

/// <summary>
/// Takes the fields Bravely detected off the document. Each one's appearance is drawn onto its page and
/// the widget leaves the page's annotations. A hidden or no-view widget is dropped without drawing. So is
/// one that has no appearance stream or no rect.
/// </summary>
public static class DetectedFieldFlattener
{
    /// <returns>How many were flattened.</returns>
    public static int Flatten(PdfDocument doc)
    {
        var n = 0;
        var touched = false;
        for (var page = 0; page < doc.PageCount; page++)
        {
            var p = doc.Pages[page];
            if (PlacedTextReader.Annots(p) is not { } annots)
            {
                continue;
            }
            var drawn = new StringBuilder();
            var kept = new List<PdfItem>();
            // Numbers XObject names within the page; together with the page index each name is
            // unique in the document.
            var id = 0;
            foreach (var item in annots.Elements)
            {
                var widget = PlacedTextReader.Resolve(item);
                if (widget is null || !DetectedFieldReader.IsDetectedWidget(widget))
                {
                    kept.Add(item);
                    continue;
                }
                // Set before the skip checks, so a dropped hidden or unusable widget still
                // triggers the repair.
                touched = true;
                var f = PlacedTextReader.TryNumber(widget.Elements["/F"], out var raw) ? (int)raw : 0;
                // Hidden and noview have nothing to draw.
                if ((f & (1 << 1 | 1 << 5)) != 0)
                {
                    continue;
                }
                var ap = DetectedFieldReader.Dict(widget.Elements["/AP"])?.Elements["/N"];
                // Without an appearance stream or a rect there is nothing to draw.
                if (ap is not PdfReference r || r.Value is not PdfDictionary form ||
                    PlacedTextReader.ReadRect(widget) is not { } rect)
                {
                    continue;
                }
                // The XObject is registered before its Do operator is written, so the name always
                // resolves.
                var name = $"BravelyFieldFlat{page}_{id++}";
                PlacedTextFlattener.AddXObject(doc, p, name, r);
                // Maps the form's bounding box onto the widget's rect.
                var m = PlacedTextFlattener.PlacementMatrix(form, rect);
                drawn.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"q {m.A:0.#####} {m.B:0.#####} {m.C:0.#####} {m.D:0.#####} {m.Tx:0.#####} {m.Ty:0.#####} cm /{name} Do Q\n"));
                n++;
            }
            // Nothing left the page, so its annotations and content are left alone.
            if (kept.Count == annots.Elements.Count)
            {
                continue;
            }
            // A page whose widgets were all dropped without drawing still loses them, but gets no
            // content wrapper.
            if (drawn.Length > 0)
            {
                // The page's own content is wrapped in q/Q, so the fields are drawn in the page's
                // untouched coordinate system.
                p.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
                p.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n" + drawn));
            }
            // Refilled in place so the array keeps its identity and its non-detected entries keep
            // their order.
            annots.Elements.Clear();
            foreach (var item in kept)
            {
                annots.Elements.Add(item);
            }
        }
        // The form's field list is repaired once any detected widget has left a page.
        if (touched)
        {
            FormList.Repair(doc);
        }
        return n;
    }
}
