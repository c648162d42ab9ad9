using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Pictures;

/// <summary>
/// Recognises Bravely's own stamps among a document's annotations and reads back what
/// was placed: kind, rectangle, frame, colour and the image inside the appearance.
///
/// The image comes from the single image XObject in the stamp's normal appearance. It
/// is decoded within fixed limits on its size and on the bytes the whole document may
/// inflate to.
/// </summary>
public static class StampReader
{
    /// <summary>The largest side, in pixels, of an image worth reading.</summary>
    public const int MaxSide = 20000;

    /// <summary>The most samples worth decoding to check an <c>/SMask</c> against.</summary>
    public const long MaxPixels = 64L * 1024 * 1024;

    /// <summary>The most uncompressed bytes one image is ever allowed to inflate to.</summary>
    public const long MaxDecodedBytes = 3L * 32 * 1024 * 1024;

    /// <summary>The uncompressed bytes every image on the <i>whole document</i> together
    /// may come to. The per-image ceiling alone would let hundreds of large images be
    /// decoded on one read; this caps the total. It is reset per document.</summary>
    public const long OpenBudgetBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Whether an annotation is one of ours at all — <c>Stamp</c> kind, and a real,
    /// non-empty id. Not whether it can be <i>drawn</i>: that is <see cref="ImageOf"/>.
    /// </summary>
    public static bool IsStamp(PdfDictionary annot)
    {
        ArgumentNullException.ThrowIfNull(annot);
        return annot.Elements.GetName("/Subtype") == "/Stamp"
            && !string.IsNullOrEmpty(PdfTextString.Read(annot.Elements["/BravelyStamp"]))
            && StampKeys.KindOf(PdfTextString.Read(annot.Elements["/BravelyStampKind"])) is not null;
    }

    /// <summary>
    /// Whether these bytes could possibly hold a stamp. True when the marker key appears
    /// in the raw bytes, or when the file has object streams, whose compressed contents
    /// cannot be scanned this way.
    /// </summary>
    public static bool MightHoldStamps(ReadOnlySpan<byte> bytes)
    {
        // Object streams hide their objects' keys inside compressed data, so any file that has
        // them must count as a possible holder. A false yes only costs a full read, but a false no
        // would lose stamps.
        return bytes.IndexOf("/BravelyStamp"u8) >= 0 || bytes.IndexOf("/ObjStm"u8) >= 0;
    }

    /// <summary>Every Bravely stamp in a document, page by page, in document order.</summary>
    /// <param name="budget">
    /// How many uncompressed bytes every image on the whole document together may come to
    /// (<see cref="OpenBudgetBytes"/> by default). An image past it is not decoded, which
    /// is never an error: its stamp is still listed, without pixels.
    /// </param>
    public static IReadOnlyList<SavedStamp> Read(
        PdfDocument doc, StampJpegDecoder? jpeg = null, long budget = OpenBudgetBytes)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var found = new List<SavedStamp>();
        var budgetLeft = budget;
        for (var page = 0; page < doc.PageCount; page++)
            found.AddRange(ReadPage(doc.Pages[page], page, jpeg, ref budgetLeft));
        return found;
    }

    /// <inheritdoc cref="Read(PdfDocument, StampJpegDecoder?, long)"/>
    public static IReadOnlyList<SavedStamp> ReadPage(
        PdfPage page, int pageIndex, StampJpegDecoder? jpeg = null)
    {
        // Reading one page alone has no document-wide budget; only the per-image limits in Samples
        // apply.
        var budgetUnlimited = long.MaxValue;
        return ReadPage(page, pageIndex, jpeg, ref budgetUnlimited);
    }

    /// <summary>
    /// Every Bravely stamp on one page, spending decoded image bytes from
    /// <paramref name="budgetLeft"/>.
    /// </summary>
    private static IReadOnlyList<SavedStamp> ReadPage(
        PdfPage page, int pageIndex, StampJpegDecoder? jpeg, ref long budgetLeft)
    {
        ArgumentNullException.ThrowIfNull(page);
        var found = new List<SavedStamp>();
        var annots = PlacedTextReader.Annots(page);
        if (annots is null) return found;
        for (var i = 0; i < annots.Elements.Count; i++)
        {
            var annot = PlacedTextReader.Resolve(annots.Elements[i]);
            if (annot is null || !IsStamp(annot)) continue;
            // IsStamp has just established both of these.
            var id = PdfTextString.Read(annot.Elements["/BravelyStamp"])!;
            var kind = StampKeys.KindOf(PdfTextString.Read(annot.Elements["/BravelyStampKind"]))!.Value;

            // A missing rectangle reads as empty; a missing or non-finite flags value reads as 0.
            var rect = PlacedTextReader.ReadRect(annot) ?? new RectD(0, 0, 0, 0);
            var flags = PlacedTextReader.TryNumber(annot.Elements["/F"], out var rawFlags)
                    && double.IsFinite(rawFlags) ? (int)rawFlags : 0;

            PictureBorder? border = null;
            string? color = null;
            if (kind == StampKind.Picture)
                border = StampKeys.ParseBorder(PdfTextString.Read(annot.Elements["/BravelyPictureBorder"]));
            if (kind == StampKind.Signature)
            {
                var stored = PdfTextString.Read(annot.Elements["/BravelySignatureColor"]);
                // A stored colour outside the allowed set falls back to black rather than dropping
                // the stamp.
                color = StampKeys.IsSignatureColor(stored) ? stored : "black";
            }

            StampImage? image = null;
            // One image costs its own decoded bytes — width × height × four — and only
            // what is left of the budget may be spent on it. An image past the budget is
            // not decoded at all.
            var cost = ImageInfo(annot) is { } info
                ? (long)info.Width * info.Height * 4 : 0;
            // When ImageInfo cannot read the dimensions, the cost is 0 and a decode is still
            // tried, because ImageOf may still succeed. Only a decode that yields an image spends
            // its cost, so a failed one leaves the budget untouched for later stamps.
            if (cost <= budgetLeft)
            {
                // An appearance that fails to decode leaves the stamp without pixels
                // rather than failing the whole read.
                try { image = ImageOf(annot, jpeg); }
                catch (Exception e) when (e is not OutOfMemoryException) { image = null; }
                if (image is not null) budgetLeft -= cost;
            }

            // Kept even without drawable pixels: the annotation is still read and listed.
            found.Add(new SavedStamp(pageIndex, i, annot, id, kind, rect, border, color, flags, image));
        }
        return found;
    }

    /// <summary>
    /// The image inside the stamp's normal appearance: the one image XObject in its
    /// resources. Null when the appearance is missing, holds no image or more than one,
    /// or the image cannot be decoded.
    /// </summary>
    public static StampImage? ImageOf(PdfDictionary annot, StampJpegDecoder? jpeg = null)
    {
        ArgumentNullException.ThrowIfNull(annot);
        var ap = PlacedTextReader.Resolve(annot.Elements["/AP"]);
        if (ap is null) return null;
        var normal = PlacedTextReader.Resolve(ap.Elements["/N"]);
        if (normal is null || normal.Stream is null) return null;
        var resources = PlacedTextReader.Resolve(normal.Elements["/Resources"]);
        if (resources is null) return null;
        var xobjects = PlacedTextReader.Resolve(resources.Elements["/XObject"]);
        if (xobjects is null) return null;
        PdfDictionary? found = null;
        foreach (var key in xobjects.Elements.Keys)
        {
            var candidate = PlacedTextReader.Resolve(xobjects.Elements[key]);
            if (candidate is null || candidate.Stream is null
                || candidate.Elements.GetName("/Subtype") != "/Image") continue;
            // Two or more images leave no single one to report, so none is returned.
            if (found is not null) return null;           //  more than one image: not ours to read
            found = candidate;
        }
        return found is null ? null : ImageOfXObject(found, jpeg);
    }

    /// <summary>
    /// The dimensions of the image <see cref="ImageOf"/> would draw, and whether it is a
    /// JPEG — read at dictionary cost, with no stream body decoded.
    /// </summary>
    public static (int Width, int Height, bool Jpeg)? ImageInfo(PdfDictionary annot)
    {
        ArgumentNullException.ThrowIfNull(annot);
        var ap = PlacedTextReader.Resolve(annot.Elements["/AP"]);
        if (ap is null) return null;
        var normal = PlacedTextReader.Resolve(ap.Elements["/N"]);
        if (normal is null || normal.Stream is null) return null;
        var resources = PlacedTextReader.Resolve(normal.Elements["/Resources"]);
        if (resources is null) return null;
        var xobjects = PlacedTextReader.Resolve(resources.Elements["/XObject"]);
        if (xobjects is null) return null;
        PdfDictionary? found = null;
        foreach (var key in xobjects.Elements.Keys)
        {
            var candidate = PlacedTextReader.Resolve(xobjects.Elements[key]);
            if (candidate is null || candidate.Stream is null
                || candidate.Elements.GetName("/Subtype") != "/Image") continue;
            if (found is not null) return null;           //  more than one image: not ours to read
            found = candidate;
        }
        // ImageInfo finds the image the same way ImageOf does, so the cost estimate and the decode
        // agree on which image is meant.
        if (found is null || !Int(found.Elements["/Width"], out var width)
            || !Int(found.Elements["/Height"], out var height)
            || width < 1 || height < 1) return null;
        var filters = Filters(found);
        return (width, height, filters is { Count: > 0 } && filters[^1].Name is "/DCTDecode" or "/DCT");
    }

    public static StampImage? ImageOfXObject(
        PdfDictionary image, StampJpegDecoder? jpeg = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (Samples(image, jpeg, forMask: false) is not { Rgb: { } } colour) return null;
        var (width, height) = (colour.Width, colour.Height);

        // The image itself: whatever its channels were 8-bit samples of, returned as
        // the four bytes the rest of this module agreed on.
        var rgba = new byte[checked(width * height * 4)];
        for (var i = 0; i < width * height; i++)
        {
            rgba[i * 4] = colour.Rgb![i * 3];
            rgba[i * 4 + 1] = colour.Rgb[i * 3 + 1];
            rgba[i * 4 + 2] = colour.Rgb[i * 3 + 2];
            rgba[i * 4 + 3] = 255;
        }
        // A soft mask supplies the alpha channel. One with a /Matte (pre-multiplied
        // colour) is not read, nor one whose size differs from the image.
        if (image.Elements["/SMask"] is { } mask)
        {
            if (PlacedTextReader.Resolve(mask) is not { Stream: not null } sm
                || sm.Elements.ContainsKey("/Matte")) return null;
            if (Samples(sm, jpeg, forMask: true) is not { Gray: { } } alpha
                || alpha.Width != width || alpha.Height != height) return null;
            for (var i = 0; i < width * height; i++) rgba[i * 4 + 3] = alpha.Gray![i];
            return new StampImage(rgba, width, height);
        }
        // Without a mask, the original JPEG bytes go along when they can be reused.
        return new StampImage(rgba, width, height) { Jpeg = colour.Jpeg };
    }

    /// <summary>
    /// An image's samples as 8-bit RGB, or as 8-bit gray for a mask. JPX, JBIG2 and
    /// CCITT images, image masks, <c>/Decode</c> arrays and colour-key masks are refused.
    /// </summary>
    private static Decoded? Samples(PdfDictionary image, StampJpegDecoder? jpeg, bool forMask)
    {
        if (image.Elements.GetName("/Subtype") != "/Image") return null;
        if (image.Elements["/ImageMask"] is PdfBoolean { Value: true }) return null;
        // A /Decode array would remap sample values and a /Mask would key colours out; neither is
        // applied here, so the image is refused instead.
        if (image.Elements.ContainsKey("/Decode") || image.Elements.ContainsKey("/Mask")) return null;
        if (!Int(image.Elements["/Width"], out var width)
            || !Int(image.Elements["/Height"], out var height)) return null;
        if (width < 1 || height < 1 || width > MaxSide || height > MaxSide
            || (long)width * height > MaxPixels) return null;
        var filters = Filters(image);
        if (filters is null) return null;
        var isJpeg = filters.Count > 0 && filters[^1].Name is "/DCTDecode" or "/DCT";
        // These filters have no decoder here; the check runs before any stream body is touched.
        if (filters.Any(f => f.Name is "/JPXDecode" or "/JBIG2Decode" or "/CCITTFaxDecode")) return null;
        if (!ColourComponents(image, out var components)) return null;
        // A mask must be a single gray channel.
        if (forMask && components != 1) return null;
        // JPEG output is always 8-bit, so its declared bit depth is not used for the size check.
        var sampleBytes = isJpeg ? 1
            : Int(image.Elements["/BitsPerComponent"], out var declaredBits) && declaredBits == 16 ? 2 : 1;
        // A decode is refused up front when its samples would pass the per-image ceiling of 96 MiB
        // (100,663,296 bytes). For example, 5000×5000 RGB at 16 bits would be 150,000,000 bytes
        // and is refused, while the same image at 8 bits is 75,000,000 bytes and is allowed.
        if ((long)width * height * components * sampleBytes > MaxDecodedBytes) return null;

        if (isJpeg)
        {
            if (jpeg is null) return null;
            // Every filter before the final DCT step is undone within the per-image ceiling; the
            // JPEG decoder then gets the result.
            var payload = Apply(image.Stream.Value, filters.Take(filters.Count - 1).ToList(), image, MaxDecodedBytes);
            if (payload is null) return null;
            var decoded = jpeg(payload);
            // A decoder result whose size disagrees with the dictionary is refused rather than
            // cropped or stretched.
            if (decoded is null || decoded.Width != width || decoded.Height != height
                || decoded.Rgba.Length != (long)width * height * 4) return null;
            if (forMask)
            {
                var gray = new byte[width * height];
                // A JPEG mask has one component, so the decoder's red channel holds the gray
                // value.
                for (var i = 0; i < width * height; i++) gray[i] = decoded.Rgba[i * 4];
                return new Decoded(width, height, null, gray);
            }
            var rgb = new byte[width * height * 3];
            for (var i = 0; i < width * height; i++)
            {
                rgb[i * 3] = decoded.Rgba[i * 4];
                rgb[i * 3 + 1] = decoded.Rgba[i * 4 + 1];
                rgb[i * 3 + 2] = decoded.Rgba[i * 4 + 2];
            }
            // The JPEG bytes are worth keeping only when nothing else wrapped them and
            // their colours are gray or RGB.
            var reusable = filters.Count == 1 && components is 1 or 3;
            return new Decoded(width, height, rgb, null, reusable ? payload : null);
        }

        if (!Int(image.Elements["/BitsPerComponent"], out var bits) || bits is not (8 or 16)) return null;
        var bytesPerSample = bits / 8;
        var expected = (long)width * height * components * bytesPerSample;
        // The limit is the exact sample bytes plus one byte per row, which leaves room for the PNG
        // predictor's row-type tags, plus 64 KiB of slack. For example, 100×50 RGB at 8 bits
        // expects 15,000 bytes and allows 15,000 + 50 + 65,536 = 80,586.
        var data = Apply(image.Stream.Value, filters, image, expected + height + 65536);
        if (data is null) return null;
        // Short data is refused, while data longer than expected is accepted and its tail is never
        // read.
        if (data.Length < expected) return null;

        // The high byte of each sample is its 8-bit value.
        byte Sample(int pixel, int component) => data![(pixel * components + component) * bytesPerSample];

        if (forMask)
        {
            var gray = new byte[width * height];
            for (var i = 0; i < width * height; i++) gray[i] = Sample(i, 0);
            return new Decoded(width, height, null, gray);
        }
        var pixels = new byte[width * height * 3];
        for (var i = 0; i < width * height; i++)
        {
            switch (components)
            {
                case 1:
                    pixels[i * 3] = pixels[i * 3 + 1] = pixels[i * 3 + 2] = Sample(i, 0);
                    continue;
                case 3:
                    pixels[i * 3] = Sample(i, 0);
                    pixels[i * 3 + 1] = Sample(i, 1);
                    pixels[i * 3 + 2] = Sample(i, 2);
                    continue;
            }
            // CMYK, converted naively.
            int cyan = Sample(i, 0);
            int magenta = Sample(i, 1);
            int yellow = Sample(i, 2);
            int black = Sample(i, 3);
            // Each channel is 255 minus the ink plus black, clamped at 0. For example, cyan 100
            // and black 50 give red 255 − 150 = 105, and cyan 200 with black 100 gives red 0.
            pixels[i * 3] = (byte)(255 - Math.Min(255, cyan + black));
            pixels[i * 3 + 1] = (byte)(255 - Math.Min(255, magenta + black));
            pixels[i * 3 + 2] = (byte)(255 - Math.Min(255, yellow + black));
        }
        return new Decoded(width, height, pixels, null);
    }

    private sealed record Decoded(int Width, int Height, byte[]? Rgb, byte[]? Gray, byte[]? Jpeg = null);

    private sealed record Filter(string Name, PdfDictionary? Parms);

    private static bool ColourComponents(PdfDictionary image, out int components)
    {
        components = 0;
        var space = image.Elements["/ColorSpace"];
        if (space is PdfReference sr) space = sr.Value;
        switch (space)
        {
            case PdfName named:
                components = named.Value switch
                {
                    "/DeviceGray" or "/G" => 1,
                    "/DeviceRGB" or "/RGB" => 3,
                    "/DeviceCMYK" or "/CMYK" => 4,
                    _ => 0,
                };
                return components > 0;
            // The component count comes from the profile's /N; the profile itself is not applied
            // to the colours.
            case PdfArray { Elements.Count: >= 2 } a when a.Elements[0] is PdfName { Value: "/ICCBased" }:
                if (PlacedTextReader.Resolve(a.Elements[1]) is not { } profile) return false;
                if (!Int(profile.Elements["/N"], out components)) return false;
                return components is 1 or 3 or 4;
        }
        return false;
    }

    /// <summary>The stream's filters, in order, each with its parameters; empty when it
    /// has none, null when the chain cannot be read.</summary>
    private static List<Filter>? Filters(PdfDictionary stream)
    {
        var list = new List<Filter>();
        // One level of indirect reference is followed here; a reference to a reference is not.
        var f = stream.Elements["/Filter"]; if (f is PdfReference rf) f = rf.Value;
        var dp = stream.Elements["/DecodeParms"]; if (dp is PdfReference rp) dp = rp.Value;
        switch (f)
        {
            case null:
                return list;
            case PdfName n:
                list.Add(new Filter(n.Value, dp as PdfDictionary));
                return list;
            case PdfArray a:
                for (var i = 0; i < a.Elements.Count; i++)
                {
                    var name = a.Elements[i] is PdfReference rr ? rr.Value : a.Elements[i];
                    if (name is not PdfName pn) return null;
                    PdfDictionary? parms = null;
                    // A single /DecodeParms dictionary alongside a filter array is not matched to
                    // any step, so every step then runs without parameters.
                    if (dp is PdfArray da && i < da.Elements.Count)
                        parms = PlacedTextReader.Resolve(da.Elements[i]);
                    list.Add(new Filter(pn.Value, parms));
                }
                return list;
            default:
                return null;
        }
    }

    /// <param name="limit">The most bytes either result is ever allowed to come to.</param>
    private static byte[]? Apply(byte[] raw, IReadOnlyList<Filter> filters, PdfDictionary stream, long limit)
    {
        if (filters.Count == 0) return raw;
        // A chain made only of Flate steps is inflated here, step by step, each within the same
        // limit.
        if (filters.All(f => f.Name is "/FlateDecode" or "/Fl"))
        {
            var data = raw;
            foreach (var f in filters)
            {
                if (Inflate(data, limit) is not { } inflated) return null;
                if (Predicted(inflated, f.Parms) is not { } decoded) return null;
                data = decoded;
            }
            return data;
        }
        // A chain that still holds a JPEG step is not read here; any other chain without a
        // Flate step is left to the library's own decoding.
        if (filters.Any(f => f.Name is "/DCTDecode" or "/DCT")) return null;
        // A chain that mixes Flate with other steps is undone step by step, each within the
        // same limit.
        if (filters.Any(f => f.Name is "/FlateDecode" or "/Fl"))
        {
            var data = raw;
            foreach (var f in filters)
            {
                if (f.Name is "/FlateDecode" or "/Fl")
                {
                    if (Inflate(data, limit) is not { } inflated) return null;
                    if (Predicted(inflated, f.Parms) is not { } decoded) return null;
                    data = decoded;
                    continue;
                }
                byte[]? step;
                try { step = PdfSharp.Pdf.Filters.Filtering.Decode(data, new PdfName(f.Name), f.Parms); }
                catch (Exception e) when (e is not OutOfMemoryException) { return null; }
                if (step is null || step.Length > limit) return null;
                data = step;
            }
            return data;
        }
        try { return stream.Stream.UnfilteredValue; }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    /// <summary>A PDF stream is usually zlib-wrapped; an older writer may have emitted raw
    /// deflate. Both are tried, because neither tells you which it is.</summary>
    private static byte[]? Inflate(byte[] data, long limit)
    {
        try
        {
            using var zlib = new System.IO.Compression.ZLibStream(new MemoryStream(data),
                System.IO.Compression.CompressionMode.Decompress);
            return Capped(zlib, limit);
        }
        catch (InvalidDataException)
        {
            try
            {
                using var raw = new System.IO.Compression.DeflateStream(new MemoryStream(data),
                    System.IO.Compression.CompressionMode.Decompress);
                return Capped(raw, limit);
            }
            catch (InvalidDataException) { return null; }
        }
    }

    /// <summary>Copy, but not one byte past <paramref name="limit"/>: a stream that
    /// inflates past it is refused.</summary>
    private static byte[]? Capped(Stream source, long limit)
    {
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The check comes before the write, so the output never passes the limit. Exactly
            // reaching it is allowed.
            if (output.Length + read > limit) return null;
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>The closed subset of PNG and TIFF prediction — any other predictor, or a
    /// row layout this does not fit exactly, is nothing drawn.</summary>
    private static byte[]? Predicted(byte[] data, PdfDictionary? parms)
    {
        if (parms is null) return data;
        var predictor = Int(parms.Elements["/Predictor"], out var p) ? p : 1;
        if (predictor <= 1) return data;
        var colors = Int(parms.Elements["/Colors"], out var c) ? c : 1;
        var bits = Int(parms.Elements["/BitsPerComponent"], out var b) ? b : 8;
        var columns = Int(parms.Elements["/Columns"], out var o) ? o : 1;
        if (colors < 1 || columns < 1 || bits is not (8 or 16)) return null;
        // A row wider than all of the data cannot be laid over it.
        if ((long)colors * columns * (bits / 8) > data.Length) return null;
        var stride = colors * (bits / 8);
        var rowBytes = columns * stride;

        if (predictor == 2)                       // TIFF: each byte adds the one a pixel to its left
        {
            // TIFF prediction is undone only for 8-bit samples and only when the data holds whole
            // rows.
            if (bits != 8 || data.Length % rowBytes != 0) return null;
            var working = (byte[])data.Clone();
            for (var row = 0; row < working.Length / rowBytes; row++)
                for (var x = stride; x < rowBytes; x++)
                    working[row * rowBytes + x]
                        = (byte)(working[row * rowBytes + x] + working[row * rowBytes + x - stride]);
            return working;
        }
        if (predictor < 10) return null;          // 10 and above are PNG
        // Each PNG row carries one leading type byte. A trailing partial row is dropped. For
        // example, rows of 300 bytes over 905 bytes of data give 3 rows of 301 bytes, and 2 bytes
        // are left unread.
        var rows = data.Length / (rowBytes + 1);
        var output = new byte[rows * rowBytes];
        var previous = new byte[rowBytes];
        for (var r = 0; r < rows; r++)
        {
            var offset = r * (rowBytes + 1);
            var type = data[offset];
            var current = new byte[rowBytes];
            Array.Copy(data, offset + 1, current, 0, rowBytes);
            for (var x = 0; x < rowBytes; x++)
            {
                // Left and upper-left read as 0 for the first pixel of a row, and the previous row
                // starts as all zeros, as PNG requires for the first row.
                var left = x < stride ? 0 : current[x - stride];
                var upper = previous[x];
                var upperLeft = x < stride ? 0 : previous[x - stride];
                var pred = type switch
                {
                    0 => 0,                          //  None
                    1 => left,                       //  Sub
                    2 => upper,                      //  Up
                    3 => (left + upper) / 2,         //  Average
                    4 => Paeth(left, upper, upperLeft),
                    _ => -1,                         //  no such row type
                };
                if (pred < 0) return null;
                current[x] = (byte)(current[x] + pred);
            }
            Array.Copy(current, 0, output, r * rowBytes, rowBytes);
            previous = current;
        }
        return output;
    }

    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var da = Math.Abs(p - a);
        var db = Math.Abs(p - b);
        var dc = Math.Abs(p - c);
        // Ties go to left, then upper, then upper-left; that order is part of the Paeth definition
        // and changes results if altered.
        return da <= db && da <= dc ? a : db <= dc ? b : c;
    }

    private static bool Int(PdfItem? item, out int value)
    {
        value = 0;
        var v = item is PdfReference r ? r.Value : item;
        if (!PlacedTextReader.TryNumber(v, out var d) || !double.IsFinite(d)) return false;
        // Fractional values and anything outside the int range are refused rather than truncated.
        if (d != Math.Floor(d) || Math.Abs(d) > int.MaxValue) return false;
        value = (int)d;
        return true;
    }
}
