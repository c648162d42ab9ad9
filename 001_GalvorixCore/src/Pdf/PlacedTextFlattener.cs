using Galvorix.Core.Geometry;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Pdf;

/// <summary>
/// Puts an annotation's appearance form into page content: the form named in the page's own
/// resources, and the matrix that lays its box onto the annotation's rect (ISO 32000-1, 12.5.5).
/// </summary>
public static class PlacedTextFlattener
{
    /// <summary>
    /// The matrix that maps the form's <c>/BBox</c>, as its own <c>/Matrix</c> transforms it, onto
    /// <paramref name="rect"/>. The form's <c>/Matrix</c> is not part of it: <c>Do</c> applies that itself.
    /// </summary>
    public static Affine PlacementMatrix(PdfDictionary form, RectD rect)
    {
        ArgumentNullException.ThrowIfNull(form);
        // A missing or malformed /BBox reads as the rect's own size at the origin.
        double[] box = Numbers(form.Elements["/BBox"], 4) ?? [0, 0, rect.Width, rect.Height];
        double[] m = Numbers(form.Elements["/Matrix"], 6) ?? [1, 0, 0, 1, 0, 0];
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach ((double x, double y) in new[] { (box[0], box[1]), (box[2], box[1]), (box[0], box[3]), (box[2], box[3]) })
        {
            double tx = m[0] * x + m[2] * y + m[4];
            double ty = m[1] * x + m[3] * y + m[5];
            minX = Math.Min(minX, tx); maxX = Math.Max(maxX, tx);
            minY = Math.Min(minY, ty); maxY = Math.Max(maxY, ty);
        }
        // A box with no extent in one direction is not scaled in it, only moved.
        double sx = maxX - minX > 1e-9 ? rect.Width / (maxX - minX) : 1;
        double sy = maxY - minY > 1e-9 ? rect.Height / (maxY - minY) : 1;
        return new Affine(sx, 0, 0, sy, rect.MinX - sx * minX, rect.MinY - sy * minY);
    }

    /// <summary>Names <paramref name="form"/> <c>/<paramref name="name"/></c> in the page's own XObject resources.</summary>
    public static void AddXObject(PdfDocument doc, PdfPage page, string name, PdfReference form)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(page);
        Shapes.PageContent.OwnXObjects(doc, page).Elements["/" + name] = form;
    }

    /// <summary>A number array of exactly <paramref name="count"/> entries, or null.</summary>
    private static double[]? Numbers(PdfItem? item, int count)
    {
        PdfArray? array = item switch
        {
            PdfArray a => a,
            PdfReference { Value: PdfArray a } => a,
            _ => null,
        };
        if (array is null || array.Elements.Count != count) return null;
        double[] v = new double[count];
        for (int i = 0; i < count; i++)
            if (!PlacedTextReader.TryNumber(array.Elements[i], out v[i])) return null;
        return v;
    }
}
