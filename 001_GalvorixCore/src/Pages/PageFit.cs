using System.Globalization;
using System.IO.Compression;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Pages;

/// <summary>
/// Fits one existing page (a replacement scan) into a target surface, measured by the page's
/// <b>visible surface</b> (MediaBox intersected with CropBox, size swapped for a 90/270 Rotate).
///
/// When the two shapes agree (within <see cref="StretchTolerance"/>) the scan covers the whole
/// target. A genuinely different shape falls back to <see cref="FitRect"/>: center, uniform scale
/// and symmetric letterbox <b>contain</b> fit, never an edge crop. A scan that already has the
/// target's size, with no Rotate, offset or CropBox, is left untouched.
///
/// The result is a Form XObject. The page gets a new content stream drawing `/GalvorixScan`
/// (BBox = the original visible box), and the form carries the page's own Resources. The old
/// content, Rotate and other page boxes are discarded.
/// </summary>
public static class PageFit
{
    /// <summary>The XObject name placed pages are drawn under; unique on the page by construction.</summary>
    internal const string FormName = "/GalvorixScan";

    /// <summary>
    /// The exact-fit threshold. Within this aspect factor (1.08 ≈ 8%) a scan is treated as <i>the
    /// same paper</i> (e.g. A4 vs Letter, or A4 plus scanner margin) and fills the target box
    /// exactly. Genuinely different paper (photo vs A4) falls back to center-contain.
    /// </summary>
    public const double StretchTolerance = 1.08;

    /// <summary>The page's visible size — MediaBox ∩ CropBox, aspect swapped for Rotate 90/270.</summary>
    public static (double Width, double Height) VisibleSize(PdfPage page)
    {
        // A null page throws rather than yielding a size, unlike FitInto's false returns for bad
        // input.
        ArgumentNullException.ThrowIfNull(page);
        var box = VisibleBox(page);
        double w = box.X2 - box.X1, h = box.Y2 - box.Y1;
        int rot = Rotation(page);
        // Rotation is always 0, 90, 180 or 270 here, so an odd quarter-turn swaps width and
        // height; a 612×792 box with Rotate 90 reads as 792×612.
        return rot % 180 != 0 ? (h, w) : (w, h);
    }

    /// <summary>
    /// The replacement size: the incoming <b>scan's orientation with the target's
    /// <i>dimensions</i></b>. A landscape scan takes the target's wider dimension as its width:
    /// <list type="bullet">
    /// <item>landscape scan (w &gt; h): (max(T), min(T)) — 297×210 for an A4 page;</item>
    /// <item>portrait scan: (min(T), max(T)) — 210×297.</item>
    /// </list>
    /// </summary>
    public static (double Width, double Height) SizeFor(double scanWidth, double scanHeight,
        double targetWidth, double targetHeight)
    {
        // Only the target's two dimensions are used, never its orientation; a 210×297 or 297×210
        // target both give hi 297 and lo 210.
        double hi = Math.Max(targetWidth, targetHeight), lo = Math.Min(targetWidth, targetHeight);
        // A square scan is not wider than tall, so it takes the portrait result (lo, hi).
        return scanWidth > scanHeight ? (hi, lo) : (lo, hi);
    }

    /// <summary>The uniform-scale inscription of a scan into a target: (x, y, width, height).</summary>
    public static (double X, double Y, double Width, double Height) FitRect(
        double scanWidth, double scanHeight, double pageWidth, double pageHeight)
    {
        // The smaller ratio keeps both sides inside the target; a 100×50 scan into 210×297 scales
        // by 2.1 to 210×105.
        double scale = Math.Min(pageWidth / scanWidth, pageHeight / scanHeight);
        double width = scanWidth * scale, height = scanHeight * scale;
        // The leftover space is split evenly, so the 210×105 example sits at (0, 96).
        return ((pageWidth - width) / 2, (pageHeight - height) / 2, width, height);
    }

    /// <summary>
    /// The final placement of a scan on a target, applying the exact-fit threshold. For the same
    /// paper (<see cref="ShapesMatch"/>), the scan covers the WHOLE target. For a genuinely
    /// different shape, it gets the symmetric letterbox (<see cref="FitRect"/>).
    /// </summary>
    public static (double X, double Y, double Width, double Height) PlaceRect(
        double scanWidth, double scanHeight, double pageWidth, double pageHeight)
        => ShapesMatch(scanWidth, scanHeight, pageWidth, pageHeight)
            ? (0, 0, pageWidth, pageHeight)
            : FitRect(scanWidth, scanHeight, pageWidth, pageHeight);

    /// <summary>Whether the scan is the same paper as the target: aspect ratios within <see cref="StretchTolerance"/>.</summary>
    public static bool ShapesMatch(double scanWidth, double scanHeight, double pageWidth, double pageHeight)
    {
        // A zero height gives an infinite or NaN aspect; NaN compares false and falls back to
        // FitRect.
        double a = scanWidth / scanHeight, b = pageWidth / pageHeight;
        // The ratio of the larger aspect to the smaller is direction-free, and the 1e-9 keeps a
        // ratio of exactly 1.08 from failing through rounding.
        return Math.Max(a, b) / Math.Min(a, b) <= StretchTolerance + 1e-9;
    }

    /// <summary>
    /// Fits the scan on <paramref name="page"/> into a target surface. MediaBox becomes the
    /// target size, oriented like the scan (<see cref="SizeFor"/>). The page is realized as a Form
    /// XObject: a NEW content stream (<c>q {cm} cm /GalvorixScan Do Q</c>) draws <c>/GalvorixScan</c>
    /// (the original visible region, BBox = that box), placed by <see cref="PlaceRect"/>. The form
    /// carries the page's own Resources. The old content, Rotate and every other page box
    /// (CropBox/TrimBox/…) are removed. Returns <see langword="true"/> when the page was rewritten
    /// or already matches the target exactly. Returns <see langword="false"/> for a non-positive
    /// target, an empty visible box, annotated pages (widgets/links would map wrongly) and
    /// unreadable content.
    /// </summary>
    public static bool FitInto(PdfPage page, double targetWidth, double targetHeight)
    {
        ArgumentNullException.ThrowIfNull(page);
        // Written as !(x > 0) so NaN targets are rejected too, not just zero and negatives.
        if (!(targetWidth > 0) || !(targetHeight > 0)) return false;
        if (HasAnnotations(page)) return false; // realization would be silently wrong
        var v = VisibleBox(page);
        double w = v.X2 - v.X1, h = v.Y2 - v.Y1;
        // A degenerate MediaBox can still have zero width or height, which would divide by zero in
        // the scale below.
        if (!(w > 0) || !(h > 0)) return false;
        int rotation = Rotation(page);
        // The scan's upright size as a viewer shows it, matching VisibleSize.
        double oldW = rotation % 180 != 0 ? h : w, oldH = rotation % 180 != 0 ? w : h;
        (double tw, double th) = SizeFor(oldW, oldH, targetWidth, targetHeight);
        // An already-exact scan (no Rotate, no offset, no CropBox, the target's size) keeps its
        // page object untouched.
        if (rotation == 0 && Math.Abs(v.X1) < 0.01 && Math.Abs(v.Y1) < 0.01
            && Math.Abs(w - tw) < 0.01 && Math.Abs(h - th) < 0.01
            && Box(page, "/CropBox") == null)
            return true;
        // Placement works in the scan's upright size, not the raw box, so Rotate is already
        // accounted for.
        var (x, y, fw, fh) = PlaceRect(oldW, oldH, tw, th);
        // Separate x and y factors let a matching shape stretch to fill the target exactly; for a
        // contain fit they are equal.
        double sw = fw / oldW, sh = fh / oldH;
        // Only a single stream, direct or as a one-element array, can be reused with its encoded
        // bytes; anything else is rebuilt.
        PdfDictionary? original = Resolve(page.Elements["/Contents"]) switch
        {
            PdfDictionary dict => dict,
            PdfArray array when array.Elements is { Count: 1 } =>
                Resolve(array.Elements[0]) as PdfDictionary,
            _ => null
        };
        byte[] painted;
        try
        {
            // A single stream's encoded bytes are reused as they are; several streams are
            // inflated, joined and deflated again.
            painted = original?.Stream?.Value ?? Deflate(Content(page));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Out-of-memory still propagates; every other read failure leaves the page unchanged.
            return false; // unreadable page content
        }
        // Visible space → the scan's own PDF space: subtract the visible offset, then apply the
        // quarter-turn that undoes the rendering Rotate; after that `cm`, cm(x,y) = m·P + c.
        double ox = v.X1, oy = v.Y1;
        (double a, double b, double c, double d, double e, double f) = rotation switch
        {
            90 => (0, -1, 1, 0, -oy, w + ox),
            180 => (-1, 0, 0, -1, w + ox, h + oy),
            270 => (0, 1, -1, 0, h + oy, -ox),
            _ => (1, 0, 0, 1, -ox, -oy)
        };
        // The rotation matrix is followed by the placement scale and offset; x and y add last
        // because they are in target space.
        var cm = new[] { sw * a, sh * b, sw * c, sh * d, sw * e + x, sh * f + y };
        // The old content and Rotate model are discarded — they'd paint and overshoot otherwise.
        var doc = page.Owner;
        var form = new PdfDictionary(doc);
        // The form must be an indirect object so the page's XObject entry can reference it.
        doc.Internals.AddObject(form);
        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        form.Elements["/BBox"] = new PdfArray(doc,
            new PdfReal(ox), new PdfReal(oy), new PdfReal(v.X2), new PdfReal(v.Y2));
        // The original content resolves names through the page's own Resources; the form carries
        // them over because the new content's resource dictionary won't know them.
        if (page.Elements["/Resources"] is { } resources) form.Elements["/Resources"] = resources;
        // The transparency group moves to the form because the page's own Group is removed further
        // down.
        if (page.Elements["/Group"] is { } group) form.Elements["/Group"] = group;
        // The original's encoded bytes go into the form unchanged, together with its filter chain.
        form.CreateStream(painted);
        // Without a single original stream the bytes were deflated here, so the form declares that.
        if (original == null)
            form.Elements["/Filter"] = new PdfName("/FlateDecode");
        else
        {
            // Copying the filter chain with the raw bytes lets a reader decode them exactly as the
            // original stream did.
            foreach (string key in new[] { "/Filter", "/DecodeParms" })
            {
                if (original.Elements[key] is { } item) form.Elements[key] = item;
            }
        }
        var formResources = new PdfDictionary(doc);
        formResources.Elements[FormName] = form.Reference;
        var resourcesDict = new PdfDictionary(doc);
        resourcesDict.Elements["/XObject"] = formResources;
        var content = new StringBuilder("q ");
        // Six numbers in a b c d e f order form the cm operand list.
        foreach (double v2 in cm) content.Append(Number(v2)).Append(' ');
        content.Append("cm ").Append(FormName).Append(" Do Q\n");
        var view = new PdfDictionary(doc);
        doc.Internals.AddObject(view);
        view.CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
        // The page's Resources now hold only the form; the old ones reach the content only through
        // the form.
        page.Elements["/Resources"] = resourcesDict;
        page.Elements["/Contents"] = view.Reference;
        page.Elements["/MediaBox"] = new PdfArray(doc,
            new PdfReal(0), new PdfReal(0), new PdfReal(tw), new PdfReal(th));
        // Every other box would describe the old geometry and clip or misplace the new MediaBox.
        foreach (string key in new[] { "/CropBox", "/TrimBox", "/BleedBox", "/ArtBox", "/Thumb", "/Group", "/UserUnit" })
            page.Elements.Remove(key);
        page.Elements.Remove("/Rotate"); // model and geometry must tell one story
        return true;
    }

    /// <summary>Effective size (MediaBox), then CropBox-intersected when valid.</summary>
    private static (double X1, double Y1, double X2, double Y2) VisibleBox(PdfPage page)
    {
        // With no readable MediaBox, a 612×792 box is assumed.
        var m = Box(page, "/MediaBox") ?? (0, 0, BlankPages.LetterWidth, BlankPages.LetterHeight);
        // A box may list its corners in any order; normalizing keeps the widths positive.
        var media = Normalize(m);
        if (Box(page, "/CropBox") is not { } raw) return media;
        var crop = Normalize(raw);
        var clipped = (
            Math.Max(crop.X1, media.X1), Math.Max(crop.Y1, media.Y1),
            Math.Min(crop.X2, media.X2), Math.Min(crop.Y2, media.Y2));
        // A CropBox that misses the MediaBox entirely is ignored and the MediaBox is used.
        return clipped.Item3 > clipped.Item1 && clipped.Item4 > clipped.Item2 ? clipped : media;
    }

    private static (double X1, double Y1, double X2, double Y2)? Box(PdfPage page, string key)
    {
        var item = Resolve(page.Elements[key]);
        if (item is PdfRectangle rect) return (rect.X1, rect.Y1, rect.X2, rect.Y2);
        // Any other shape, or a count other than four, means the box is unreadable.
        if (item is not PdfArray arr || arr.Elements.Count != 4) return null;
        var values = new double[4];
        for (int i = 0; i < 4; i++)
        {
            switch (Resolve(arr.Elements[i]))
            {
                case PdfInteger integer:
                    values[i] = integer.Value;
                    break;
                case PdfReal real:
                    values[i] = real.Value;
                    break;
                case PdfLongInteger li:
                    values[i] = li.Value;
                    break;
                // A non-numeric entry makes the whole box unreadable rather than partly read.
                default:
                    return null;
            }
        }
        return (values[0], values[1], values[2], values[3]);
    }

    private static (double X1, double Y1, double X2, double Y2) Normalize(
        (double X1, double Y1, double X2, double Y2) r) =>
        (Math.Min(r.X1, r.X2), Math.Min(r.Y1, r.Y2), Math.Max(r.X1, r.X2), Math.Max(r.Y1, r.Y2));

    private static int Rotation(PdfPage page)
    {
        // A fractional real is treated as no rotation.
        int r = Resolve(page.Elements["/Rotate"]) switch
        {
            PdfInteger integer => integer.Value,
            PdfReal real when real.Value == Math.Floor(real.Value) => (int)real.Value,
            _ => 0
        } % 360;
        // C# % keeps the dividend's sign, so -90 becomes 270 here.
        if (r < 0) r += 360;
        return r % 90 == 0 ? r : 0; // an invalid value is "no rotation"
    }

    /// <summary>
    /// Only a non-empty array counts; an empty Annots array still allows fitting.
    /// </summary>
    private static bool HasAnnotations(PdfPage page) =>
        Resolve(page.Elements["/Annots"]) is PdfArray { Elements.Count: > 0 };

    /// <summary>Every content stream of the page, inflated and joined in drawing order.</summary>
    private static byte[] Content(PdfPage page)
    {
        var streams = new List<PdfDictionary>();
        switch (Resolve(page.Elements["/Contents"]))
        {
            case PdfDictionary dict:
                streams.Add(dict);
                break;
            case PdfArray array:
                foreach (PdfItem item in array.Elements)
                    if (Resolve(item) is PdfDictionary d) streams.Add(d);
                break;
        }
        using var content = new MemoryStream();
        foreach (var dict in streams)
        {
            if (dict.Stream is not { } stream) continue;
            // Any exception here propagates to FitInto's catch, which turns it into false.
            byte[] bytes = stream.UnfilteredValue; // throws on an unreadable filter — the caller's signal
            content.Write(bytes);
            content.WriteByte((byte)'\n'); // keep separately-written streams' operators apart
        }
        return content.ToArray();
    }

    private static byte[] Deflate(byte[] bytes)
    {
        using var output = new MemoryStream();
        // ZLibStream writes the zlib wrapper that FlateDecode expects; the stream must close
        // before ToArray to flush its final block.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(bytes);
        return output.ToArray();
    }

    private static string Number(double v)
    {
        // Tiny values are zeroed so that rounding can't print "-0".
        if (Math.Abs(v) < 1e-9) v = 0; // no "-0"
        // The invariant culture keeps a '.' separator, since a comma would break the content
        // syntax; six decimals is the precision kept.
        return v.ToString("0.######", CultureInfo.InvariantCulture);
    }

    private static PdfItem? Resolve(PdfItem? item) =>
        item is PdfReference r ? r.Value : item;
}
