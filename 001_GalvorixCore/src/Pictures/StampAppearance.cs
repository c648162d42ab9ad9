/*
 * Builds a picture stamp annotation for a PDF page. The stamp is checked first. Its frame is then
 * rounded the way the file stores it, and the cover pixels are turned into the page's user
 * orientation. The image is embedded either as the source JPEG or as raw RGBA. Content writes the
 * drawing operators relative to the frame's lower-left corner. Create puts them in a form XObject
 * that the annotation's /AP /N entry points to. Its /BBox and /Rect come from the same rounded
 * frame, so the clip, the image and the box line up.
 */
using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;
using Galvorix.Core.Pdf;
using Galvorix.Core.Shapes;

namespace Galvorix.Core.Pictures;

// A picture stamp's appearance stream and stamp annotation. The form's /BBox is
// [0 0 width height] of the written frame and the annotation's /Rect is that frame,
// and the /Bravely* keys carry the stamp's id, kind, border and signature colour.
public static class StampAppearance
{
    /// <summary>
    /// The annotation /F value; in PDF, 4 is the Print flag bit.
    /// </summary>
    public const int Flags = 4;
    public const string ImageName = "/Im1";

    // The frame as the file stores it: ShapeAppearance's written rounding.
    public static RectD WrittenFrame(RectD frame) => ShapeAppearance.Written(frame);

    /// <summary>
    /// Only Frame changes; every other field of the record is carried over by the with-expression.
    /// </summary>
    public static PictureBake Written(PictureBake bake) => bake with { Frame = WrittenFrame(bake.Frame) };

    // The cover box's pixels, turned into the page's user orientation.
    public static (byte[] Rgba, int Width, int Height) UserPixels(PictureBake bake)
    {
        ArgumentNullException.ThrowIfNull(bake);
        // A /Rotate that does not normalise falls back to 0 below, meaning no turn; Create refuses
        // such a rotate before it calls this.
        PixelBox box = PictureBaker.Cover(bake);
        return StampPixels.ToUser(
            PictureBaker.CoverPixels(bake, box),
            box.Width,
            box.Height,
            BlankPages.NormalizedRotate(bake.PageRotate).GetValueOrDefault());
    }

    // Where the image's own unit square lands on the page.
    public static RectD ImageRect(PictureBake bake)
    {
        ArgumentNullException.ThrowIfNull(bake);
        // The unit square maps to the image's full placed rectangle, which may reach past the
        // frame; Content's clip cuts off the overflow.
        return PictureBaker.ImageMatrix(
            bake.Frame, bake.PageRotate, bake.Crop, bake.PixelWidth, bake.PixelHeight)
            .Apply(new RectD(0, 0, 1, 1));
    }

    // The frame clip, the image drawn with /Im1 Do, and the border stroked last
    // over the edge in its RGB colour.
    public static string Content(PictureBake bake, PictureBorder? border)
    {
        ArgumentNullException.ThrowIfNull(bake);
        PictureBake written = Written(bake);
        RectD frame = written.Frame;
        // The form's /BBox starts at 0 0, so the image rectangle is moved by the frame's corner;
        // e.g. a frame at (100, 200) and an image at (95, 200, 60, 40) give (-5, 0, 60, 40).
        RectD placed = ImageRect(written).Offset(-frame.X, -frame.Y);
        var s = new System.Text.StringBuilder();
        // The outer q ... re W n sets the frame as the clip without painting it; the inner cm
        // scales the image's unit square onto the placed rectangle; Q Q restores both states
        // before the border.
        s.Append("q 0 0 ").Append(N(frame.Width)).Append(' ').Append(N(frame.Height))
         .Append(" re W n ")
         .Append("/Perceptual ri q ").Append(N(placed.Width)).Append(" 0 0 ").Append(N(placed.Height))
         .Append(' ').Append(N(placed.X)).Append(' ').Append(N(placed.Y)).Append(" cm ")
         .Append(ImageName).Append(" Do Q Q\n");
        if (border is not null)
        {
            double strokeWidth = PictureBorder.EffectiveWeight(frame, border.Weight);
            // A weight that comes out as 0 for this frame draws no border at all.
            if (strokeWidth > 0)
            {
                RectD band = PictureBorder.StrokeRect(frame, border.Weight).Offset(-frame.X, -frame.Y);
                Color.Rgb24 c = border.Rgb;
                // RG takes the stroke colour as 0..1 fractions, so each byte goes through C; e.g.
                // 128 becomes 0.5019608.
                s.Append("q ").Append(N(strokeWidth)).Append(" w ")
                 .Append(C(c.R)).Append(' ').Append(C(c.G)).Append(' ').Append(C(c.B))
                 .Append(" RG ")
                 .Append(N(band.X)).Append(' ').Append(N(band.Y)).Append(' ')
                 .Append(N(band.Width)).Append(' ').Append(N(band.Height))
                 .Append(" re S Q\n");
            }
        }
        return s.ToString();
    }

    public static PdfDictionary Create(PdfDocument doc, PdfPage page, PictureStamp stamp)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(stamp);
        if (string.IsNullOrWhiteSpace(stamp.StampId)) throw new ArgumentException("A stamp needs an id.", nameof(stamp));
        // A missing signature colour counts as the default black, both here and when the key is
        // written below.
        if (stamp.Kind == StampKind.Signature && !StampKeys.IsSignatureColor(stamp.SignatureColor ?? StampKeys.DefaultSignatureColor))
        {
            throw new ArgumentException($"A signature colour of {stamp.SignatureColor}.", nameof(stamp));
        }
        PictureBake bake = Written(stamp.Bake);
        RectD frame = bake.Frame;
        // A NaN or infinite size is refused as well as an empty one.
        if (!(frame.Width > 0) || !(frame.Height > 0) || !double.IsFinite(frame.Width) || !double.IsFinite(frame.Height))
            throw new ArgumentException($"A stamp with an empty frame {stamp.Bake.Frame}.", nameof(stamp));
        // Only a /Rotate that normalises is accepted, so the pixel turning in UserPixels never
        // gets an unusable rotate.
        if (BlankPages.NormalizedRotate(bake.PageRotate) is null)
            throw new ArgumentException($"A /Rotate of {bake.PageRotate}.", nameof(stamp));
        // The product is taken as long so that large sizes cannot overflow int; e.g. 100×50 pixels
        // need exactly 20000 bytes.
        if (bake.PixelWidth < 1 || bake.PixelHeight < 1 || bake.Rgba is null
            || bake.Rgba.Length != (long)bake.PixelWidth * bake.PixelHeight * 4)
        {
            throw new ArgumentException("A stamp's pixels do not match its size.", nameof(stamp));
        }
        (byte[] userRgba, int width, int height) = UserPixels(bake);
        PdfReference imageReference;
        if (KeepsItsJpeg(stamp, userRgba, width, height) is { } kept)
        {
            imageReference = PictureBaker.AddJpegImage(doc, kept.Bytes, width, height, kept.Comps);
        }
        else
        {
            imageReference = PictureBaker.AddRgbaImage(doc, userRgba, width, height);
        }

        var form = new PdfDictionary(doc);
        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        form.Elements["/FormType"] = new PdfInteger(1);
        // Width and height come from the same rounded frame that Content draws in, so the clip
        // fills the box exactly.
        form.Elements["/BBox"] = new PdfArray(doc,
            new PdfInteger(0), new PdfInteger(0),
            ShapeAppearance.Number(frame.Width), ShapeAppearance.Number(frame.Height));
        var xobjects = new PdfDictionary(doc);
        xobjects.Elements[ImageName] = imageReference;
        var resources = new PdfDictionary(doc);
        resources.Elements["/XObject"] = xobjects;
        form.Elements["/Resources"] = resources;
        AppearanceWriter.SetStream(form, System.Text.Encoding.ASCII.GetBytes(Content(bake, stamp.Border)));
        // The form must be registered as an indirect object before its Reference is stored in /AP
        // /N below.
        doc.Internals.AddObject(form);

        var annot = new PdfDictionary(doc);
        annot.Elements["/Type"] = new PdfName("/Annot");
        annot.Elements["/Subtype"] = new PdfName("/Stamp");
        // /Rect is the same written frame in page coordinates; the form's box is scaled onto it.
        annot.Elements["/Rect"] = new PdfArray(doc,
            ShapeAppearance.Number(frame.MinX), ShapeAppearance.Number(frame.MinY),
            ShapeAppearance.Number(frame.MaxX), ShapeAppearance.Number(frame.MaxY));
        annot.Elements["/F"] = new PdfInteger(StampAppearance.Flags);
        // These keys carry the id, kind, border and signature colour alongside the standard
        // annotation entries.
        annot.Elements[StampKeys.KeyId] = PdfTextString.Create(stamp.StampId);
        annot.Elements[StampKeys.KeyKind] = PdfTextString.Create(StampKeys.RawValue(stamp.Kind));
        if (stamp.Border is not null)
            annot.Elements[StampKeys.KeyBorder] = PdfTextString.Create(StampKeys.BorderText(stamp.Border));
        if (stamp.Kind == StampKind.Signature)
            annot.Elements[StampKeys.KeyColor] = PdfTextString.Create(stamp.SignatureColor ?? StampKeys.DefaultSignatureColor);
        var appearance = new PdfDictionary(doc);
        appearance.Elements["/N"] = form.Reference;
        annot.Elements["/AP"] = appearance;
        doc.Internals.AddObject(annot);
        return annot;
    }

    // The source's JPEG bytes and component count when an image stamp's JPEG has the
    // written size, one or three components and exactly the written pixels; otherwise
    // null, and the caller embeds the raw pixels.
    public static (byte[] Bytes, int Comps)? KeepsItsJpeg(PictureStamp stamp, byte[] userRgba, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(stamp);
        StampJpegSource? jpeg = stamp.Jpeg;
        // Signature stamps always embed raw pixels; only picture stamps may keep their JPEG.
        if (jpeg is null || stamp.Kind != StampKind.Picture) return null;
        // Four-component JPEGs and size mismatches fall back to raw RGBA.
        if (StampPixels.JpegInfo(jpeg.Bytes) is not (int w, int h, int ncomp)
            || w != width || h != height || ncomp != 1 && ncomp != 3)
        {
            return null;
        }
        // The hash covers width, height and pixels, so any crop or turn that changes the user
        // pixels rejects the JPEG.
        if (StampPixels.Hash(userRgba, width, height) != jpeg.PixelsHash) return null;
        return (jpeg.Bytes, ncomp);
    }

    // Four decimals at most, trailing zeros trimmed, never -0.
    private static string N(double v)
    {
        // e.g. 3.14159 gives "3.1416", 2.0 gives "2", and -0.00001 rounds to -0, which is printed
        // as "0".
        double rounded = Math.Round(v, 4, MidpointRounding.AwayFromZero);
        if (rounded == 0) rounded = 0; // -0 never reaches the content
        return rounded.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Seven decimals at most, with trailing zeros trimmed; 255 gives "1" and 0 gives "0".
    /// </summary>
    private static string C(byte channel) => Math.Round(channel / 255.0, 7, MidpointRounding.AwayFromZero).ToString("0.#######", CultureInfo.InvariantCulture);
}
