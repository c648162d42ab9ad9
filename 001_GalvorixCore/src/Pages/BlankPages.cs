/*
 * Builds blank PDF pages and one-page documents with PdfSharp, sized either to match an existing
 * page or to the Letter spec. SpecMatching reads a page's visible area and rotation into a spec.
 * InsertAfter passes that spec to Insert, which adds a page and has Shape rebuild it. Shape strips
 * the page dictionary down to /Type and /Parent, then writes a MediaBox at the origin, an optional
 * /Rotate, empty resources and a content stream that paints the box white. NewDocument and
 * NewDocumentBytes reuse Insert with the Letter spec.
 */
using System.Globalization;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;

namespace Galvorix.Core.Pages;

public static class BlankPages
{
    /// <summary>US Letter, 8.5in × 11in, as PDF points, the fallback stock.</summary>
    public const double LetterWidth = 612.0;

    public const double LetterHeight = 792.0;
    public const string UntitledName = "Untitled";

    public static BlankPageSpec? SpecMatching(PdfPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        RectD? visible = VisibleBox(page);
        if (visible is not { } box)
            return null;
        // A rotation that isn't a multiple of 90 becomes 0 rather than rejecting the page. A
        // missing or empty visible box, or a spec that fails IsValid, yields null.
        BlankPageSpec spec = new(box.Width, box.Height, NormalizedRotate(RotateOf(page)) ?? 0);
        return spec.IsValid ? spec : null;
    }

    /// <summary>Insert a blank matching <paramref name="index"/> immediately after it.</summary>
    public static PdfPage? InsertAfter(PdfDocument doc, int index)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // An index out of range, or a page whose size can't be read, returns null before the
        // document is touched. Inserting after the last page appends.
        if (index < 0 || index >= doc.PageCount || SpecMatching(doc.Pages[index]) is not { } spec)
            return null;
        return Insert(doc, index + 1, spec);
    }

    public static PdfPage? Insert(PdfDocument doc, int position, BlankPageSpec spec)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // A position equal to PageCount appends. Every check runs before InsertPage, so a rejected
        // call leaves the document unchanged.
        if (position < 0 || position > doc.PageCount || !spec.IsValid)
            return null;
        PdfPage page = doc.InsertPage(position);
        // Shape runs after InsertPage because it overwrites the entries the new page was created
        // with. It keeps /Parent so the page stays linked into the page tree.
        Shape(doc, page, spec);
        return page;
    }

    /// <summary>A fresh one-page Letter document.</summary>
    public static PdfDocument NewDocument()
    {
        PdfDocument doc = new();
        Insert(doc, 0, BlankPageSpec.Letter);
        return doc;
    }

    /// <summary>The same, as bytes.</summary>
    public static byte[] NewDocumentBytes()
    {
        using PdfDocument doc = NewDocument();
        using MemoryStream buffer = new();
        // With closeStream: false the MemoryStream stays open, so ToArray can still read it after
        // Save.
        doc.Save(buffer, closeStream: false);
        return buffer.ToArray();
    }

    /// <summary>The rotation folded into 0–359, or null unless it is a finite multiple of 90°.</summary>
    public static int? NormalizedRotate(double rotate)
    {
        if (!double.IsFinite(rotate) || Math.Abs(rotate % 90.0) > 1e-9)
            return null;
        // Adding 360 before the second modulo folds negatives: -90 gives -90 % 360 = -90, then 270
        // % 360 = 270. Likewise, 450 gives 90.
        return (int)(((long)Math.Round(rotate) % 360 + 360) % 360);
    }

    /// <summary>A content stream that fills the whole page white.</summary>
    internal static string WhiteContent(double width, double height) =>
        $"1 g 0 0 {Num(width)} {Num(height)} re f\n";

    private static void Shape(PdfDocument doc, PdfPage page, BlankPageSpec spec)
    {
        // The keys are copied with ToList first because removing entries while enumerating the
        // live key collection would modify it mid-iteration.
        foreach (string key in page.Elements.Keys.ToList())
            if (key is not ("/Type" or "/Parent"))
                page.Elements.Remove(key);
        page.Elements.SetName("/Type", "/Page");

        PdfArray box = new(doc);
        box.Elements.Add(new PdfInteger(0));
        box.Elements.Add(new PdfInteger(0));
        box.Elements.Add(Number(spec.Width));
        box.Elements.Add(Number(spec.Height));
        page.Elements["/MediaBox"] = box;

        // A rotation of 0 is omitted, since an absent /Rotate already means 0 in PDF.
        if (NormalizedRotate(spec.Rotate) is { } rotate and > 0)
            page.Elements["/Rotate"] = new PdfInteger(rotate);

        page.Elements["/Resources"] = new PdfDictionary(doc);
        PdfDictionary content = new(doc);
        content.CreateStream(System.Text.Encoding.ASCII.GetBytes(WhiteContent(spec.Width, spec.Height)));
        // The content dictionary is registered as an indirect object so /Contents can hold a
        // reference to it.
        doc.Internals.AddObject(content);
        page.Elements["/Contents"] = content.Reference;
    }

    private static RectD? VisibleBox(PdfPage page)
    {
        RectD? mediaBox = ReadBox(page, "/MediaBox");
        RectD? cropBox = ReadBox(page, "/CropBox");
        RectD box;
        // When both boxes exist, their intersection is used. For example, media 0,0,612,792 and
        // crop 50,50,700,700 give 50,50,612,700. Boxes that don't overlap yield null.
        if (cropBox is { } crop && mediaBox is { } media)
        {
            double left = Math.Max(crop.MinX, media.MinX);
            double bottom = Math.Max(crop.MinY, media.MinY);
            double right = Math.Min(crop.MaxX, media.MaxX);
            double top = Math.Min(crop.MaxY, media.MaxY);
            if (right <= left || top <= bottom)
                return null;
            box = RectD.FromEdges(left, bottom, right, top);
        }
        else
        {
            // A single box is used as-is without clipping. With neither box,
            // PlacedTextWriter.PageBox supplies one.
            box = cropBox ?? mediaBox ?? PlacedTextWriter.PageBox(page);
        }

        return double.IsFinite(box.Width) && double.IsFinite(box.Height) && box.Width > 0 && box.Height > 0
            ? box : null;
    }

    private static RectD? ReadBox(PdfPage page, string key)
    {
        // The entry may be an indirect reference, so it is resolved before its type is tested.
        PdfItem? item = page.Elements[key] is PdfReference reference ? reference.Value : page.Elements[key];
        if (item is PdfRectangle rect)
        {
            RectD r = RectD.FromEdges(rect.X1, rect.Y1, rect.X2, rect.Y2);
            return double.IsFinite(r.X) && double.IsFinite(r.Y) && double.IsFinite(r.Width) && double.IsFinite(r.Height)
                ? r : null;
        }

        // Otherwise the entry must be a four-element array. Any element that isn't a finite number
        // rejects the whole box.
        if (item is not PdfArray { Elements.Count: 4 } edges)
            return null;
        double[] values = new double[4];
        for (int i = 0; i < 4; i++)
            if (!PlacedTextReader.TryNumber(edges.Elements[i], out values[i]) || !double.IsFinite(values[i]))
                return null;
        return RectD.FromEdges(values[0], values[1], values[2], values[3]);
    }

    private static double RotateOf(PdfPage page) =>
        PlacedTextReader.TryNumber(page.Elements["/Rotate"], out double value) ? value : 0;

    /// <summary>
    /// Whole values within int range are written as integers and others as reals rounded to four
    /// places. So 612.0 becomes 612 and 595.27559 becomes 595.2756.
    /// </summary>
    private static PdfItem Number(double v) =>
        Math.Abs(v - Math.Round(v)) < 1e-9 && Math.Abs(v) < int.MaxValue
            ? new PdfInteger((int)Math.Round(v)) : new PdfReal(Math.Round(v, 4));

    private static string Num(double v)
    {
        // Values round to at most four decimals, so 841.88976 prints "841.8898". A tiny negative
        // such as -0.00001 rounds to -0, which is reset on the next line.
        double rounded = Math.Round(v, 4, MidpointRounding.AwayFromZero);
        if (rounded == 0)
            rounded = 0; // -0 would print as "-0".
        return rounded.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
