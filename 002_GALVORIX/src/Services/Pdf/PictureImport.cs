using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>The image-import pipeline for pictures. Decoding goes through
/// <c>SignatureImageImport</c>, and this file adds the picture helpers on top of it.
/// Unreadable input yields null.</summary>
public static class PictureImport
{
    public const string CouldNotOpen = "That image couldn't be opened.";
    public const string SomeCouldNotOpen = "Some of those images couldn't be opened.";

    /// <summary>Decodes image bytes and re-encodes them as PNG. The name hint helps to
    /// recognise the format. Null when undecodable.</summary>
    public static PictureImage? Decode(byte[] bytes, string? nameHint = null)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }
        try
        {
            // The decode size limit comes from ImageFiles.DecodedSize, so oversized pictures are
            // bounded before they reach the PNG encoder.
            var rgba = SignatureImageImport.Decode(
                bytes, nameHint, Galvorix.Core.Pictures.ImageFiles.DecodedSize);
            byte[]? png = EncodePng(rgba.Pixels, rgba.Width, rgba.Height);
            return png is null ? null : new PictureImage(png, rgba.Width, rgba.Height);
        }
        catch (Exception ex) when (ex is SignatureImportException or ArgumentException
                                       or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Reads a file from disk and decodes it; null when unreadable or not an image.</summary>
    public static PictureImage? LoadFile(string path)
    {
        try
        {
            // A missing file returns null without throwing; the name passed on is the bare file
            // name, used only as a format hint.
            return string.IsNullOrEmpty(path) || !File.Exists(path)
                ? null
                : Decode(File.ReadAllBytes(path), Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Encodes a straight-alpha RGBA buffer into PNG bytes; null on an
    /// empty/mis-sized buffer.</summary>
    public static byte[]? EncodePng(byte[] rgba, int width, int height)
    {
        // The buffer must hold exactly four bytes per pixel; for example, 10 by 20 pixels needs
        // 800 bytes, and any other length returns null.
        if (width <= 0 || height <= 0 || rgba.Length != width * height * 4)
        {
            return null;
        }
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        // The array is pinned because the pixmap reads it through a raw address; the pin must
        // outlive the encode and is always freed in the finally block.
        GCHandle pin = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        try
        {
            // The row stride is width * 4 because RGBA8888 rows carry no padding.
            using var pixmap = new SKPixmap(info, pin.AddrOfPinnedObject(), width * 4);
            using SKData? data = pixmap.Encode(
                new SKPngEncoderOptions(SKPngEncoderFilterFlags.AllFilters, 3));
            return data?.ToArray();
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>Decodes PNG/etc. bytes to straight-alpha RGBA8888 + dimensions. A partial
    /// decode is accepted. Null when undecodable.</summary>
    public static (byte[] Rgba, int Width, int Height)? DecodeRgba(byte[] png) =>
        DecodeRgba(png, strict: false);

    /// <summary>
    /// <see cref="DecodeRgba(byte[])"/> with a strict mode. When <paramref name="strict"/> is
    /// set, only a complete decode is returned. Otherwise an incomplete input still yields
    /// the pixels that arrived.
    /// </summary>
    public static (byte[] Rgba, int Width, int Height)? DecodeRgba(byte[] png, bool strict)
    {
        if (png == null || png.Length == 0)
        {
            return null;
        }
        try
        {
            // The codec reads from its own copy of the bytes, so the caller's array is never held
            // past this call.
            using var data = SKData.CreateCopy(png);
            using SKCodec? codec = SKCodec.Create(data);
            if (codec == null)
            {
                return null;
            }
            int width = codec.Info.Width;
            int height = codec.Info.Height;
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            // The buffer is sized for the full image even when the input is truncated; rows that
            // never arrived stay zero, which is transparent black.
            var buffer = new byte[width * height * 4];
            SKCodecResult result = codec.GetPixels(info, buffer);
            // Strict callers accept only a complete decode; otherwise an incomplete input counts too.
            if (strict && result != SKCodecResult.Success)
            {
                return null;
            }
            // Any result other than Success or IncompleteInput, such as an invalid input, returns
            // null in both modes.
            return result is SKCodecResult.Success or SKCodecResult.IncompleteInput
                ? (buffer, width, height)
                : null;
        }
        catch
        {
            // This catches all exceptions, so malformed bytes return null and never throw.
            return null;
        }
    }

    /// <summary>
    /// Only the eight-byte PNG file signature is checked; inputs shorter than eight bytes return
    /// false.
    /// </summary>
    public static bool IsPng(byte[] bytes) =>
        bytes != null && bytes.Length >= 8 && bytes.AsSpan(0, 8)
            .SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

    /// <summary>The image cropped to a sanitized unit rect and re-encoded as PNG. PNG bytes
    /// come back unchanged when the crop is the unit rect. Other formats are re-encoded
    /// whole. Null when the bytes can't be decoded to pixels.</summary>
    public static byte[]? CroppedPng(byte[] png, Galvorix.Core.Geometry.RectD crop)
    {
        // Unit-crop PNG input is returned as the same array without copying, so callers that
        // mutate the result also change the source.
        if (Galvorix.Core.Pictures.ImageCrop.IsUnit(crop) && IsPng(png))
        {
            return png;
        }
        (byte[] Rgba, int Width, int Height)? source = DecodeRgba(png);
        if (source == null)
        {
            return null;
        }
        (byte[] Rgba, int Width, int Height) = (source.Value.Rgba, source.Value.Width,
            source.Value.Height);
        // Non-PNG input with a unit crop is still re-encoded, so the result is always PNG.
        if (Galvorix.Core.Pictures.ImageCrop.IsUnit(crop))
        {
            return EncodePng(Rgba, Width, Height);
        }
        Galvorix.Core.Pictures.PixelBox box =
            Galvorix.Core.Pictures.ImageCrop.PixelRect(crop, Width, Height);
        // PixelRect is expected to keep the box inside the source image; the copy offsets below
        // rely on that bound.
        var cropped = new byte[box.Width * box.Height * 4];
        for (int row = 0; row < box.Height; row++)
        {
            // Each row is copied from its offset in the source, ((Y + row) * Width + X) * 4. For
            // example, with X=2, Y=1 and Width=10, row 0 starts at byte 48.
            Buffer.BlockCopy(Rgba, ((box.Y + row) * Width + box.X) * 4,
                cropped, row * box.Width * 4, box.Width * 4);
        }
        return EncodePng(cropped, box.Width, box.Height);
    }

    /// <summary>Parses clipboard/drop text into local FILE paths: works with plain-text path
    /// lists, the common <c>x-special/gnome-copied-files</c> format ("copy\nfile://…"), and
    /// URI lists; ignores remote URIs and comments.</summary>
    public static IReadOnlyList<string> LocalPaths(string? raw)
    {
        var paths = new List<string>();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return paths;
        }
        // Splitting on both CR and LF handles CRLF lists; the empty line left between CR and LF is
        // skipped below.
        foreach (string rawLine in raw.Split('\n', '\r'))
        {
            // Trailing NULs are stripped because some clipboard payloads end with a terminator.
            string line = rawLine.Trim().Trim('\0');
            if (line.Length == 0 || line.StartsWith('#') ||
                line == "copy" || line == "cut") // gnome-copied-files verbs
            {
                continue;
            }
            if (line.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // Percent-escapes are decoded through Uri.LocalPath; a file URI with a host other
                // than the local machine fails IsFile or gives no usable path.
                if (Uri.TryCreate(line, UriKind.Absolute, out Uri? uri) && uri.IsFile &&
                    uri.LocalPath.Length > 0)
                {
                    paths.Add(uri.LocalPath);
                }
            }
            else if (line.StartsWith('/'))
            {
                paths.Add(line);
            }
        }
        return paths;
    }

    /// <summary>True when the path names a PDF (extension-based, case-insensitive).</summary>
    public static bool IsPdf(string? path) =>
        path != null && path.Length > 0 &&
        string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Overlay placement + hit geometry. Overlay rectangles are NORMALIZED fractions of the
/// page with ORIGIN BOTTOM-LEFT. The DISPLAY rect is in the page's DISPLAYED frame at page
/// scale 1, with origin top-left.</summary>
public static class PictureGeometry
{
    /// <summary>Normalized overlay rect → displayed-frame rect. pageW/pageH = displayed page size.</summary>
    public static Galvorix.Core.Geometry.RectD ToDisplay(
        double nx, double ny, double nw, double nh, double pageW, double pageH) =>
        new(
            nx * pageW,                // displayed-frame LEFT edge
            (1 - ny - nh) * pageH,     // displayed-frame TOP edge
            nw * pageW,
            nh * pageH);

    /// <summary>Display rect of a live overlay for a page of the given displayed size.</summary>
    public static Galvorix.Core.Geometry.RectD ToDisplay(PdfOverlay o, double pageW, double pageH) =>
        ToDisplay(o.X, o.Y, o.Width, o.Height, pageW, pageH);

    /// <summary>
    /// Converts a DISPLAY rect (displayed frame, page scale 1) to normalized page fractions
    /// (origin bottom-left). An empty result is returned for a page without size.
    /// </summary>
    public static (double X, double Y, double Width, double Height) FromDisplay(
        Galvorix.Core.Geometry.RectD r, double pageW, double pageH)
    {
        // The negated comparisons also reject NaN sizes, which a plain <= 0 test would let
        // through.
        if (!(pageW > 0) || !(pageH > 0))
        {
            return (0, 0, 0, 0);
        }
        // The Y value flips the top-left frame to bottom-left. For example, on a page 100 high, a
        // rect at Y=10 with height 20 gives 1 - 30/100 = 0.7.
        return (
            r.X / pageW,
            1 - (r.Y + r.Height) / pageH,
            r.Width / pageW,
            r.Height / pageH);
    }

    /// <summary>Normalized point → display point (center markers etc.).</summary>
    public static Galvorix.Core.Geometry.PointD ToDisplayPoint(double nx, double ny, double pageW, double pageH) =>
        new(nx * pageW, (1 - ny) * pageH);

    /// <summary>
    /// Lifts a display-frame rect back to USER space. It undoes the page rotation and adds the
    /// page offset. Both come from the page's bounds box <paramref name="b"/>.
    /// </summary>
    public static Galvorix.Core.Geometry.RectD ToUserFrame(
        Galvorix.Core.Geometry.RectD d, in PageGeometry.Box b)
    {
        // Recover the distance from the bottom of the displayed page before undoing the rotation.
        double dispH = PageGeometry.DisplayedH(in b);
        // Here a is the distance from the left and c the distance from the bottom in the displayed
        // frame; the rotation cases map them back to unrotated page axes.
        double a = d.X, c = dispH - d.Y - d.Height;
        double w = d.Width, h = d.Height;
        switch (b.Rotation)
        {
            // At 90 and 270 degrees, width and height swap because the displayed axes are
            // transposed.
            case 90:   // px = c, py = a
                return new Galvorix.Core.Geometry.RectD(b.OffX + c, b.OffY + a, h, w);
            case 180:  // px = Uw - a - w, py = c
                return new Galvorix.Core.Geometry.RectD(
                    b.OffX + (b.Uw - a - w), b.OffY + c, w, h);
            case 270:  // px = Uw - c - h, py = Uh - a - w
                return new Galvorix.Core.Geometry.RectD(
                    b.OffX + (b.Uw - c - h), b.OffY + (b.Uh - a - w), h, w);
            // Any rotation other than 90, 180 or 270, including 0, is treated as unrotated.
            default:   // px = a, py = Uh - c - h
                return new Galvorix.Core.Geometry.RectD(
                    b.OffX + a, b.OffY + (b.Uh - c - h), w, h);
        }
    }

    /// <summary>True when two overlays are on the same page and their rects intersect.</summary>
    public static bool Overlap(PdfOverlay a, PdfOverlay b) =>
        a.PageIndex == b.PageIndex &&
        a.X < b.X + b.Width && b.X < a.X + a.Width &&
        a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
}
