using PdfPigDocument = UglyToad.PdfPig.PdfDocument;
using PdfPigPage = UglyToad.PdfPig.Content.Page;
using NormRect = GALVORIX.Services.Pdf.SearchNormRect;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Thin wrapper around PdfPig for word-level text extraction, so a selection can snap to whole
/// words and expand to the whole line. Page dimensions are taken from the CropBox because
/// PdfPig reports word bounds in the cropped coordinate system.
/// </summary>
public static class PdfWordExtractor
{
    /// <summary>Fraction of page height treated as one “line band” for multi-word sentence expansion.</summary>
    public const double LineBandFraction = 0.012;

    private const int CacheCapacity = 4;
    private static readonly object Gate = new();
    private static readonly Dictionary<(string, int), PdfPageWords> Cache = new();
    private static readonly LinkedList<(string, int)> Order = new();

    /// <summary>0-based page index. Results are cached for the most recent pages.</summary>
    public static PdfPageWords GetWords(string path, int pageIndex)
    {
        // The lock covers only cache access, so two threads missing the same page both extract it
        // and the first to store wins.
        lock (Gate)
        {
            if (Cache.TryGetValue((path, pageIndex), out var cached))
                return cached;
        }
        PdfPageWords result;
        try
        {
            result = Extract(path, pageIndex);
        }
        catch
        {
            // A page that fails to open or parse is cached as empty with zero size, so it is not
            // retried until InvalidateAll.
            result = new(Array.Empty<PdfWordBox>(), 0, 0);
        }

        lock (Gate)
        {
            // Another thread may have stored this key while extraction ran unlocked; keeping its
            // entry leaves Order with one node per key.
            if (!Cache.ContainsKey((path, pageIndex)))
            {
                Cache[(path, pageIndex)] = result;
                Order.AddLast((path, pageIndex));
                // Eviction is by insertion order, not by last use: a cache hit never moves the
                // key, so the fifth distinct page drops the first stored.
                if (Order.Count > CacheCapacity)
                {
                    var oldest = Order.First!.Value;
                    Order.RemoveFirst();
                    Cache.Remove(oldest);
                }
            }
        }
        return result;
    }

    /// <summary>Drop all cached extractions.</summary>
    public static void InvalidateAll()
    {
        lock (Gate) { Cache.Clear(); Order.Clear(); }
    }

    /// <summary>Opens the document and reads every word on one page into a value-type snapshot.</summary>
    private static PdfPageWords Extract(string path, int pageIndex)
    {
        using var doc = PdfPigDocument.Open(path);
        // PdfPig numbers pages from 1, callers from 0.
        PdfPigPage page = doc.GetPage(pageIndex + 1);
        var crop = page.CropBox.Bounds;
        // Min and Abs make the origin and size independent of how the crop box corners are
        // ordered.
        double originX = Math.Min(crop.Left, crop.Right);
        double originY = Math.Min(crop.Bottom, crop.Top);
        double width = Math.Abs(crop.Width);
        double height = Math.Abs(crop.Height);
        // A degenerate crop box would divide by zero below, so the full page size at origin zero
        // is used instead.
        if (width <= 0 || height <= 0)
        {
            width = page.Width;
            height = page.Height;
            originX = 0;
            originY = 0;
        }

        var words = new List<PdfWordBox>();
        foreach (var w in page.GetWords())
        {
            string text = w.Text;
            if (string.IsNullOrWhiteSpace(text)) continue;
            var box = w.BoundingBox;
            double x = (Math.Min(box.Left, box.Right) - originX);
            double yBot = (Math.Min(box.Bottom, box.Top) - originY);
            double bw = Math.Abs(box.Width);
            double bh = Math.Abs(box.Height);
            // Zero-area words are skipped so every stored rectangle has positive width and height.
            if (bw <= 0 || bh <= 0) continue;
            double normX = x / width;
            double normW = bw / width;
            double normH = bh / height;
            // Converts PDF y-up to a top-left origin: a box with bottom 100 and height 20 on an
            // 800-high page gives 1 - 120/800 = 0.85.
            double normYTop = 1 - (yBot + bh) / height;
            // Real text baseline (y-up → bottom-origin): drawn text must sit on the first glyph
            // origin's baseline, not on the word box bottom (descenders / padding). Falls back to
            // the box bottom when no letter data is available.
            double normYBaseBottom = w.Letters.Count > 0
                ? 1 - (w.Letters[0].StartBaseLine.Y - originY) / height
                : normYTop + normH;
            words.Add(new PdfWordBox(text, new NormRect(normX, normYTop, normW, normH), normYBaseBottom));
        }
        return new PdfPageWords(words, width, height);
    }

    /// <summary>
    /// Union of a target word plus all same-line words to the left/right on the page.
    /// Approximation: only words whose baseline lies within the same line band as the target
    /// are merged (single-line sentences work well).
    /// </summary>
    public static (NormRect Rect, string Content) ExpandToLine(PdfPageWords page, PdfWordBox target)
    {
        // Bands are rounded multiples of 0.012 of page height, so two baselines straddling a band
        // boundary land on different lines even when very close.
        double band = Math.Round(target.BaselineNormY / LineBandFraction);
        var same = page.Words.Where(w => Math.Round(w.BaselineNormY / LineBandFraction) == band)
                             .OrderBy(w => w.Rect.X)
                             .ToList();
        if (same.Count == 0) return (target.Rect, target.Text);
        double minX = same.Min(w => w.Rect.X);
        double minY = same.Min(w => w.Rect.Y);
        double maxX = same.Max(w => w.Rect.X + w.Rect.W);
        double maxY = same.Max(w => w.Rect.Y + w.Rect.H);
        // Words are joined with single spaces in left-to-right order, whatever the original
        // spacing.
        string content = string.Join(" ", same.Select(w => w.Text));
        return (new NormRect(minX, minY, maxX - minX, maxY - minY), content);
    }
}
