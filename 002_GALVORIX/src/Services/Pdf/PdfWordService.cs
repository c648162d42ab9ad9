using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galvorix.Core.Color;
using Galvorix.Core.Forms;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Word extraction for search, selection and editing: every word of a page with its bounds and
/// font traits. PdfPig provides the content geometry. "Bold" is a font descriptor's
/// <see cref="UglyToad.PdfPig.PdfFonts.FontDetails.IsBold"/> flag, a weight over 500, or a face
/// name that says so.
///
/// Coordinates are normalised (0..1, origin top-left) against the VISIBLE page box —
/// CropBox.Bounds, falling back to MediaBox — which is the space the renderer raster covers.
/// </summary>
public sealed class PdfWordService : IDisposable
{
    private readonly Dictionary<int, PageWords> _pageCache = new();
    private readonly object _gate = new();
    private byte[]? _bytes;
    private int _generation;

    /// <summary>
    /// Sets the document whose pages are read, dropping every page read from the previous one.
    /// Null or empty bytes leave no document open.
    /// </summary>
    public void Open(byte[] pdfBytes)
    {
        lock (_gate)
        {
            _pageCache.Clear();
            // Bumping the generation marks every extraction already in flight as stale, so none of
            // them can refill the cache once it has been cleared.
            _generation++;
            _bytes = pdfBytes != null && pdfBytes.Length > 0 ? pdfBytes : null;
        }
    }

    /// <summary>
    /// The words of a page. A page is parsed off the calling thread and cached until the next
    /// <see cref="Open"/>.
    /// </summary>
    public async Task<IReadOnlyList<WordBox>> GetWordsAsync(int pageIndex, CancellationToken ct = default)
        => (await GetPageAsync(pageIndex, ct).ConfigureAwait(false)).Words;

    public async Task<PageWords> GetPageAsync(int pageIndex, CancellationToken ct = default)
    {
        byte[]? bytes;
        int generation;
        lock (_gate)
        {
            bytes = _bytes;
            // No document is open, so there is nothing to parse, and the empty result is not
            // cached.
            if (bytes == null) return PageWords.Empty;
            generation = _generation;
            if (_pageCache.TryGetValue(pageIndex, out var hit)) return hit;
        }

        // The parse runs outside the lock, so two callers can parse the same page at once; the
        // later result overwrites the earlier in the cache, and both results are equal.
        var extracted = await Task.Run(() => ExtractPage(bytes, pageIndex), ct).ConfigureAwait(false);
        lock (_gate)
        {
            // The document may have been reopened while this page was parsing. The generation
            // check keeps a page of the old document out of the new cache, though this caller
            // still gets the stale words.
            if (generation == _generation) _pageCache[pageIndex] = extracted;
        }
        return extracted;
    }

    private static (double PointSize, int MetricLetters, int BoldLetters, int StyleLetters, int SerifLetters, int MonoLetters, int ItalicLetters, double Baseline, string? Family, string? InkHex)
        WordTypography(Word word)
    {
        var sizes = new List<double>();
        var baselines = new List<double>();
        // Per-letter family votes. Letters of one word can carry different fonts, so the
        // majority family names the word.
        var families = new Dictionary<string, int>(StringComparer.Ordinal);
        // Per-letter ink votes.
        var inks = new Dictionary<string, int>(StringComparer.Ordinal);
        int bold = 0, serif = 0, mono = 0, italic = 0, letters = 0;
        foreach (var letter in word.Letters)
        {
            if (double.IsFinite(letter.PointSize) && letter.PointSize > 0) sizes.Add(letter.PointSize);
            // The glyph's baseline. Unlike the word's bounding box bottom, this is the same
            // whether the line is "Ay" or "ooo".
            if (double.IsFinite(letter.StartBaseLine.Y)) baselines.Add(letter.StartBaseLine.Y);
            letters++;
            var font = letter.Font;
            var name = letter.FontName ?? string.Empty;

            var postScript = PostScriptName(name);
            if (postScript != null)
                families[postScript] = families.GetValueOrDefault(postScript) + 1;

            var ink = InkOf(letter);
            if (ink != null)
                inks[ink] = inks.GetValueOrDefault(ink) + 1;

            bool descriptorBold = font?.IsBold == true || (font?.Weight ?? 0) > 500;
            bool nameBold = name.Contains("bold", StringComparison.OrdinalIgnoreCase)
                         || name.Contains("black", StringComparison.OrdinalIgnoreCase)
                         || name.Contains("heavy", StringComparison.OrdinalIgnoreCase);
            if (descriptorBold || nameBold) bold++;

            // Family, from the face name.
            var nameLower = name;
            bool isMono = nameLower.Contains("mono", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("courier", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("consol", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("menlo", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("typewriter", StringComparison.OrdinalIgnoreCase);
            bool isSerif = !isMono && (nameLower.Contains("serif", StringComparison.OrdinalIgnoreCase)
                       && !nameLower.Contains("sans", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("times", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("georgia", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("garamond", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("minion", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("cambria", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("roman", StringComparison.OrdinalIgnoreCase)
                       || nameLower.Contains("book antiqua", StringComparison.OrdinalIgnoreCase));
            if (isMono) mono++;
            else if (isSerif) serif++;

            bool italicByFlag = font?.IsItalic == true;
            bool italicByName = nameLower.Contains("italic", StringComparison.OrdinalIgnoreCase)
                             || nameLower.Contains("oblique", StringComparison.OrdinalIgnoreCase);
            if (italicByFlag || italicByName) italic++;
        }
        double size = sizes.Count > 0 ? Median(sizes) : 0;
        // Median, not mean: one letter can carry a stray baseline and must not drag the word.
        double baseline = baselines.Count > 0 ? Median(baselines) : double.NaN;
        return (size, sizes.Count, bold, letters, serif, mono, italic, baseline, Dominant(families), Dominant(inks));

        static double Median(List<double> values)
        {
            // This sorts the caller's list in place. Both lists are local to WordTypography, so
            // nothing else observes the new order.
            values.Sort();
            // This is the upper median for an even count. For sizes {9, 10, 11, 12} it returns 11,
            // not 10.5, so the result is always a value some letter actually reported.
            return values[values.Count / 2];
        }
    }

    private static string? Dominant(Dictionary<string, int> votes)
    {
        string? best = null;
        int bestCount = 0;
        foreach (var (name, count) in votes)
            if (count > bestCount) { best = name; bestCount = count; }
        return best;
    }

    /// <summary>
    /// A font's PostScript name without the subset tag ("ABCDEE+") — the key PDF style-name
    /// dictionaries match on ("FiraSans-SemiBold"). Null when no usable name is present.
    /// </summary>
    internal static string? PostScriptName(string? fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName)) return null;
        var name = fontName.Trim();
        // Subset tags are six uppercase letters plus '+'. Stripping any other '+' would mangle
        // a real name, so only strip the tag-shaped prefix.
        if (name.IndexOf('+') == 6 && name[..6].All(char.IsUpper))
            name = name[7..];
        var sb = new StringBuilder(name.Length);
        foreach (char c in name)
            // Raw PDF font names can contain delimiters; keep the printable run between them.
            if (c > 32 && c < 127 && "()<>[]{}/%".IndexOf(c) < 0)
                sb.Append(c);
        var value = sb.ToString();
        return value.Length > 0 ? value : null;
    }

    /// <summary>A letter's ink colour as a hex string, or null when it can't be read.</summary>
    private static string? InkOf(Letter letter)
    {
        // Channels are clamped to 0..1 before scaling, and non-finite values count as 0. An
        // example: 0.5 gives 127.5, which rounds away from zero to 128.
        static byte B(double v) => (byte)Math.Round(Math.Clamp(double.IsFinite(v) ? v : 0, 0, 1) * 255, MidpointRounding.AwayFromZero);
        try
        {
            if (letter.Color is not { } color) return null;
            (double r, double g, double b) = color.ToRGBValues();
            return new Rgb24(B(r), B(g), B(b)).Hex;
        }
        catch
        {
            // A malformed colour value in a PDF shouldn't break extraction.
            return null;
        }
    }

    private static PageWords ExtractPage(byte[] bytes, int pageIndex)
    {
        try
        {
            using var doc = PdfDocument.Open(bytes);
            if (pageIndex < 0 || pageIndex >= doc.NumberOfPages) return PageWords.Empty;
            var page = doc.GetPage(pageIndex + 1);

            // A turned page whose letters don't read across is read from an upright copy
            // instead, when one is available.
            int turn = ((page.Rotation.Value % 360) + 360) % 360;
            // The upright copy is tried only when the page is turned and most of its letters are
            // not horizontal. A turned page whose text already reads across keeps PdfPig's own
            // coordinates and a default frame.
            if (turn != 0 && !ReadsAcross(page) && TurnedPage(bytes, pageIndex, turn) is { } turned)
                return turned;

            // A default frame has Turn 0, so ToDisplay returns rects unchanged for this page.
            return new PageWords(Words(doc, page), default);
        }
        catch
        {
            // A document PdfPig can't parse yields no words, not a crash.
            return PageWords.Empty;
        }
    }

    /// <summary>
    /// A turned page, read from an upright copy of the document, with its boxes mapped into the
    /// page's display frame. Null when no copy is available, the copy's page still doesn't read
    /// across, or its visible box is empty.
    /// </summary>
    private static PageWords? TurnedPage(byte[] bytes, int pageIndex, int rotation)
    {
        byte[]? upright = PageTextReader.SharedUprightCopy(bytes);
        if (upright == null) return null;
        using var doc = PdfDocument.Open(upright);
        // This assumes the copy keeps the source's page count and order; the page is fetched by
        // the same one-based number.
        var page = doc.GetPage(pageIndex + 1);
        // A copy PdfPig still cannot read along its lines keeps the source's words.
        if (!ReadsAcross(page)) return null;

        var box = VisibleBox(page);
        if (box.Width <= 0 || box.Height <= 0) return null;
        // The box is taken from the upright copy's visible bounds but tagged with the source
        // page's rotation. ToDisplay maps through it from the unrotated version of the same box.
        var frame = new ReadingFrame(rotation, new PageGeometry.Box(box.Width, box.Height, box.Left, box.Bottom, rotation));
        var words = Words(doc, page);
        var displayed = new WordBox[words.Count];
        for (int i = 0; i < words.Count; i++)
        {
            var w = words[i];
            // The baseline was measured in the copy's frame, so it is dropped.
            displayed[i] = w with
            {
                Rect = frame.ToDisplay(words[i].Rect),
                EditRect = frame.ToDisplay(words[i].EditRect),
                BaselineYNorm = 0,
            };
        }
        return new PageWords(displayed, frame);
    }

    /// <summary>
    /// Whether a page's letters run across it: true when the page has no visible letters or at
    /// least half of them are horizontal.
    /// </summary>
    private static bool ReadsAcross(Page page)
    {
        int measurable = 0, horizontal = 0;
        foreach (var letter in page.Letters)
        {
            if (string.IsNullOrWhiteSpace(letter.Value)) continue;
            measurable++;
            if (letter.TextOrientation == TextOrientation.Horizontal) horizontal++;
        }
        // A page with no visible letters counts as reading across, so a blank turned page never
        // triggers an upright copy. Exactly half horizontal also counts as across.
        return measurable == 0 || horizontal * 2 >= measurable;
    }

    /// <summary>
    /// Groups words into text lines by vertical midpoint (within 60% of the taller of a word and
    /// the line's first word), lines top-down, each sorted left-to-right — a reading order,
    /// coarse but sufficient for line-oriented navigation. PdfPig's own word order is
    /// content-stream order, which for justified or multi-column text isn't left-to-right.
    /// </summary>
    private static IReadOnlyList<WordBox> Words(PdfDocument doc, Page page)
    {
        var box = VisibleBox(page);
        double boxWidth = box.Width, boxHeight = box.Height, boxLeft = box.Left, boxBottom = box.Bottom;
        if (boxWidth <= 0 || boxHeight <= 0) return Array.Empty<WordBox>();

        var descriptorMetrics = DescriptorMetrics(doc, page);

        var flat = new List<(string Text, SearchNormRect Rect, double Size, int MetricLetters, int BoldLetters, int StyleLetters, int SerifLetters, int MonoLetters, int ItalicLetters, double Baseline, string? FontName, string? InkHex, SearchNormRect Edit)>();

        foreach (var word in page.GetWords())
        {
            var text = word.Text;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Bounding boxes normalised against the page box the renderer uses (CropBox
                // falling back to MediaBox), with the crop origin subtracted.
                var g = word.BoundingBox;
                var nRect = ToNormRect(g, boxWidth, boxHeight, boxLeft, boxBottom);
                // Words with a degenerate box are dropped. They would be unreachable for
                // hit-testing, and they would give zero-height lines to the grouping below.
                if (nRect.W <= 0 || nRect.H <= 0) continue;
                // The edit box: the word's box widened to its letters' measured character boxes.
                var eRect = ToNormRect(EditBounds(word, descriptorMetrics), boxWidth, boxHeight, boxLeft, boxBottom);
                var metrics = WordTypography(word);
                double baselineNorm = double.IsFinite(metrics.Baseline)
                    ? 1 - (metrics.Baseline - boxBottom) / boxHeight
                    : 0;
                // Because 0 means unavailable, a baseline exactly on the page edge or beyond it is
                // reported as unknown.
                if (baselineNorm is <= 0 or >= 1) baselineNorm = 0; // outside the page -> unavailable
                flat.Add((text, nRect, metrics.PointSize, metrics.MetricLetters, metrics.BoldLetters, metrics.StyleLetters, metrics.SerifLetters, metrics.MonoLetters, metrics.ItalicLetters, baselineNorm, metrics.Family, metrics.InkHex, eRect));
            }
        }

        if (flat.Count == 0)
            return Array.Empty<WordBox>();

        var rows = new List<List<(string Text, SearchNormRect Rect, double Size, int MetricLetters, int BoldLetters, int StyleLetters, int SerifLetters, int MonoLetters, int ItalicLetters, double Baseline, string? FontName, string? InkHex, SearchNormRect Edit)>>();
        // Words are visited top-down by their midpoint, so each row's first word is its topmost.
        // The tolerance is measured against that first word, not against a running average.
        foreach (var w in flat.OrderBy(word => word.Rect.Y + word.Rect.H / 2))
        {
            double mid = w.Rect.Y + w.Rect.H / 2;
            // The first row within tolerance wins, even if a later row is closer. This is a linear
            // scan, so grouping costs O(words × rows).
            var row = rows.FirstOrDefault(r =>
            {
                var first = r[0].Rect;
                double center = first.Y + first.H / 2;
                // An example: a first word 0.02 high and a word 0.03 high give a tolerance of
                // 0.018 in normalised page height.
                double tolerance = Math.Max(first.H, w.Rect.H) * 0.6;
                return Math.Abs(mid - center) <= tolerance;
            });
            if (row == null)
            {
                row = new();
                rows.Add(row);
            }
            row.Add(w);
        }

        var index = new List<WordBox>(flat.Count);
        for (int li = 0; li < rows.Count; li++)
        {
            foreach (var w in rows[li].OrderBy(word => word.Rect.X))
            {
                // Rect is passed twice. The second copy becomes ReadingRect, which keeps the
                // pre-mapping rect when TurnedPage remaps Rect.
                index.Add(new WordBox(w.Text, w.Rect, li, w.Size, w.MetricLetters, w.BoldLetters, w.StyleLetters, w.SerifLetters, w.MonoLetters, w.ItalicLetters, w.Baseline, w.FontName, w.InkHex, w.Rect, w.Edit));
            }
        }
        return index;
    }

    /// <summary>
    /// A word's EDIT box: its bounding box, axis-normalised, widened to every letter's measured
    /// character box that has finite bounds.
    /// </summary>
    private static UglyToad.PdfPig.Core.PdfRectangle EditBounds(Word word, IReadOnlyDictionary<string, (double, double)> metrics)
    {
        // PdfPig may report a rectangle with top below bottom for a rotated glyph run, so
        // normalise the axes first.
        var b = word.BoundingBox;
        // The bounding box can be axis-crossed, so it is normalised before union, so that Min and
        // Max grow the box correctly.
        double left = Math.Min(b.Left, b.Right), right = Math.Max(b.Left, b.Right);
        double bottom = Math.Min(b.Bottom, b.Top), top = Math.Max(b.Bottom, b.Top);
        foreach (var letter in word.Letters)
        {
            // Letters whose character box is missing or not finite leave the box as it is. The
            // result is never smaller than the word's bounding box.
            if (PdfPigTextLayer.CharacterBox(letter, metrics) is { } c
                && double.IsFinite(c.MinX) && double.IsFinite(c.MinY)
                && double.IsFinite(c.MaxX) && double.IsFinite(c.MaxY))
            {
                left = Math.Min(left, c.MinX); right = Math.Max(right, c.MaxX);
                bottom = Math.Min(bottom, c.MinY); top = Math.Max(top, c.MaxY);
            }
        }
        return new PdfRectangle(left, bottom, right, top);
    }

    private static IReadOnlyDictionary<string, (double, double)> DescriptorMetrics(PdfDocument doc, Page page)
    {
        // A page the layer can't introspect yields no descriptor metrics; the index still builds.
        try { return PdfPigTextLayer.DescriptorMetrics(doc, page); } catch { return new Dictionary<string, (double, double)>(); }
    }

    private static SearchNormRect ToNormRect(PdfRectangle g, double dispW, double dispH, double offX, double offY)
    {
        // Normalise first: a PDF rect can arrive axis-crossed (left > right).
        double llx = Math.Min(g.Left, g.Right) - offX;
        double lly = Math.Min(g.Bottom, g.Top) - offY;          // PDF: lower  Y
        double w = Math.Abs(g.Width), h = Math.Abs(g.Height);
        // The PDF y axis runs upward and the normalised one runs downward, so the top edge is lly
        // + h, flipped. An example: a 792-high box with lly 100 and h 12 gives Y = 1 - 112/792 ≈
        // 0.859.
        return new SearchNormRect((llx) / dispW, (1.0 - (lly + h) / dispH), w / dispW, h / dispH);
    }

    /// <summary>
    /// The visible page box: <see cref="Page.CropBox"/>'s <c>Bounds</c>, falling back to <see cref="Page.MediaBox"/>
    /// when the crop is missing or empty.
    /// </summary>
    private static UglyToad.PdfPig.Core.PdfRectangle VisibleBox(UglyToad.PdfPig.Content.Page page)
    {
        try
        {
            var crop = page.CropBox.Bounds;
            // An empty or inverted crop box falls through to MediaBox, as does one that throws.
            if (crop.Width > 0 && crop.Height > 0) return crop;
        }
        catch
        {
            // No CropBox set; MediaBox is the page box.
        }
        return page.MediaBox.Bounds;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Dispose does not bump the generation, so an extraction already in flight can still
            // add a page to the cache. GetPageAsync returns Empty once _bytes is null.
            _pageCache.Clear();
            _bytes = null;
        }
    }

    /// <summary>A word's font classification, for format-based search.</summary>
    public enum PdfFontClass { Sans, Serif, Mono }

    public readonly record struct WordBox(string Text, SearchNormRect Rect, int LineIndex, double PointSizePts = 0, int MetricLetterCount = 0, int BoldLetterCount = 0, int StyleLetterCount = 0, int SerifLetterCount = 0, int MonoLetterCount = 0, int ItalicLetterCount = 0, double BaselineYNorm = 0, string? FontName = null, string? InkHex = null, SearchNormRect ReadingRect = default, SearchNormRect EditRect = default)
    {
        public string Text { get; init; } = Text;
        public SearchNormRect Rect { get; init; } = Rect;
        public int LineIndex { get; init; } = LineIndex;
        /// <summary>The word's median glyph size in points; 0 = unknown.</summary>
        public double PointSizePts { get; init; } = PointSizePts;
        /// <summary>Letters that reported a usable point size.</summary>
        public int MetricLetterCount { get; init; } = MetricLetterCount;
        /// <summary>Letters voting bold (font descriptor or face name); "more than half" makes the word bold.</summary>
        public int BoldLetterCount { get; init; } = BoldLetterCount;
        /// <summary>All letters of the word — the denominator for style and family votes.</summary>
        public int StyleLetterCount { get; init; } = StyleLetterCount;
        public int SerifLetterCount { get; init; } = SerifLetterCount;
        public int MonoLetterCount { get; init; } = MonoLetterCount;
        public int ItalicLetterCount { get; init; } = ItalicLetterCount;
        /// <summary>The median glyph baseline as a normalised distance from the page top —
        /// <c>1 - (baseline - pageBottom) / pageHeight</c>. 0 = unavailable.</summary>
        public double BaselineYNorm { get; init; } = BaselineYNorm;
        /// <summary>The dominant PostScript font name among the word's letters.</summary>
        public string? FontName { get; init; } = FontName;
        /// <summary>The dominant ink colour among the word's letters, as a hex string; null when not
        /// read.</summary>
        public string? InkHex { get; init; } = InkHex;
        /// <summary>The word's box in the frame it was read in; unlike <see cref="Rect"/> it is not
        /// mapped to the display frame on turned pages.</summary>
        public SearchNormRect ReadingRect { get; init; } = ReadingRect;
        public SearchNormRect EditRect { get; init; } = EditRect;

        /// <summary>
        /// The rect edits act on: <see cref="EditRect"/> when it has area, otherwise <see cref="Rect"/>.
        /// </summary>
        public SearchNormRect EditBox => EditRect.W > 0 && EditRect.H > 0 ? EditRect : Rect;

        /// <summary>
        /// More than half the letters must vote: 2 of 4 is not bold, and 3 of 5 is. A word with no
        /// letters is never bold or italic.
        /// </summary>
        public bool IsBold => StyleLetterCount > 0 && BoldLetterCount * 2 > StyleLetterCount;
        public bool IsItalic => StyleLetterCount > 0 && ItalicLetterCount * 2 > StyleLetterCount;
        /// <summary>
        /// Mono is checked before serif. Each letter votes for at most one of the two, so both
        /// cannot exceed half at once.
        /// </summary>
        public PdfFontClass FontClass => StyleLetterCount <= 0 ? PdfFontClass.Sans
            : MonoLetterCount * 2 > StyleLetterCount ? PdfFontClass.Mono
            : SerifLetterCount * 2 > StyleLetterCount ? PdfFontClass.Serif
            : PdfFontClass.Sans;
    }

    /// <summary>
    /// One page's words, and the frame they were read in (turned only when the page was read from
    /// an upright copy).
    /// </summary>
    public sealed record PageWords(IReadOnlyList<WordBox> Words, ReadingFrame Frame)
    {
        public static PageWords Empty { get; } = new(Array.Empty<WordBox>(), default);
    }

    /// <summary>
    /// The frame a page's words were read in: the page's turn and its visible box.
    /// </summary>
    public readonly record struct ReadingFrame(int Turn, PageGeometry.Box Box)
    {
        public int Turn { get; init; } = Turn;
        public PageGeometry.Box Box { get; init; } = Box;

        public bool IsTurned => Turn != 0;
        /// <summary>
        /// Upright is the same box with rotation 0. Mapping out through it and back in through Box
        /// is what applies the turn.
        /// </summary>
        private PageGeometry.Box Upright => Box with { Rotation = 0 };

        /// <summary>A display-frame normalised point, expressed in the upright frame.</summary>
        public (double X, double Y) FromDisplay(double nx, double ny)
            => IsTurned ? NativeMarks.FromUser(NativeMarks.ToUser(nx, ny, Box), Upright) : (nx, ny);

        /// <summary>
        /// An upright-frame normalised rect, expressed in the turned display frame.
        /// </summary>
        public SearchNormRect ToDisplay(SearchNormRect r)
        {
            if (!IsTurned) return r;
            var user = NativeMarks.ToUserRect(r.X, r.Y, r.W, r.H, Upright);
            var (x, y, w, h) = NativeMarks.FromUserRect(user, Box);
            return new SearchNormRect(x, y, w, h);
        }

        /// <summary>
        /// The unit rect's four corners for the frame's turn; null when the frame is not turned
        /// by a quarter, half or three-quarter turn.
        /// </summary>
        public Galvorix.Core.Geometry.PointD[]? RunCorners => Turn switch
        {
            90 => new[] { new Galvorix.Core.Geometry.PointD(1, 0), new Galvorix.Core.Geometry.PointD(1, 1), new Galvorix.Core.Geometry.PointD(0, 0), new Galvorix.Core.Geometry.PointD(0, 1) },
            180 => new[] { new Galvorix.Core.Geometry.PointD(1, 1), new Galvorix.Core.Geometry.PointD(0, 1), new Galvorix.Core.Geometry.PointD(1, 0), new Galvorix.Core.Geometry.PointD(0, 0) },
            270 => new[] { new Galvorix.Core.Geometry.PointD(0, 1), new Galvorix.Core.Geometry.PointD(0, 0), new Galvorix.Core.Geometry.PointD(1, 1), new Galvorix.Core.Geometry.PointD(1, 0) },
            _ => null,
        };
    }
}
