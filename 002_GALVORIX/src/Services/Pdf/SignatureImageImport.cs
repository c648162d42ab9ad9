using System.Runtime.InteropServices;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

public sealed class SignatureImportException : Exception
{
    public SignatureImportException(SignatureImportError reason) : base(reason.ToString()) =>
        Reason = reason;

    public SignatureImportError Reason { get; }
}

/// <summary>
/// Shared decode for signature imports and the drop rail.
/// </summary>
public static class SignatureImageImport
{
    /// <summary>Image extensions worth a decode attempt.</summary>
    private static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".jpe", ".gif", ".webp", ".bmp", ".ico",
         ".heic", ".heif", ".avif", ".tif", ".tiff", ".jxl", ".svg"];

    /// <summary>
    /// Whether a file name carries an image extension worth a decode try.
    /// </summary>
    public static bool LooksLikeImageName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        string ext = Path.GetExtension(name);
        return Array.Exists(ImageExtensions,
            e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parses a <c>text/uri-list</c> drop payload: one entry per line, comment
    /// lines (<c>#</c>) skipped, <c>file://</c> and bare-absolute forms
    /// accepted. The first usable entry wins.
    /// </summary>
    public static string? FirstDroppedPath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Splitting on both CR and LF handles the CRLF line endings the uri-list format uses. The
        // empty pieces this produces are skipped below.
        foreach (string line in raw.Split('\n', '\r'))
        {
            string entry = line.Trim();
            if (entry.Length == 0 || entry.StartsWith('#')) continue;
            if (entry.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                if (Uri.TryCreate(entry, UriKind.Absolute, out Uri? uri)
                    && uri.IsFile && uri.LocalPath.Length > 0)
                    return uri.LocalPath;
            }
            else if (entry.StartsWith('/'))
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Decode with orientation normalized. Decode failures fold into one
    /// keyed reason.
    /// </summary>
    public static SignatureSource Load(byte[] bytes, string? nameHint = null) =>
        Decode(bytes, nameHint, SignatureInkKeying.ImportSize);

    /// <summary>
    /// Decode with a caller size policy, applied to the oriented dimensions
    /// before any pixel surface is allocated.
    /// </summary>
    internal static SignatureSource Decode(byte[] bytes, string? nameHint,
        Func<int, int, (int W, int H)> sizeFor)
    {
        if (bytes is null || bytes.Length <= 0)
            throw new SignatureImportException(SignatureImportError.Unreadable);
        using SKData data = SKData.CreateCopy(bytes);
        using SKCodec codec = SKCodec.Create(data);
        // When no codec matches, a name without an image extension is reported as NotAnImage. A
        // missing name, or a name that looks like an image, is reported as Unreadable.
        if (codec is null)
            throw new SignatureImportException(
                nameHint is not null && !LooksLikeImageName(nameHint)
                    ? SignatureImportError.NotAnImage
                    : SignatureImportError.Unreadable);
        if (codec.Info.Width <= 0 || codec.Info.Height <= 0)
            throw new SignatureImportException(SignatureImportError.Unreadable);
        SKEncodedOrigin origin = codec.EncodedOrigin;
        // These origins rotate by 90 degrees, so the oriented image swaps width and height, and
        // the size policy sees the upright size.
        bool swapped = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        int oW = swapped ? codec.Info.Height : codec.Info.Width;
        int oH = swapped ? codec.Info.Width : codec.Info.Height;
        (int w, int h) = sizeFor(oW, oH);
        if (w <= 0 || h <= 0)
            throw new SignatureImportException(SignatureImportError.Unreadable);
        var outInfo = new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var pixels = new byte[w * h * 4];
        // Fast path for upright, unscaled input: decode straight into the unpremultiplied output
        // with no surface.
        if (w == codec.Info.Width && h == codec.Info.Height
            && origin == SKEncodedOrigin.TopLeft)
        {
            // IncompleteInput is accepted, so a truncated file still yields its decoded rows
            // instead of failing.
            if (codec.GetPixels(outInfo, pixels) is not (SKCodecResult.Success
                    or SKCodecResult.IncompleteInput))
                throw new SignatureImportException(SignatureImportError.Unreadable);
            return new SignatureSource(pixels, w, h);
        }
        var rawInfo = new SKImageInfo(codec.Info.Width, codec.Info.Height,
            SKColorType.Rgba8888, SKAlphaType.Premul);
        using var raw = new SKBitmap(rawInfo);
        if (codec.GetPixels(rawInfo, raw.GetPixels()) is not (SKCodecResult.Success
                or SKCodecResult.IncompleteInput))
            throw new SignatureImportException(SignatureImportError.Unreadable);
        using SKSurface surface = SKSurface.Create(
            new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new SignatureImportException(SignatureImportError.Unreadable);
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        // Orient the raw pixels into the oriented bounds first, then scale
        // those bounds to the target size.
        SKMatrix m = SKMatrix.CreateScale((float)w / oW,
            (float)h / oH).PreConcat(OrientationMatrix(origin,
            codec.Info.Width, codec.Info.Height));
        canvas.SetMatrix(m);
        using (var img = SKImage.FromBitmap(raw))
            canvas.DrawImage(img, 0, 0,
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
        canvas.Flush();
        using SKImage snap = surface.Snapshot();
        // The array is pinned so the native read can write into it without the GC moving it. It is
        // freed even when the read fails.
        GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            // Reading into the unpremultiplied info converts from the surface's premultiplied
            // pixels back to straight alpha.
            if (!snap.ReadPixels(outInfo, pin.AddrOfPinnedObject(), w * 4, 0, 0))
                throw new SignatureImportException(SignatureImportError.Unreadable);
        }
        finally
        {
            pin.Free();
        }
        return new SignatureSource(pixels, w, h);
    }

    /// <summary>
    /// Background keying, ink cropping and PNG encode from an already-decoded
    /// source. <paramref name="crop"/> is an optional normalized crop clamped
    /// to the source pixels.
    /// </summary>
    public static SignatureImportResult Extract(SignatureSource source,
        SignatureCropRect? crop = null)
    {
        SignaturePixelBox regionBox = crop is { } c
            ? SignatureInkKeying.CropToPixelBox(c, source.Width, source.Height)
            : new SignaturePixelBox(0, 0, source.Width, source.Height);
        var region = SignatureInkKeying.CropPixels(source.Pixels, source.Width,
            source.Height, regionBox);
        // A region that is all background fails here before any cropping is attempted.
        if (!SignatureInkKeying.KeyOutBackground(region, regionBox.W, regionBox.H))
            throw new SignatureImportException(SignatureImportError.NoInkFound);
        if (SignatureInkKeying.InkCropBox(region, regionBox.W, regionBox.H) is not { } inkBox)
            throw new SignatureImportException(SignatureImportError.NoInkFound);
        byte[]? png = EncodePng(
            SignatureInkKeying.CropPixels(region, regionBox.W, regionBox.H, inkBox),
            inkBox.W, inkBox.H);
        if (png is null)
            throw new SignatureImportException(SignatureImportError.Unreadable);
        // A mark that can't be stored whole says so.
        if (png.Length > 2 * 1024 * 1024)
            throw new SignatureImportException(SignatureImportError.TooLarge);
        return new SignatureImportResult(png, inkBox.W, inkBox.H);
    }

    /// <summary>
    /// Straight-alpha RGBA → PNG via <see cref="SKImage"/>. Null on any degrade.
    /// </summary>
    public static byte[]? EncodePng(byte[] rgba, int width, int height)
    {
        using SKImage image = SKImage.FromPixelCopy(
            new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul),
            rgba,
            width * 4);
        if (image is null) return null;
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data?.ToArray();
    }

    // The pure EXIF orientation transform for the unscaled raw image: draws
    // the rotated/mirrored content at the full oriented bounds.
    private static SKMatrix OrientationMatrix(SKEncodedOrigin origin, int w, int h) => origin switch
    {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
        _ => SKMatrix.Identity,
    };
}
