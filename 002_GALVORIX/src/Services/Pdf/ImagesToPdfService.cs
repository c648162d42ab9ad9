using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Builds one PDF from photos and scans: each readable image becomes a page, in the order given,
/// turned upright by its camera orientation and fitted to an A4 page of its own proportions.
/// Images that can't be decoded are skipped and reported as not included.
/// </summary>
public sealed class ImagesToPdfService
{
    /// <summary>An image to import: its bytes and its file name.</summary>
    public sealed record ImageInput(byte[] Bytes, string Name);

    /// <summary>Whether one input made it into the document.</summary>
    public sealed record ImageOutcome(string Name, bool Included);

    /// <summary>The document (null when no image could be used), its page count and each input's outcome.</summary>
    public sealed record BuildResult(byte[]? Pdf, int PageCount, IReadOnlyList<ImageOutcome> Images);

    // A4 in points; a page takes the image's proportions with its long side at most this long.
    private const double LongSidePt = 842;
    private const double ShortSidePt = 595;

    public Task<BuildResult> BuildAsync(IReadOnlyList<ImageInput> images) => Task.Run(() => Build(images));

    private static BuildResult Build(IReadOnlyList<ImageInput> images)
    {
        var outcomes = new List<ImageOutcome>();
        using var document = new PdfDocument();
        foreach (var input in images)
        {
            byte[]? jpeg = UprightJpeg(input.Bytes, out int width, out int height);
            outcomes.Add(new ImageOutcome(input.Name, jpeg is not null));
            if (jpeg is null) continue;

            double scale = Math.Min(
                (width >= height ? LongSidePt : ShortSidePt) / width,
                (width >= height ? ShortSidePt : LongSidePt) / height);
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width * scale);
            page.Height = XUnit.FromPoint(height * scale);
            using var gfx = XGraphics.FromPdfPage(page);
            using var stream = new MemoryStream(jpeg, writable: false);
            using var image = XImage.FromStream(stream);
            gfx.DrawImage(image, 0, 0, width * scale, height * scale);
        }
        if (document.PageCount == 0) return new BuildResult(null, 0, outcomes);
        int pageCount = document.PageCount;
        using var output = new MemoryStream();
        document.Save(output, closeStream: false);
        return new BuildResult(output.ToArray(), pageCount, outcomes);
    }

    /// <summary>Decodes any format Skia reads, applies the EXIF orientation and re-encodes as JPEG;
    /// null when the bytes are not an image.</summary>
    private static byte[]? UprightJpeg(byte[] bytes, out int width, out int height)
    {
        width = height = 0;
        if (bytes is not { Length: > 0 }) return null;
        try
        {
            using var data = SKData.CreateCopy(bytes);
            using var codec = SKCodec.Create(data);
            if (codec is null) return null;
            using var decoded = SKBitmap.Decode(codec);
            if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0) return null;
            using var upright = Orient(decoded, codec.EncodedOrigin);
            width = upright.Width;
            height = upright.Height;
            using var encoded = upright.Encode(SKEncodedImageFormat.Jpeg, 90);
            return encoded?.ToArray();
        }
        catch
        {
            return null;
        }
    }

    private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
    {
        // Only the rotations a camera writes are undone; mirrored origins are kept as decoded.
        int degrees = origin switch
        {
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.RightTop => 90,
            SKEncodedOrigin.LeftBottom => 270,
            _ => 0,
        };
        bool swap = degrees is 90 or 270;
        var result = new SKBitmap(swap ? source.Height : source.Width, swap ? source.Width : source.Height);
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.White);
        canvas.Translate(result.Width / 2f, result.Height / 2f);
        canvas.RotateDegrees(degrees);
        canvas.Translate(-source.Width / 2f, -source.Height / 2f);
        canvas.DrawBitmap(source, 0, 0);
        return result;
    }
}
