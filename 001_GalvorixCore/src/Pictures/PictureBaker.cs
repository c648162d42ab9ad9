using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;

namespace Galvorix.Core.Pictures;

/// <summary>
///     Draws one or more pictures onto a PDF page, each click of the picture tool one drawing:
///     the image XObject, the clipped and mapped picture content stream and the picture
///     border round the frame, the whole drawing bracketed by its own `q Q` pair.
/// </summary>
public static class PictureBaker
{
    /// <summary>
    ///     PdfSharp's lazily built and cached resource dictionary of a page; dropping it makes
    ///     the next `Resources` read rebuild from the page's own entry, which is what we write.
    /// </summary>
    private static readonly FieldInfo? PageResourcesCache =
        typeof(PdfPage).GetField("_resources", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    ///     Draws <paramref name="pictures" />, in click order, onto <paramref name="page" />.
    /// </summary>
    public static void Bake(PdfPage page, IReadOnlyList<PictureBake> pictures)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(pictures);
        PdfDocument doc = page.Owner
                          ?? throw new ArgumentException("The page belongs to no document.", nameof(page));
        // Every picture is checked before the page is touched, so one bad entry leaves the page
        // unchanged.
        for (int k = 0; k < pictures.Count; k++) Validate(pictures[k], k);
        // An empty list returns only after validation and before any resource dictionary is
        // copied, so the page stays as it was.
        if (pictures.Count == 0) return;

        // Own the page's Resources and XObject dictionaries: either may be shared with other
        // pages, directly or through a /Resources inherited from the page tree.
        var resources = OwnDictionary(doc, page.Elements, "/Resources",
                                      Inherited(page, "/Resources"));
        var xobjects = OwnDictionary(doc, resources.Elements, "/XObject", null);
        // Resources were just replaced in the page's elements; without dropping the cache,
        // PdfSharp would keep serving the old dictionary.
        ForgetCachedResources(page);

        var content = new System.Text.StringBuilder();
        foreach (PictureBake p in pictures)
        {
            // Validate has already rejected any /Rotate that does not normalize, so the
            // null-forgiving Value cannot fail here.
            int rotate = BlankPages.NormalizedRotate(p.PageRotate)!.Value;
            PixelBox cover = Cover(p);
            // Names are taken after earlier pictures of the same call have been added, so two
            // pictures never share an /Im name.
            string name = FreeName(xobjects, "/Im");
            xobjects.Elements[name] = AddImage(doc, p, cover);
            RectD f = p.Frame;
            Affine toPdf = ImageMatrix(f, rotate, p.Crop, p.PixelWidth, p.PixelHeight);

            // Clip to the frame first; then the /Perceptual rendering intent; then the image
            // matrix; then the drawing itself. The outer q/Q isolates all of it.
            content.Append("q ").Append(N(f.X)).Append(' ').Append(N(f.Y))
                .Append(' ').Append(N(f.Width)).Append(' ').Append(N(f.Height))
                .Append(" re W n /Perceptual ri ").Append("q ").Append(N(toPdf.A)).Append(' ')
                .Append(N(toPdf.B)).Append(' ').Append(N(toPdf.C)).Append(' ').Append(N(toPdf.D))
                .Append(' ').Append(N(toPdf.Tx)).Append(' ').Append(N(toPdf.Ty)).Append(" cm ")
                .Append(name).Append(" Do Q Q\n");

            PictureBorder? border = p.Border;
            if (border != null)
            {
                // The weight is capped to half the frame's shorter side, so a 10 pt border on a
                // 6×20 frame strokes at 3 pt; zero means nothing is drawn.
                double w = PictureBorder.EffectiveWeight(f, border.Weight);
                if (w > 0)
                {
                    RectD stroke = PictureBorder.StrokeRect(f, border.Weight);
                    Galvorix.Core.Color.Rgb24 ink = border.Rgb;
                    content.Append("q ").Append(N(w)).Append(" w ").Append(C(ink.R)).Append(' ')
                        .Append(C(ink.G)).Append(' ').Append(C(ink.B)).Append(" RG ").Append(N(stroke.X))
                        .Append(' ').Append(N(stroke.Y)).Append(' ').Append(N(stroke.Width)).Append(' ')
                        .Append(N(stroke.Height)).Append(" re S Q\n");
                }
            }
        }

        List<PdfItem> existing = ExistingContents(doc, page);
        // A page with no earlier content gets the drawing as its sole stream, with no need for a
        // protecting q/Q.
        if (existing.Count == 0)
        {
            page.Elements["/Contents"] = AddStream(doc, System.Text.Encoding.ASCII.GetBytes(content.ToString()));
            return;
        }

        // The existing streams are wrapped in q ... Q so any graphics state they leave behind (a
        // CTM, clip or colour) cannot shift the pictures.
        PdfReference open = AddStream(doc, System.Text.Encoding.ASCII.GetBytes("q\n"));
        PdfReference close = AddStream(doc, System.Text.Encoding.ASCII.GetBytes("Q\n" + content));
        // A direct array of references can be extended in place; an indirect array may be shared
        // with other pages and is left alone.
        if (page.Elements["/Contents"] is PdfArray { IsIndirect: false } array
            && array.Elements.All(e => e is PdfReference))
        {
            array.Elements.Insert(0, open);
            array.Elements.Add(close);
        }
        else
        {
            // Every other shape, such as a single stream or an array holding inline streams, is
            // replaced by a fresh array.
            var wrapped = new PdfArray(doc);
            wrapped.Elements.Add(open);
            foreach (PdfItem e in existing) wrapped.Elements.Add(e);
            wrapped.Elements.Add(close);
            page.Elements["/Contents"] = wrapped;
        }
    }

    /// <summary>
    ///     The map that turns the frame's upright axes by the page's /Rotate, anchored at the
    ///     frame corner the rotated origin lands on.
    /// </summary>
    public static Affine UprightTransform(RectD frame, int pageRotate)
    {
        int rotate = BlankPages.NormalizedRotate(pageRotate)
                     ?? throw new ArgumentException("A /Rotate that is not a multiple of 90.", nameof(pageRotate));
        return rotate switch
        {
            90 => new Affine(0, 1, -1, 0, frame.MaxX, frame.MinY),
            180 => new Affine(-1, 0, 0, -1, frame.MaxX, frame.MaxY),
            270 => new Affine(0, -1, 1, 0, frame.MinX, frame.MaxY),
            _ => new Affine(1, 0, 0, 1, frame.MinX, frame.MinY),
        };
    }

    /// <summary>
    ///     The image matrix: PDF's unit square maps onto the covered pixel rectangle's
    ///     share of the cropped slice of the frame, then turns upright with the page's rotation.
    ///     <paramref name="crop" /> trims the pixel grid first (<see cref="ImageCrop.FullRect" />),
    ///     the slice stretching over the frame exactly as the whole image would.
    /// </summary>
    public static Affine ImageMatrix(RectD frame, int pageRotate, RectD crop, int pixelWidth, int pixelHeight)
    {
        int rotate = BlankPages.NormalizedRotate(pageRotate)
                     ?? throw new ArgumentException("A /Rotate that is not a multiple of 90.", nameof(pageRotate));
        // At 90 or 270 degrees the upright image runs along the frame's other axis, so width and
        // height of the slice swap.
        bool swapped = rotate is 90 or 270;
        RectD slice = ImageCrop.FullRect(new RectD(0, 0, swapped ? frame.Height : frame.Width,
                                                       swapped ? frame.Width : frame.Height), crop);
        PixelBox cover = Clamp(ImageCrop.CoveringPixelRect(crop, pixelWidth, pixelHeight),
                           pixelWidth, pixelHeight);
        double fw = pixelWidth, fh = pixelHeight;
        // Row 0 of the pixels is the image's top, while PDF's y grows upward, hence the 1 − (Y +
        // H)/height term; with a full cover the map is simply slice scale and offset.
        var sample = new Affine(cover.Width / fw * slice.Width, 0, 0,
                                cover.Height / fh * slice.Height,
                                slice.MinX + cover.X / fw * slice.Width,
                                slice.MinY + (1 - (cover.Y + cover.Height) / fh) * slice.Height);
        // The pixel mapping is applied first and the page rotation second; swapping the order
        // would rotate about the wrong origin.
        return Then(sample, UprightTransform(frame, rotate));
    }

    /// <summary>An affine map applying <paramref name="first" /> and then <paramref name="second" />.</summary>
    private static Affine Then(Affine first, Affine second) => new(
        second.A * first.A + second.C * first.B,
        second.B * first.A + second.D * first.B,
        second.A * first.C + second.C * first.D,
        second.B * first.C + second.D * first.D,
        second.A * first.Tx + second.C * first.Ty + second.Tx,
        second.B * first.Tx + second.D * first.Ty + second.Ty);

    private static void Validate(PictureBake p, int index)
    {
        if (p == null) throw new ArgumentException($"Picture {index} is null.", nameof(p));
        RectD f = p.Frame;
        if (!double.IsFinite(f.X) || !double.IsFinite(f.Y) || !double.IsFinite(f.Width) || !double.IsFinite(f.Height)
            || f.Width <= 0 || f.Height <= 0)
            throw new ArgumentException($"Picture {index} has an empty or non-finite frame {f}.");
        if (BlankPages.NormalizedRotate(p.PageRotate) == null)
            throw new ArgumentException($"Picture {index} has a /Rotate of {p.PageRotate}, not a multiple of 90.");
        if (p.PixelWidth < 1 || p.PixelHeight < 1)
            throw new ArgumentException($"Picture {index} is {p.PixelWidth}×{p.PixelHeight} pixels.");
        // The product is taken in long so that large dimensions cannot overflow before the length
        // is compared.
        if (p.Rgba == null || (long)p.PixelWidth * p.PixelHeight * 4 != p.Rgba.Length)
            throw new ArgumentException(
                $"Picture {index}: {p.Rgba?.Length ?? 0} RGBA bytes for {p.PixelWidth}×{p.PixelHeight} pixels.");
    }

    /// <summary>
    ///     The pixel rectangle a picture's crop covers, clamped into the image and widened to at
    ///     least one pixel.
    /// </summary>
    internal static PixelBox Cover(PictureBake p) =>
        Clamp(ImageCrop.CoveringPixelRect(p.Crop, p.PixelWidth, p.PixelHeight), p.PixelWidth, p.PixelHeight);

    /// <summary>
    ///     The picture's RGBA pixels restricted to <paramref name="cover" />.
    /// </summary>
    internal static byte[] CoverPixels(PictureBake p, PixelBox cover)
    {
        // Cover has already been clamped into the image, so every row copy below stays inside
        // Rgba.
        var pixels = new byte[cover.Width * cover.Height * 4];
        for (int r = 0; r < cover.Height; r++)
            Buffer.BlockCopy(p.Rgba, ((cover.Y + r) * p.PixelWidth + cover.X) * 4, pixels,
                r * cover.Width * 4, cover.Width * 4);
        return pixels;
    }

    private static PixelBox Clamp(PixelBox b, int width, int height)
    {
        // A crop that falls entirely outside the image still yields at least a one-pixel box at
        // the nearest edge.
        int x = Math.Clamp(b.X, 0, Math.Max(width - 1, 0));
        int y = Math.Clamp(b.Y, 0, Math.Max(height - 1, 0));
        return new PixelBox(x, y, Math.Clamp(b.Width, 1, Math.Max(width - x, 1)),
            Math.Clamp(b.Height, 1, Math.Max(height - y, 1)));
    }

    /// <summary>
    ///     The image XObject, with the picture's alpha channel as its soft mask when the image
    ///     has any translucent pixel (none otherwise).
    /// </summary>
    private static PdfReference AddImage(PdfDocument doc, PictureBake p, PixelBox cover)
    {
        return AddRgbaImage(doc, CoverPixels(p, cover), cover.Width, cover.Height);
    }

    /// <summary>
    ///     A `/DeviceRGB` (and, on translucent pixels, `/DeviceGray` `/SMask`) image XObject
    ///     for non-premultiplied RGBA samples.
    /// </summary>
    internal static PdfReference AddRgbaImage(PdfDocument doc, byte[] rgba, int width, int height)
    {
        var color = new byte[width * height * 3];
        var alpha = new byte[width * height];
        bool translucent = false;
        for (int i = 0, j = 0; i < width * height; i++, j += 4)
        {
            color[i * 3] = rgba[j];
            color[i * 3 + 1] = rgba[j + 1];
            color[i * 3 + 2] = rgba[j + 2];
            byte a = rgba[j + 3];
            alpha[i] = a;
            // Only a pixel below 255 alpha adds an /SMask; fully opaque images carry none.
            if (a < 255) translucent = true;
        }

        var image = ImageDictionary(doc, width, height, "/DeviceRGB", color);
        if (translucent)
        {
            var mask = ImageDictionary(doc, width, height, "/DeviceGray", alpha);
            // The mask is registered before its reference is read, since an unregistered
            // dictionary has no reference.
            doc.Internals.AddObject(mask);
            image.Elements["/SMask"] = mask.Reference;
        }

        doc.Internals.AddObject(image);
        return image.Reference;
    }

    /// <summary>
    ///     A `/DCTDecode` image XObject carrying <paramref name="jpeg" /> verbatim in a
    ///     <paramref name="components" />-component `/DeviceRGB` or `/DeviceGray` space,
    ///     `/Interpolate` set like the Flate path's.
    /// </summary>
    internal static PdfReference AddJpegImage(PdfDocument doc, byte[] jpeg, int width, int height, int components)
    {
        var image = new PdfDictionary(doc);
        image.Elements.SetName("/Type", "/XObject");
        image.Elements.SetName("/Subtype", "/Image");
        image.Elements.SetInteger("/Width", width);
        image.Elements.SetInteger("/Height", height);
        image.Elements.SetInteger("/BitsPerComponent", 8);
        image.Elements.SetName("/ColorSpace", components == 1 ? "/DeviceGray" : "/DeviceRGB");
        image.Elements.SetBoolean("/Interpolate", true);
        // The JPEG bytes are kept as given, and the /DCTDecode filter tells readers to decode
        // them.
        image.CreateStream(jpeg);
        image.Elements.SetName("/Filter", "/DCTDecode");
        doc.Internals.AddObject(image);
        return image.Reference;
    }

    private static PdfDictionary ImageDictionary(PdfDocument doc, int width, int height, string colorSpace,
                                                 byte[] samples)
    {
        var image = new PdfDictionary(doc);
        image.Elements.SetName("/Type", "/XObject");
        image.Elements.SetName("/Subtype", "/Image");
        image.Elements.SetInteger("/Width", width);
        image.Elements.SetInteger("/Height", height);
        image.Elements.SetInteger("/BitsPerComponent", 8);
        image.Elements.SetName("/ColorSpace", colorSpace);
        image.Elements.SetBoolean("/Interpolate", true);
        using var raw = new MemoryStream();
        // The deflate stream must be closed before ToArray, or the final compressed block is lost;
        // leaveOpen keeps raw readable.
        using (var deflate = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(samples);
        image.CreateStream(raw.ToArray());
        image.Elements.SetName("/Filter", "/FlateDecode");
        return image;
    }

    private static PdfReference AddStream(PdfDocument doc, byte[] bytes)
    {
        var stream = new PdfDictionary(doc);
        stream.CreateStream(bytes);
        doc.Internals.AddObject(stream);
        return stream.Reference;
    }

    /// <summary>
    ///     The page's earlier content streams, as references: inline streams become indirect
    ///     objects on the way.
    /// </summary>
    private static List<PdfItem> ExistingContents(PdfDocument doc, PdfPage page)
    {
        var items = new List<PdfItem>();
        PdfItem? contents = page.Elements["/Contents"];
        // /Contents may be a reference to either a single stream or an array, so it is
        // dereferenced before the switch.
        switch (contents is PdfReference reference ? reference.Value : contents)
        {
            case PdfArray array:
                foreach (PdfItem e in array.Elements)
                {
                    if (e is PdfReference r) items.Add(r);
                    else if (e is PdfDictionary d && d.Reference == null) { doc.Internals.AddObject(d); items.Add(d.Reference!); }
                }

                break;
            case PdfDictionary d:
                if (contents is PdfReference) items.Add(contents!);
                else
                {
                    if (d.Reference == null) doc.Internals.AddObject(d);
                    items.Add(d.Reference!);
                }

                break;
        }

        return items;
    }

    /// <summary>
    ///     Drops PdfSharp's cached resource dictionary of the page, if it has one — the next
    ///     read rebuilds it from the page's own entry.
    /// </summary>
    private static void ForgetCachedResources(PdfPage page)
    {
        PageResourcesCache?.SetValue(page, null);
    }

    /// <summary>
    ///     The dictionary at <paramref name="key" /> of <paramref name="owner" />, owned by
    ///     this document: a fresh copy of the shared one — reference or inline — or a fresh
    ///     empty dictionary if there is none.
    /// </summary>
    private static PdfDictionary OwnDictionary(PdfDocument doc, PdfDictionary.DictionaryElements owner, string key,
                                               PdfItem? fallback)
    {
        PdfItem? existing = owner[key] ?? fallback;
        // This is a shallow copy: nested dictionaries stay shared, and only /XObject is then owned
        // in turn by a second call.
        PdfDictionary? source = (existing is PdfReference r ? r.Value : existing) as PdfDictionary;
        var own = new PdfDictionary(doc);
        if (source != null)
            foreach (string k in source.Elements.Keys)
                own.Elements[k] = source.Elements[k];
        owner[key] = own;
        return own;
    }

    /// <summary>
    ///     The value of an inheritable page-tree attribute (§7.7.3.4), if the page does not
    ///     carry it itself: the nearest ancestor that does, by reference or inline.
    /// </summary>
    private static PdfItem? Inherited(PdfPage page, string key)
    {
        // An entry on the page itself wins, so no inherited value is looked up.
        if (page.Elements[key] != null) return null;
        PdfDictionary? node = (page.Elements["/Parent"] as PdfReference)?.Value as PdfDictionary
                              ?? page.Elements["/Parent"] as PdfDictionary;
        // The depth cap stops a cyclic /Parent chain from looping forever.
        for (int depth = 0; node != null && depth < 32; depth++)
        {
            if (node.Elements[key] is { } item) return item;
            node = (node.Elements["/Parent"] as PdfReference)?.Value as PdfDictionary
                   ?? node.Elements["/Parent"] as PdfDictionary;
        }

        return null;
    }

    /// <summary>
    ///     The first name of the form <paramref name="prefix" /> followed by an integer that
    ///     the dictionary does not already carry.
    /// </summary>
    private static string FreeName(PdfDictionary dict, string prefix)
    {
        for (int n = 1;; n++)
        {
            string candidate = prefix + n.ToString(CultureInfo.InvariantCulture);
            if (!dict.Elements.ContainsKey(candidate)) return candidate;
        }
    }

    /// <summary>
    ///     A content-stream number: fixed notation, trailing zeros trimmed — operand syntax
    ///     assumes no locale.
    /// </summary>
    private static string N(double v)
    {
        double r = Math.Round(v, 4, MidpointRounding.AwayFromZero);
        // Rounding can yield -0, which would print as "-0"; it is set to 0. For example 1.23456
        // becomes "1.2346".
        if (r == 0) r = 0; // -0 → 0
        return r.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>An 8-bit colour channel as the `0`–`1` operand the `RG` operator takes.</summary>
    private static string C(byte channel)
    {
        // Seven decimals keep each channel distinct; for example 128 becomes 0.5019608.
        return Math.Round(channel / 255.0, 7, MidpointRounding.AwayFromZero)
            .ToString("0.#######", CultureInfo.InvariantCulture);
    }
}
