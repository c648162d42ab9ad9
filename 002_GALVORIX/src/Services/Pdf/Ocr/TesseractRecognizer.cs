/*
 * Runs Tesseract over one page bitmap and returns its words with boxes scaled to 0–1 fractions of
 * the bitmap size. Recognize encodes the bitmap to PNG, loads it into a new engine, walks the
 * result word by word, and passes each word's pixel box and confidence through NormalizeWordBox.
 * Cancellation is checked before the engine is built, before the page is processed, and at every
 * word.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SkiaSharp;
using Tesseract;

namespace GALVORIX.Services.Pdf.Ocr;

/// <summary>
/// Low-level Tesseract invocation + box normalization. Kept separate from
/// <see cref="TesseractOcrEngine"/> so the box math stays testable without
/// libtesseract.
/// </summary>
internal static class TesseractRecognizer
{
    public static IReadOnlyList<OcrWord> Recognize(SKBitmap bitmap, string engineDataPath, string languages, CancellationToken ct)
    {
        var words = new List<OcrWord>();
        byte[] png = EncodePng(bitmap);
        // EncodePng turns any encoding failure into an empty array, so that case returns no words
        // without creating an engine.
        if (png.Length == 0)
        {
            return words;
        }

        ct.ThrowIfCancellationRequested();
        // A fresh engine is built on every call and disposed when the method returns.
        using var engine = new TesseractEngine(engineDataPath, languages, EngineMode.Default);
        using var pix = Pix.LoadFromMemory(png);

        ct.ThrowIfCancellationRequested();
        using var page = engine.Process(pix, PageSegMode.Auto);
        using var iter = page.GetIterator();
        iter.Begin();

        // Boxes are normalized against the source bitmap's size, which the PNG encoding keeps.
        int width = bitmap.Width;
        int height = bitmap.Height;

        do
        {
            ct.ThrowIfCancellationRequested();
            string text = iter.GetText(PageIteratorLevel.Word);
            if (string.IsNullOrWhiteSpace(text))
            {
                // In a do-while, continue jumps to the while condition, so skipped entries still
                // advance the iterator.
                continue;
            }

            if (!iter.TryGetBoundingBox(PageIteratorLevel.Word, out var rect))
            {
                continue;
            }

            // Tesseract reports confidence as 0..100 for each word/symbol; the
            // consuming text layer expects a 0..1 probability.
            double confidence = iter.GetConfidence(PageIteratorLevel.Word) / 100.0;
            words.Add(NormalizeWordBox(text, rect.X1, rect.Y1, rect.Width, rect.Height, width, height, confidence));
        }
        while (iter.Next(PageIteratorLevel.Word));

        return words;
    }

    private static byte[] EncodePng(SKBitmap bitmap)
    {
        try
        {
            using var image = SKImage.FromBitmap(bitmap);
            if (image is null)
            {
                return Array.Empty<byte>();
            }

            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data?.ToArray() ?? Array.Empty<byte>();
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// Hard-contract box math: integer pixel edges → normalized 0–1, <b>top-left</b>
    /// origin in the rasterized image space, clamped to [0,1]. The downstream
    /// <c>OcrTextLayerWriter</c> maps these into PDF space.
    /// </summary>
    internal static OcrWord NormalizeWordBox(
        string text,
        int left,
        int top,
        int width,
        int height,
        int bitmapWidth,
        int bitmapHeight,
        double confidence)
    {
        if (bitmapWidth <= 0 || bitmapHeight <= 0)
        {
            // A zero or negative bitmap size would divide by zero, so the word keeps its text and
            // confidence with an all-zero box.
            return new OcrWord(text, 0, 0, 0, 0, confidence);
        }

        double x = Math.Clamp(left / (double)bitmapWidth, 0, 1);
        double y = Math.Clamp(top / (double)bitmapHeight, 0, 1);
        // Example: left 150, width 100 in a 200-pixel bitmap gives x 0.75, and w is clamped from
        // 0.5 to 0.25 so the box stops at the right edge.
        double w = Math.Clamp(width / (double)bitmapWidth, 0, 1 - x);
        double h = Math.Clamp(height / (double)bitmapHeight, 0, 1 - y);

        return new OcrWord(text, x, y, w, h, Math.Clamp(confidence, 0, 1));
    }
}
