using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;
using Galvorix.Core.Pictures;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Turns STAMPs — pictures and signatures — found in an opened PDF back into
/// <see cref="PdfOverlay"/>s, so they open here as editable overlays rather than
/// as flattened images. Adopted stamps are taken off the page and land in the
/// one place a pasted image or a drawn signature lives, so everything
/// downstream — selection, resize, delete, export — treats them the same.
/// </summary>
public static class StampOverlays
{
    /// <summary>The grey level <see cref="InBlack"/> paints every drawn pixel with.</summary>
    private const byte Black = 10;

    /// <summary>
    /// Opens the working document, finds the stamps it holds, turns the adoptable
    /// ones into overlays and takes those off the page, where they would otherwise
    /// be painted twice. Returns <c>null</c> when there is nothing to adopt.
    /// </summary>
    public static Adopted? Adopt(byte[] workingBytes, IEnumerable<string> takenIds)
    {
        ArgumentNullException.ThrowIfNull(workingBytes);
        // A cheap scan of the raw bytes avoids parsing the whole document when no stamp can be
        // present.
        if (!StampReader.MightHoldStamps(workingBytes))
        {
            return null;
        }

        // A null takenIds is treated as no ids taken. Ids are compared byte for byte, so case
        // matters.
        var taken = new HashSet<string>(takenIds ?? [], StringComparer.Ordinal);
        // The stream is read-only; the changed document is saved into a fresh stream further down.
        using var doc = PdfReader.Open(new MemoryStream(workingBytes, false), PdfDocumentOpenMode.Modify);
        // The last argument caps how much decoded picture data the reader will accept, in bytes.
        var saved = StampReader.Read(doc, DecodeJpeg, 268435456L);
        var candidates = saved.Where(static s => s.Adoptable).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // Every page's geometry, read ONCE up front — reading it concurrently
        // against the shared document would race. Make below never touches `doc`.
        var boxes = candidates
            .Select(s => StampBox(doc.Pages[s.PageIndex]))
            .ToArray();

        // An id that is already taken is replaced by a fresh one.
        var ids = new string[candidates.Count];
        for (int i = 0; i < candidates.Count; i++)
        {
            // Each chosen id joins the taken set, so two candidates sharing one id still end up
            // with distinct ids.
            ids[i] = taken.Contains(candidates[i].StampId)
                ? StampKeys.NewId()
                : candidates[i].StampId;
            taken.Add(ids[i]);
        }

        // Re-encoding a scanned picture can take seconds, and stamps do not share
        // their pictures — so they are made all at once instead of one by one.
        var made = new AdoptedOverlay?[candidates.Count];
        // Each iteration writes only its own slot of made, so the workers never touch the same
        // element.
        Parallel.For(0, candidates.Count, i =>
            {
                try
                {
                    made[i] = Make(candidates[i], boxes[i], ids[i]);
                }
                // A picture that cannot be re-encoded stays on the page exactly as it was.
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    made[i] = null;
                }
            });

        // Keyed by reference, so two stamps that compare equal by value still map to their own
        // overlays.
        var byStamp = new Dictionary<SavedStamp, AdoptedOverlay>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < candidates.Count; i++)
        {
            if (made[i] is { } o)
            {
                byStamp[candidates[i]] = o;
            }
        }

        // Every saved stamp is handed over; only those that became overlays come off.
        var took = StampAdoption.TakeOff(doc, saved, s => byStamp.ContainsKey(s));
        // When nothing came off, the document is left unsaved and the caller keeps its original
        // bytes.
        if (took.Adopted.Count == 0)
        {
            return null;
        }

        using var ms = new MemoryStream();
        doc.Save(ms);
        return new Adopted(
            WorkingBytes: ms.ToArray(),
            Overlays: [.. took.Adopted.Select(s => byStamp[s])],
            ShapeSlots: took.ShapeSlots,
            Pages: [.. took.Adopted.Select(static s => s.PageIndex)],
            took.Left.Count,
            took.PageOrder);
    }

    /// <summary>
    /// The overlay for one stamp found on an open page. Returns <c>null</c> when
    /// the picture cannot be re-encoded, which leaves it exactly as it was.
    /// <paramref name="page"/> is the document's own page as READ, never a copy.
    /// </summary>
    public static AdoptedOverlay? FromSaved(PdfPage page, SavedStamp s, string stampId)
    {
        ArgumentNullException.ThrowIfNull(page);
        return Make(s, StampBox(page), stampId);
    }

    /// <summary>
    /// The page's visible box and rotation — the frame a stamp is placed in.
    /// </summary>
    public static PageGeometry.Box StampBox(PdfPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        var vis = PageThumbnail.VisibleBox(page);
        return new PageGeometry.Box(vis.Width, vis.Height, vis.X, vis.Y, PageThumbnail.Rotation(page));
    }

    /// <summary>
    /// The kind-specific half of adoption — for an image keeping its source
    /// picture, for a signature pinning its ink and, where needed, its colour.
    /// <paramref name="box"/> is the DISPLAYED frame and <paramref name="stampId"/>
    /// the id the draw chose after any collision; <c>null</c> on a picture that
    /// cannot be re-encoded.
    /// </summary>
    static AdoptedOverlay? Make(SavedStamp s, PageGeometry.Box box, string stampId)
    {
        ArgumentNullException.ThrowIfNull(s);
        var img = s.Image;
        // A stamp without decoded pixels, or without an id, cannot become an overlay and stays on
        // the page.
        if (img is null || string.IsNullOrEmpty(stampId))
        {
            return null;
        }

        var (x, y, w, h) = FromUserFrame(s.Rect, in box);
        // The negated comparisons also reject NaN, since NaN > 0 is false.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(w) || !double.IsFinite(h) || !(w > 0) || !(h > 0))
        {
            // A kept empty or NaN frame would slip past editing as a picture no
            // handle can grip, because NaN comparisons are false.
            return null;
        }

        // Pixels are turned to match the displayed page, so pw and ph may be swapped relative to
        // the stored picture.
        var (rgba, pw, ph) = StampPixels.ToShown(img.Rgba, img.Width, img.Height, box.Rotation);
        if (s.Kind == StampKind.Picture)
        {
            // A saved JPEG kept its bytes, and an unrotated one is the cheap win:
            // no decode, no re-encode. A rotated one is re-encoded from its shown pixels.
            byte[]? png = img.Jpeg is { } jpeg && box.Rotation == 0
                ? jpeg
                : PictureImport.EncodePng(rgba, pw, ph);
            // Only the PNG path can yield null here, when the encoder fails.
            if (png is null)
            {
                return null;
            }

            return new AdoptedOverlay(new PdfOverlay
            {
                Kind = OverlayKind.Image,
                PageIndex = s.PageIndex,
                X = x,
                Y = y,
                Width = w,
                Height = h,
                ImagePng = png,
                PixelWidth = pw,
                PixelHeight = ph,
                PictureCrop = ImageCrop.Unit,
                PictureBorder = s.Border,
                StampId = stampId,
                // A picture saves as it travelled, so its JPEG source does not
                // lose a second generation of quality.
                SourceJpeg = img.JpegSource,
            }, null, null);
        }

        // An unknown or missing colour falls back to black, so the overlay never carries a colour
        // name the palette cannot show.
        string color = SignatureColors.All.Contains(s.SignatureColor ?? "") ? s.SignatureColor! : "black";
        byte[]? ink = PictureImport.EncodePng(rgba, pw, ph);
        // A black signature's ink already is its black ink, so it is encoded only once; any other
        // colour also gets a black copy to recolour from.
        byte[]? blackInk = color == "black" ? ink : PictureImport.EncodePng(InBlack(rgba), pw, ph);
        if (ink is null || blackInk is null)
        {
            return null;
        }

        return new AdoptedOverlay(new PdfOverlay
        {
            Kind = OverlayKind.Signature,
            PageIndex = s.PageIndex,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            ImagePng = ink,
            StampId = stampId,
        }, color == "black" ? null : blackInk, color);
    }

    /// <summary>
    /// A user-space box (y up, origin at the visible box's own corner) as the
    /// DISPLAYED rect — the frame <see cref="PdfOverlay"/> stores and the editor
    /// draws, in fractions of the shown page.
    /// </summary>
    public static (double x, double y, double w, double h) FromUserFrame(RectD user, in PageGeometry.Box b)
    {
        // Normalised to the SHOWN size, so the frame is page-fractions — the one
        // that survives a resize and the export re-render.
        double dw = PageGeometry.DisplayedW(in b);
        double dh = PageGeometry.DisplayedH(in b);
        // A page with no visible area yields an empty frame, which Make then refuses as not wider
        // than zero.
        if (!(dw > 0) || !(dh > 0))
        {
            return (0, 0, 0, 0);
        }

        double lx = user.X - b.OffX;
        double ly = user.Y - b.OffY;
        // At 90 and 270 degrees width and height swap, because the shown page is turned on its
        // side relative to user space.
        var (x, y, w, h) = b.Rotation switch
        {
            // The frame's top-left sits at this point, left-handed (Y down).
            90 => (ly, lx, user.Height, user.Width),
            180 => (b.Uw - lx - user.Width, ly, user.Width, user.Height),
            270 => (b.Uh - ly - user.Height, b.Uw - lx - user.Width, user.Height, user.Width),
            _ => (lx, b.Uh - ly - user.Height, user.Width, user.Height),
        };
        // Dividing by the shown size gives page fractions: a 100-wide frame at x 50 on a 600 by
        // 800 shown page becomes x 0.083, width 0.167.
        return (x / dw, y / dh, w / dw, h / dh);
    }

    /// <summary>
    /// Decodes a JPEG straight to the RGBA <see cref="StampImage"/> takes — the
    /// decoder <see cref="StampReader.Read"/> is handed rather than one SkiaSharp
    /// type leaking into Core.
    /// </summary>
    public static StampImage? DecodeJpeg(byte[] jpeg)
    {
        var p = PictureImport.DecodeRgba(jpeg);
        return p is { } v ? new StampImage(v.Rgba, v.Width, v.Height) : null;
    }

    /// <summary>
    /// <paramref name="rgba"/> with every drawn pixel at the <see cref="Black"/>
    /// level, its alpha untouched — so a black signature keeps its own antialias.
    /// </summary>
    public static byte[] InBlack(byte[] rgba)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        // The input is cloned, so the coloured ink stays usable alongside the black copy.
        var r = (byte[])rgba.Clone();
        // The i + 3 bound skips a trailing partial pixel if the length is not a multiple of four.
        for (int i = 0; i + 3 < r.Length; i += 4)
        {
            // Fully transparent pixels keep their colour bytes, so only visible ink is recoloured.
            if (r[i + 3] != 0)
            {
                r[i] = r[i + 1] = r[i + 2] = Black;
            }
        }

        return r;
    }

    /// <summary>
    /// One adopted stamp: the overlay itself, and for a signature away from black
    /// its ink in black together with the colour it was captured in.
    /// </summary>
    public sealed record AdoptedOverlay(PdfOverlay Overlay, byte[]? CapturedInk, string? Color);

    /// <summary>
    /// What <see cref="Adopt"/> hands back: the working bytes with the adopted
    /// stamps taken off, the overlays, their shape slots, the pages the adopted
    /// stamps sat on, how many stamps did not come off, and the stamp order of
    /// each page.
    /// </summary>
    public sealed record Adopted(
        byte[] WorkingBytes,
        List<AdoptedOverlay> Overlays,
        IReadOnlyList<int> ShapeSlots,
        HashSet<int> Pages,
        int Left,
        IReadOnlyDictionary<int, IReadOnlyList<StampOrderItem>> PageOrder);
}
