using Galvorix.Core.Geometry;
using Galvorix.Core.Fonts;
using Galvorix.Core.Text;

namespace GALVORIX.Services.Pdf;

using OverlayStateValue = OverlayDocument.OverlayState;

/// <summary>
/// Carries overlays and signature fields across a page rotation change. Positions map from the old
/// displayed frame into the new one; boxes map as rects, so a swapped-aspect frame swaps width and
/// height. Text notes re-wrap at their new width, picture overlays get their pixels turned, and
/// drawn paths and highlight quads follow their overlay's box.
/// </summary>
public static class PageTurns
{
    /// <summary>A unit point carried from `from`'s displayed frame into `to`'s.</summary>
    public static (double X, double Y) Point(
        double nx,
        double ny,
        in PageGeometry.Box from,
        in PageGeometry.Box to)
    {
        var user = NativeMarks.ToUser(nx, ny, from);
        return NativeMarks.FromUser(user, to);
    }

    /// <summary>A unit rect carried from `from`'s displayed frame into `to`'s, as (x, y, w, h).</summary>
    public static (double X, double Y, double Width, double Height) Rect(
        double x,
        double y,
        double w,
        double h,
        in PageGeometry.Box from,
        in PageGeometry.Box to)
    {
        var user = NativeMarks.ToUserRect(x, y, w, h, from);
        return NativeMarks.FromUserRect(user, to);
    }

    /// <summary>The overlay's placement state carried across a /Rotate change: its box through the rect
    /// transform, and for text overlays the font fraction rescaled to the new frame with the note
    /// re-wrapped at its new width.</summary>
    public static OverlayStateValue TurnState(OverlayStateValue s, OverlayKind kind, string face,
        in PageGeometry.Box from, in PageGeometry.Box to, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var fromDW = PageGeometry.DisplayedW(from);
        var fromDH = PageGeometry.DisplayedH(from);
        var toDW = PageGeometry.DisplayedW(to);
        var toDH = PageGeometry.DisplayedH(to);
        // The negated comparisons also catch NaN, so a degenerate frame leaves the state exactly
        // as it was instead of dividing by zero.
        if (!(fromDW > 0) || !(fromDH > 0) || !(toDW > 0) || !(toDH > 0)) return s;
        switch (kind)
        {
            case OverlayKind.TextNote:
            case OverlayKind.TextEdit:
            {
                var (x, y, width, height) = Rect(s.X, s.Y, s.Width, s.Height, from, to);
                // The font fraction is relative to the old displayed height, so it is turned into
                // an absolute height and divided by the new one. With a fraction of 0.02 on a
                // 792-high frame moving to a 612-high one, the height is 15.84 and the new
                // fraction about 0.0259, so the glyphs keep their size.
                var noteFontHeight = s.NoteFontFraction * fromDH;
                // A zero, negative or non-finite height moves the box but keeps the old fraction
                // and wrapped text, since no font could be measured from it.
                if (noteFontHeight <= 0 || !double.IsFinite(noteFontHeight))
                {
                    return s with
                    {
                        X = x,
                        Y = y,
                        Width = width,
                        Height = height,
                    };
                }
                var noteFont = NativeMarks.FontOf(face, noteFontHeight, catalog);
                return s with
                {
                    X = x,
                    Y = y,
                    Width = width,
                    Height = height,
                    NoteFontFraction = noteFontHeight / toDH,
                    NoteDisplayText = NativeMarks.DisplayLines(s.NoteText, noteFont, width * toDW),
                };
            }
            // Every other kind carries only its box.
            default:
            {
                var (x, y, width, height) = Rect(s.X, s.Y, s.Width, s.Height, from, to);
                return s with { X = x, Y = y, Width = width, Height = height };
            }
        }
    }

    /// <summary>A unit point (0..1 in the overlay's own box) carried into the overlay's new box: the
    /// point's page position through the frame transform, then back into the new box's 0..1.</summary>
    public static PointD Unit(
        PointD unit,
        OverlayStateValue fromBox,
        in PageGeometry.Box from,
        OverlayStateValue toBox,
        in PageGeometry.Box to)
    {
        var (pageNx, pageNy) = Point(
            fromBox.X + unit.X * fromBox.Width,
            fromBox.Y + unit.Y * fromBox.Height,
            from,
            to);
        // A zero-size target box maps to 0 on that axis instead of dividing by zero.
        return new PointD(
            toBox.Width > 0 ? (pageNx - toBox.X) / toBox.Width : 0,
            toBox.Height > 0 ? (pageNy - toBox.Y) / toBox.Height : 0);
    }

    /// <summary>
    /// Carries one overlay across a /Rotate change — its box, its pixels for picture kinds, every
    /// ink path and highlight quad, and its native state when it has one.
    /// </summary>
    public static void Turn(PdfOverlay o, in PageGeometry.Box from, in PageGeometry.Box to, FontCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(o);
        var before = OverlayDocument.Capture(o);
        var after = TurnState(before, o.Kind, o.NoteFace, from, to, catalog);
        switch (o.Kind)
        {
            // Picture overlays turn their pixels with the page; when the pixels can't be turned, the
            // box is recentred upright in the new frame instead.
            case OverlayKind.Signature:
            case OverlayKind.Image:
                // TurnPixels is skipped for every other kind. On success the box comes from the
                // rect transform and the turned image and crop are copied into the new state; on
                // failure the pre-turn box is recentred instead.
                after = TurnPixels(o, QuarterTurns(from.Rotation, to.Rotation))
                    ? after with
                    {
                        ImagePng = o.ImagePng,
                        PictureCrop = o.PictureCrop,
                    }
                    : Upright(before, from, to);
                break;
        }
        // Paths and quads are stored in unit coordinates of the overlay's box, so they map from the
        // old box to the new one.
        var pageFrom = from;
        var pageTo = to;
        if (o.InkPaths is { } inkPaths)
            o.InkPaths = inkPaths
                .Select(p => (IReadOnlyList<PointD>)p.Select(u => Unit(u, before, pageFrom, after, pageTo)).ToList())
                .ToList();
        if (o.HighlightQuads is { } quads)
            o.HighlightQuads = quads
                .Select(q => q.Select(u => Unit(u, before, pageFrom, after, pageTo)).ToArray())
                .ToList();
        // Restore runs after the paths and quads are replaced, and applies the new box along with
        // the turned image data.
        OverlayDocument.Restore(o, after);
        // A native mark keeps its own state; carry it the same way.
        if (o.NativeState is { } native)
        {
            o.NativeState = TurnState(native, o.Kind, o.NoteFace, from, to, catalog);
        }
    }

    /// <summary>The clockwise quarter turns from the page's old /Rotate to the new one.</summary>
    public static int QuarterTurns(int from, int to)
        => (((PageGeometry.NormalizeRotation(to) - PageGeometry.NormalizeRotation(from)) % 360) + 360) % 360 / 90;

    /// <summary>
    /// Rotates a picture overlay's pixels by the given quarter turns: the image and the crop sub-rect
    /// turn together, and a known pixel size is replaced by the turned one. False when the pixels are
    /// missing or undecodable.
    /// </summary>
    public static bool TurnPixels(PdfOverlay o, int quarterTurns)
    {
        ArgumentNullException.ThrowIfNull(o);
        var q = ((quarterTurns % 4) + 4) % 4;
        // Zero turns counts as success without decoding, so even a missing image is kept as it is.
        if (q == 0) return true;
        if (TurnedPng(o.ImagePng, q) is not { } turned) return false;
        o.ImagePng = turned.Png;
        // The pixel size is only written when one was already known; 0 by 0 stays unset.
        if (o.PixelWidth > 0 || o.PixelHeight > 0)
        {
            o.PixelWidth = turned.Width;
            o.PixelHeight = turned.Height;
        }
        o.PictureCrop = TurnedCrop(o.PictureCrop, q);
        return true;
    }

    public static (byte[] Png, int Width, int Height)? TurnedPng(byte[] png, int quarterTurns)
    {
        if (PictureImport.DecodeRgba(png) is not { } decoded) return null;
        var (pixels, width, height) = TurnedRgba(decoded.Item1, decoded.Item2, decoded.Item3, quarterTurns);
        if (PictureImport.EncodePng(pixels, width, height) is not { } turnedPng) return null;
        return (turnedPng, width, height);
    }

    /// <summary>A clockwise quarter turn of tightly-packed RGBA pixels, by 1, 2 or 3 quarters.</summary>
    public static (byte[] Rgba, int Width, int Height) TurnedRgba(byte[] rgba, int width, int height, int quarterTurns)
    {
        ArgumentNullException.ThrowIfNull(rgba);
        var q = ((quarterTurns % 4) + 4) % 4;
        if (q == 0) return (rgba, width, height);
        // A quarter or three-quarter turn swaps the dimensions, so a 4 by 2 image becomes 2 by 4;
        // the pixel count, and so the buffer length, stays the same.
        var newWidth = q == 2 ? width : height;
        var output = new byte[rgba.Length];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                int nx, ny;
                switch (q)
                {
                // Clockwise, to match the clockwise page turn.
                    case 1: nx = height - 1 - y; ny = x; break;
                    case 2: nx = width - 1 - x; ny = height - 1 - y; break;
                    // Three quarter turns: source (x, y) lands at (y, width-1-x).
                    default: nx = y; ny = width - 1 - x; break;
                }
                // d is the pixel index in the turned image and s the byte offset in the source,
                // with 4 bytes per RGBA pixel.
                int d = ny * newWidth + nx, s = (y * width + x) * 4;
                Buffer.BlockCopy(rgba, s, output, d * 4, 4);
            }
        }
        return (output, newWidth, q == 2 ? height : width);
    }

    /// <summary>The unit crop rect through a clockwise quarter turn.</summary>
    public static RectD TurnedCrop(RectD crop, int quarterTurns) => (((quarterTurns % 4) + 4) % 4) switch
    {
        1 => new RectD(1 - crop.Y - crop.Height, crop.X, crop.Height, crop.Width),
        2 => new RectD(1 - crop.X - crop.Width, 1 - crop.Y - crop.Height, crop.Width, crop.Height),
        3 => new RectD(crop.Y, 1 - crop.X - crop.Width, crop.Height, crop.Width),
        _ => crop,
    };

    /// <summary>
    /// The upright recentering of a box that can't be turned: its centre carried into the new frame,
    /// its displayed size kept, and shrunk and clamped to fit inside the page.
    /// </summary>
    private static OverlayStateValue Upright(OverlayStateValue s, in PageGeometry.Box from, in PageGeometry.Box to)
    {
        var fromDW = PageGeometry.DisplayedW(from);
        var fromDH = PageGeometry.DisplayedH(from);
        var toDW = PageGeometry.DisplayedW(to);
        var toDH = PageGeometry.DisplayedH(to);
        if (!(fromDW > 0) || !(fromDH > 0) || !(toDW > 0) || !(toDH > 0)) return s;
        var (centreX, centreY) = Point(s.X + s.Width / 2, s.Y + s.Height / 2, from, to);
        // Each side keeps its displayed length in the new frame, capped at the full page (1).
        var width = Math.Min(1, (s.Width * fromDW) / toDW);
        var height = Math.Min(1, (s.Height * fromDH) / toDH);
        // The upper bound is floored at 0 so Clamp never gets a max below its min when the width
        // is 1.
        var x = Math.Clamp(centreX - width / 2, 0, Math.Max(0, 1 - width));
        var y = Math.Clamp(centreY - height / 2, 0, Math.Max(0, 1 - height));
        return s with { X = x, Y = y, Width = width, Height = height };
    }

    /// <summary>
    /// A signature field's unit frame carried across a /Rotate change, upright and shrunk to fit —
    /// the same recentering as <see cref="Upright"/>.
    /// </summary>
    public static PlacedSignatureField TurnField(PlacedSignatureField field, in PageGeometry.Box from, in PageGeometry.Box to)
    {
        ArgumentNullException.ThrowIfNull(field);
        var fromDW = PageGeometry.DisplayedW(from);
        var fromDH = PageGeometry.DisplayedH(from);
        var toDW = PageGeometry.DisplayedW(to);
        var toDH = PageGeometry.DisplayedH(to);
        if (!(fromDW > 0) || !(fromDH > 0) || !(toDW > 0) || !(toDH > 0)) return field;
        var (centreX, centreY) = Point(
            field.X + field.W / 2, field.Y + field.H / 2, from, to);
        var width = Math.Min(1, (field.W * fromDW) / toDW);
        var height = Math.Min(1, (field.H * fromDH) / toDH);
        return field with
        {
            X = Math.Clamp(centreX - width / 2, 0, Math.Max(0, 1 - width)),
            Y = Math.Clamp(centreY - height / 2, 0, Math.Max(0, 1 - height)),
            W = width,
            H = height,
        };
    }
}
