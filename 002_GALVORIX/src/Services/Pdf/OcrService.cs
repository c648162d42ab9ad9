using System.Runtime.InteropServices.WindowsRuntime;
using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Windows.Globalization;
using Windows.Foundation;
using OcrLanguage = Windows.Globalization.Language;
using OcrWord = GALVORIX.Services.Pdf.OcrWord;
using OcrLine = Windows.Media.Ocr.OcrLine;
using OcrLineWord = Windows.Media.Ocr.OcrWord;
using OcrWordRect = Windows.Foundation.Rect;
using OcrLineRect = Windows.Foundation.Rect;
using OcrResult = Windows.Media.Ocr.OcrResult;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// On-device, Windows-native OCR for scanned-image PDFs:
/// render a page with PDFtoImage (SkiaSharp), feed it to
/// <c>Windows.Media.Ocr</c>, and return normalized, TOP-LEFT word boxes.
/// Windows OCR reports no per-word confidence, so every word is given 1.0.
/// </summary>
public sealed class OcrService
{
    // Render resolution used for recognition.
    public const int OcrRenderDpi = 300;
    // Cap on the rendered long edge, in pixels; larger pages get a lower DPI.
    public const int OcrMaxLongEdgePx = 4000;

    private readonly byte[] _decryptedBytes;

    public OcrService(byte[] decryptedPdfBytes)
    {
        _decryptedBytes = decryptedPdfBytes
            ?? throw new ArgumentNullException(nameof(decryptedPdfBytes));
    }

    /// <summary>True when at least one Windows OCR language pack is installed.</summary>
    public static bool IsAvailable
    {
        get
        {
            try { return OcrEngine.AvailableRecognizerLanguages.Count > 0; }
            catch { return false; }
        }
    }

    /// <summary>The active OCR language tag (e.g. <c>en-US</c>), or "unknown".</summary>
    public static string LanguageSet
    {
        get
        {
            try
            {
                var engine = CreateEngine();
                var tag = engine?.RecognizerLanguage?.LanguageTag;
                // A blank or whitespace tag is reported as "unknown", the same as when no engine
                // can be created.
                return string.IsNullOrWhiteSpace(tag) ? "unknown" : tag!;
            }
            catch { return "unknown"; }
        }
    }

    /// <summary>
    /// Recognizes one page of the already-decrypted PDF bytes. Returns a result
    /// without words when no recognizer is available, when OCR produces nothing,
    /// or when the page cannot be processed.
    /// </summary>
    public async Task<OcrPageResult> RecognizePageAsync(int pageIndex, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            int rotation = ReadRotation(pageIndex);
            using var bitmap = RenderForOcr(pageIndex);
            ct.ThrowIfCancellationRequested();

            var engine = CreateEngine();
            if (engine is null)
                return new OcrPageResult { PageIndex = pageIndex, RotationApplied = rotation, RenderDpi = OcrRenderDpi };

            using var software = ToSoftwareBitmap(bitmap);
            // Cancellation is passed into the WinRT operation so a cancelled batch stops
            // mid-recognition instead of waiting for the page to finish.
            OcrResult result = await engine.RecognizeAsync(software).AsTask(ct).ConfigureAwait(false);

            var words = new List<OcrWord>();
            // Boxes are divided by the rendered bitmap's pixel size, so they stay in 0–1 whatever
            // DPI the clamp chose; a 40 px wide word on a 2000 px bitmap gives W = 0.02.
            double w = bitmap.Width, h = bitmap.Height;
            if (w > 0 && h > 0 && result?.Lines is not null)
            {
                foreach (OcrLine line in result.Lines)
                {
                    if (line?.Words is null) continue;
                    foreach (OcrLineWord ow in line.Words)
                    {
                        string? text = ow?.Text;
                        if (string.IsNullOrWhiteSpace(text)) continue;
                        OcrWordRect r = ow!.BoundingRect;
                        // Zero-area boxes are dropped here because the text layer cannot size or
                        // fit a word without a positive width and height.
                        if (r.Width <= 0 || r.Height <= 0) continue;
                        words.Add(new OcrWord(
                            text!,
                            X: r.X / w, Y: r.Y / h, W: r.Width / w, H: r.Height / h,
                            Confidence: 1d));
                    }
                }
            }
            return new OcrPageResult { PageIndex = pageIndex, RotationApplied = rotation, RenderDpi = OcrRenderDpi, Words = words };
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // A single bad page (or a missing/broken language pack) must not fail
            // the whole batch.
            return new OcrPageResult { PageIndex = pageIndex, RenderDpi = OcrRenderDpi };
        }
    }

    /// <summary>
    /// Creates the recognizer: prefer the user's Windows language profile, else
    /// fall back to the first language pack that's installed. Returns null when
    /// no pack is installed at all.
    /// </summary>
    private static OcrEngine? CreateEngine()
    {
        try
        {
            // A null result here means the profile languages have no installed pack, which is
            // different from an exception; both lead to the fallback below.
            var fromProfile = OcrEngine.TryCreateFromUserProfileLanguages();
            if (fromProfile is not null) return fromProfile;
        }
        catch { /* fall through to the installed-pack fallback */ }

        try
        {
            foreach (OcrLanguage lang in OcrEngine.AvailableRecognizerLanguages)
            {
                var e = OcrEngine.TryCreateFromLanguage(lang);
                if (e is not null) return e;
            }
        }
        catch { }

        return null;
    }

    /// <summary>Renders one page on a white background at the clamped OCR DPI.</summary>
    private SKBitmap RenderForOcr(int pageIndex)
    {
        int dpi = ClampDpiForLongEdge(pageIndex, OcrRenderDpi);
        var options = new PDFtoImage.RenderOptions(
            dpi, null, null, false, false, false,
            PDFtoImage.PdfRotation.Rotate0, PDFtoImage.PdfAntiAliasing.All,
            SKColors.White, null, false, false, false);
        return PDFtoImage.Conversion.ToImage(_decryptedBytes, pageIndex, null, options);
    }

    private static SoftwareBitmap ToSoftwareBitmap(SKBitmap bitmap)
    {
        using var sourceImage = SKImage.FromBitmap(bitmap);
        using var pngData = sourceImage.Encode(SKEncodedImageFormat.Png, 100);
        using var memoryStream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(memoryStream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(pngData.ToArray());
            // The blocking waits are needed because this helper is synchronous; the PNG bytes must
            // be stored and flushed before the stream is detached and rewound.
            writer.StoreAsync().AsTask().GetAwaiter().GetResult();
            writer.FlushAsync().AsTask().GetAwaiter().GetResult();
            writer.DetachStream();
        }

        // The decoder reads from the current position, so the stream is rewound to the start of
        // the PNG data it just received.
        memoryStream.Seek(0);
        var decoder = BitmapDecoder.CreateAsync(memoryStream).AsTask().GetAwaiter().GetResult();
        // Bgra8 with premultiplied alpha is the pixel format requested from the decoder for the
        // OCR engine.
        return decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied)
            .AsTask().GetAwaiter().GetResult();
    }
    /// <summary>
    /// Lowers the requested DPI (never raises it, and not below 72) so the rendered
    /// long edge stays ≤ <see cref="OcrMaxLongEdgePx"/>.
    /// </summary>
    private int ClampDpiForLongEdge(int pageIndex, int requestedDpi)
    {
        try
        {
            var sizes = PDFtoImage.Conversion.GetPageSizes(_decryptedBytes);
            if (pageIndex >= 0 && pageIndex < sizes.Count)
            {
                var size = sizes[pageIndex];
                double longEdgePts = Math.Max(size.Width, size.Height);
                // PDF page sizes are in points, 72 to the inch, so points / 72 × DPI gives pixels.
                double longEdgePx = longEdgePts / 72.0 * requestedDpi;
                if (longEdgePx > OcrMaxLongEdgePx && longEdgePts > 0)
                {
                    // Worked example: a 1224 pt long edge at 300 DPI is 5100 px; 4000 × 72 / 1224
                    // floors to 235 DPI, about 3995 px.
                    int clamped = (int)Math.Floor(OcrMaxLongEdgePx * 72.0 / longEdgePts);
                    // The lower bound of 72 can push a very large page past the pixel cap, and the
                    // upper bound keeps the clamp from ever raising the DPI.
                    return Math.Clamp(clamped, 72, requestedDpi);
                }
            }
        }
        catch { }
        return requestedDpi;
    }

    /// <summary>Reads the page's declared rotation (/Rotate) from the PDF.</summary>
    private int ReadRotation(int pageIndex)
    {
        try
        {
            using var ms = new MemoryStream(_decryptedBytes, writable: false);
            // InformationOnly mode is enough here because only /Rotate is read and the document is
            // never saved.
            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(ms,
                PdfSharp.Pdf.IO.PdfDocumentOpenMode.InformationOnly);
            if (pageIndex >= 0 && pageIndex < doc.PageCount)
                return ((doc.Pages[pageIndex].Rotate % 360) + 360) % 360;
        }
        catch { }
        return 0;
    }
}

/// <summary>Per-page OCR information.</summary>
public sealed class OcrPageResult
{
    public int    PageIndex       { get; init; }
    public int    RotationApplied { get; init; }
    public int    RenderDpi       { get; init; }
    public IReadOnlyList<OcrWord> Words { get; init; } = Array.Empty<OcrWord>();
}
