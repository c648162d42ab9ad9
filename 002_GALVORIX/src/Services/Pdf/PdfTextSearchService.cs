using System.Runtime.CompilerServices;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Ctrl+F find engine. It turns the <b>open in-memory document</b> into a page-indexed TEXT
/// model with normalized per-glyph rectangles (divided by the visible page box, Y flipped so
/// the origin is top-left), so the overlay draws the marks directly at each match. The index
/// is per-page, extracted on first search and CACHED until the next <see cref="Open(byte[])"/>,
/// so search works on the in-memory buffer, including unsaved previews.
///
/// Per-page extraction is lazy (<see cref="GetOrExtractPage"/>) so first hits stream out while
/// later pages are still indexing.
/// </summary>
public sealed class PdfTextSearchService : IDisposable
{
    private byte[]? _bytes;
    private int _pageCount;
    private int _generation;

    /// <summary>Installs a new document and drops every cached/indexed page from any previous
    /// document. The page count is probed up front (open-only, no letter walk); if that probe
    /// fails the document is not installed.</summary>
    public void Open(byte[]? pdfBytes) => Open(pdfBytes, (pdfBytes is { Length: > 0 }) ? CountPages(pdfBytes) : null);

    /// <summary>The document's page count, or 0 when no document is installed.</summary>
    public int PageCount => _pageCount;

    /// <summary>Fast page-count probe: open the PdfPig document (no per-page letter walk) and
    /// take NumberOfPages. Null when PdfPig can't open the byte[] (corrupt, encrypted, etc.).</summary>
    public static int? CountPages(byte[]? pdfBytes)
    {
        try
        {
            // The null-forgiving operator is safe at the public call through Open, which only
            // probes non-empty bytes. Any open failure becomes null.
            using var doc = PdfDocument.Open(pdfBytes!);
            return doc.NumberOfPages;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Two-argument overload used by the caller: <paramref name="pageCount"/> is a page count
    /// the caller already knows, and it is installed as-is through the SAME lock + generation
    /// swap the single-arg overload uses. The generation gate in <see cref="GetOrExtractPage"/>
    /// (snapshot under the lock, check the cached tag under the lock before reuse, tag the
    /// store) applies unchanged.
    /// </summary>
    public void Open(byte[]? pdfBytes, int? pageCount)
    {
        lock (_gate)
        {
            _pageCache.Clear();
            // Bumping the generation here is what lets running workers tell the new document apart
            // from the old, even when the same byte[] is installed again.
            _generation++;
            // A document is installed only when the bytes are non-empty and a page count is known.
            // Otherwise the service behaves as empty, and every search yields nothing.
            _bytes = pdfBytes is { Length: > 0 } && pageCount is { } n ? pdfBytes : null;
            _pageCount = _bytes is null ? 0 : pageCount!.Value;
        }
    }

    /// <summary>
    /// Searches the open document and streams hits out BATCH-BY-BATCH, page by page, the
    /// moment each page is scanned. Every page is searched, and each page's hits are yielded
    /// as one batch (an empty page yields nothing). Per-hit ordering WITHIN the flattened
    /// stream is strict document order — page ascending, then reading order, Index 0..n —
    /// so consumers that want a per-hit stream can flatten the batches with SelectMany.
    ///
    /// WHY batches: a batch gives the consumer a progressive signal while cutting the
    /// consumer round trips from matches-per-page to pages-per-search.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyList<SearchMatch>> SearchAsync(
        SearchQuery query,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        byte[]? bytes;
        int pages;
        int generation;
        lock (_gate)
        {
            bytes = _bytes;
            pages = _pageCount;
            generation = _generation;
        }

        // An empty query, or one that is whitespace only (caught after collapsing below), yields
        // no batches at all.
        if (bytes is null || pages == 0 || string.IsNullOrEmpty(query.Text))
            yield break;

        string needle = CollapseWhitespace(query.Text);
        if (needle.Length == 0)
            yield break;

        // The running index carries across pages, so SearchMatch indices number every hit in the
        // document, starting at 0.
        int runningIndex = 0;
        for (int p = 0; p < pages; p++)
        {
            ct.ThrowIfCancellationRequested();

            // Parsing runs off the caller's thread. The generation snapshot is passed along so
            // pages built for a superseded document are never cached under the new one.
            PageIndexEntry? entry = await Task.Run(() => GetOrExtractPage(bytes, p, generation), ct)
                .ConfigureAwait(false);
            if (entry is null) continue;

            List<SearchMatch> pageHits = MatchPage(entry, needle, query, p, ref runningIndex);
            if (pageHits.Count > 0)
                yield return pageHits;
        }
    }

    /// <summary>Scanned-PDF check: true when the session holds a document whose pages carry
    /// no extractable text layer at all (rasterized scans, fully-image decks) — so Ctrl+F
    /// explains itself instead of silently finding nothing. Indexes-and-caches every page
    /// until it finds a non-whitespace glyph. Also true when no document is open.
    /// </summary>
    public async Task<bool> HasNoTextLayerAsync(CancellationToken ct = default)
    {
        byte[]? bytes;
        int generation;
        int pages;
        lock (_gate)
        {
            bytes = _bytes;
            pages = _pageCount;
            generation = _generation;
        }
        // With no document installed, this reports no text layer.
        if (bytes is null || pages == 0) return true;

        return await Task.Run(() =>
        {
            for (int p = 0; p < pages; p++)
            {
                ct.ThrowIfCancellationRequested();
                PageIndexEntry? entry = GetOrExtractPage(bytes, p, generation);
                // Whitespace-only glyph text does not count as a text layer. A page that failed to
                // parse counts as empty, so it also does not count.
                if (entry is not null && entry.Text.Trim().Length > 0)
                    return false;
            }
            return true;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One page's glyphs, normalized, in text (document) order. Text contains the same number of
    /// chars as <see cref="GlyphRects"/> has entries (synthesized gap spaces carry a null rect),
    /// so a match's index range maps straight to its bounding rects.
    /// <see cref="GlyphRects"/> are in page space (0–1 over visible-box width/height, origin top-left).
    /// </summary>
    private sealed record PageIndexEntry(string Text, IReadOnlyList<SearchNormRect?> GlyphRects);

    /// <summary>
    /// All cached pages of the current document, keyed by PAGE INDEX because extraction is
    /// lazy; the owning _gate serializes every touch so the cache needs no per-entry locking.
    /// </summary>
    private readonly Dictionary<int, PageIndexEntry> _pageCache = new();
    private readonly object _gate = new();

    /// <summary>Returns the cached index for page p (extracting it on a miss), or null when the
    /// page index lies outside the document. The generation is snapshotted by the caller under
    /// the same lock that guards the cache and re-checked before a cached page is reused:
    /// without that re-check a worker still running for the previous document could keep
    /// returning the previous document's cached page — and after an Open that re-installs the
    /// SAME byte[], only the generation can tell the two apart. The store is tagged with the
    /// same snapshot so a superseded worker never repopulates the new document's cache either.</summary>
    private PageIndexEntry? GetOrExtractPage(byte[] bytes, int pageIndex, int generation)
    {
        lock (_gate)
        {
            // The cache is reused only for the generation the caller snapshotted. A worker started
            // before the latest Open falls through and re-extracts from its own snapshot of the
            // bytes.
            if (generation == _generation && _pageCache.TryGetValue(pageIndex, out PageIndexEntry? cached))
                return cached;
        }

        PageIndexEntry? built = null;
        try
        {
            using PdfDocument doc = PdfDocument.Open(bytes);
            // An out-of-range page returns null without touching the cache.
            if (pageIndex < 0 || pageIndex >= doc.NumberOfPages) return null;
            Page page = doc.GetPage(pageIndex + 1);
            built = BuildPageIndex(page);
        }
        catch
        {
            // A page that PdfPig can't parse still counts — just with no glyphs.
            built = new PageIndexEntry(string.Empty, Array.Empty<SearchNormRect?>());
        }

        lock (_gate)
        {
            // Tagged with the generation the page was BUILT for: a superseded worker's
            // store is dropped so the page re-extracts under the installed document.
            if (generation == _generation)
                _pageCache[pageIndex] = built;
        }
        return built;
    }

    private static PageIndexEntry BuildPageIndex(Page page)
    {
        IReadOnlyList<Letter> letters = page.Letters;
        if (letters is null || letters.Count == 0)
            return new PageIndexEntry(string.Empty, Array.Empty<SearchNormRect?>());

        // Visible page bounds only (crop box, else media box) — the box the glyph rectangles
        // are normalized against.
        PdfRectangle box = VisibleBox(page);
        double boxW = box.Width, boxH = box.Height;
        double boxX = box.Left, boxBottom = box.Bottom;

        // A page with an empty visible box is indexed as having no text, so it can never produce a
        // hit.
        if (boxW <= 0 || boxH <= 0)
            return new PageIndexEntry(string.Empty, Array.Empty<SearchNormRect?>());

        // Letters are taken in content-stream order (TextSequence), not by position, and the
        // gap-space test below runs on neighbours in that order.
        List<Letter> ordered = letters.OrderBy(l => l.TextSequence).ToList();

        var sb = new StringBuilder();
        List<SearchNormRect?> rects = new();
        Letter? prev = null;

        foreach (Letter l in ordered)
        {
            string val = l.Value ?? string.Empty;
            // Empty letters add no index entries and do not become prev, so gap tests skip over
            // them.
            if (val.Length == 0) continue;

            // Only synthesize a space when neither glyph is already a space AND the distance
            // between the two glyph centres exceeds 2.5x the larger glyph size. This prevents
            // spurious space insertion between adjacent glyphs while still separating words
            // that the content stream runs together.
            if (prev is not null)
            {
                string prevVal = prev.Value ?? string.Empty;
                // No gap space is synthesized next to a letter that is already a space.
                if (prevVal.Length > 0 && prevVal != " " && val != " ")
                {
                    double prevCx = (prev.GlyphRectangle.Left + prev.GlyphRectangle.Right) / 2.0;
                    double prevCy = (prev.GlyphRectangle.Bottom + prev.GlyphRectangle.Top) / 2.0;
                    double curCx = (l.GlyphRectangle.Left + l.GlyphRectangle.Right) / 2.0;
                    double curCy = (l.GlyphRectangle.Bottom + l.GlyphRectangle.Top) / 2.0;
                    double dist = Math.Sqrt((curCx - prevCx) * (curCx - prevCx) + (curCy - prevCy) * (curCy - prevCy));
                    // This takes the larger of the two glyphs' biggest dimension. For example,
                    // with 10-unit glyphs, a space is inserted only when the centres are more than
                    // 25 units apart.
                    double avgSize = Math.Max(Math.Max(Math.Abs(prev.GlyphRectangle.Width), Math.Abs(prev.GlyphRectangle.Height)),
                                              Math.Max(Math.Abs(l.GlyphRectangle.Width), Math.Abs(l.GlyphRectangle.Height)));
                    if (avgSize > 0 && dist > avgSize * 2.5)
                    {
                        sb.Append(' ');
                        rects.Add(null);
                    }
                }
            }

            // Compute normalized rect using the visible-page bounds.
            SearchNormRect norm = ToNormRect(l.GlyphRectangle, boxW, boxH, boxX, boxBottom);
            bool isWhitespaceOnly = string.IsNullOrWhiteSpace(val);

            // A letter can carry multiple chars (ligatures and the like). Each char becomes its
            // own index entry sharing the same glyph rect so the highlight still covers the
            // whole glyph.
            foreach (char ch in val)
            {
                sb.Append(ch);
                // Whitespace letters get a null rect, so a highlight never paints blank space.
                rects.Add(isWhitespaceOnly ? null : norm);
            }

            prev = l;
        }

        return new PageIndexEntry(sb.ToString(), rects);
    }

    /// <summary>Page rect → normalized [0..1], top-left origin, relative to the visible box.</summary>
    private static SearchNormRect ToNormRect(PdfRectangle g, double dispW, double dispH, double offX, double offY)
    {
        // A degenerate box yields an empty rect rather than dividing by zero.
        if (dispW <= 0 || dispH <= 0) return new SearchNormRect(0, 0, 0, 0);

        double xDev = Math.Min(g.Left, g.Right) - offX;
        double yBotDev = Math.Min(g.Bottom, g.Top) - offY;
        double wDev = Math.Abs(g.Width);
        double hDev = Math.Abs(g.Height);

        double x = xDev / dispW;
        // The Y axis is flipped from PDF bottom-up to top-left. For example, in an 800-high box
        // with a glyph bottom at 700 and a height of 10, y = 1 − 710/800 = 0.1125.
        double y = 1.0 - ((yBotDev + hDev) / dispH);
        double w = wDev / dispW;
        double h = hDev / dispH;

        return new SearchNormRect(x, y, w, h);
    }

    /// <summary>
    /// Matches one page against the needle. Every occurrence is collected, overlapping
    /// ones included. Matches whose glyphs carry no rect at all are dropped so they never
    /// reach the overlay.
    /// </summary>
    private static List<SearchMatch> MatchPage(PageIndexEntry entry, string needle, SearchQuery query, int pageIndex, ref int runningIndex)
    {
        var hits = new List<SearchMatch>();
        string text = entry.Text;
        if (text.Length == 0) return hits;

        (string collapsed, IReadOnlyList<int> mapToOriginal) = CollapseWhitespaceWithMap(text);
        if (collapsed.Length == 0) return hits;

        // ToLowerInvariant maps char by char, so haystack indices stay aligned with collapsed
        // indices and the map.
        string haystack = query.CaseSensitive ? collapsed : Fold(collapsed);
        string fold = query.CaseSensitive ? needle : Fold(needle);
        if (fold.Length == 0) return hits;

        int at = 0;
        while (at <= haystack.Length - fold.Length)
        {
            int found = haystack.IndexOf(fold, at, StringComparison.Ordinal);
            if (found < 0) break;
            int match = found;
            int end = found + fold.Length;
            // Advancing by one keeps overlapping hits. For example, "aa" in "aaa" gives two
            // matches.
            at = found + 1; // overlaps are kept — see method summary
            if (query.WholeWord && !IsWholeWord(haystack, found, end))
                continue;

            IReadOnlyList<SearchNormRect> rects = UnionRects(entry.GlyphRects, mapToOriginal, match, end);
            // A span whose chars all have null rects (spaces only) is not reported.
            if (rects.Count == 0) continue;

            string snippet = Snippet(collapsed, match, fold.Length);
            hits.Add(new SearchMatch(runningIndex++, pageIndex, rects, snippet));
        }
        return hits;
    }

    /// <summary>
    /// \b boundaries computed on the normalized string itself: neighbours (if any) must
    /// not be word characters. Cheap whole-word check.
    /// </summary>
    private static bool IsWholeWord(string text, int start, int end)
    {
        bool leftOk = start == 0 || !IsWordChar(text[start - 1]);
        // An end at the text length counts as a boundary. The check runs on the folded text, which
        // has the same length as the original.
        bool rightOk = end >= text.Length || !IsWordChar(text[end]);
        return leftOk && rightOk;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Per-line union of the per-glyph rects covering a match span. A match wrapping across
    /// a line break paints as ONE match with one rect per visual line — never a bounding box
    /// that also covers the untouched middle.
    ///
    /// Glyphs are grouped onto visual lines by the *center Y* of each rect: a rect joins the
    /// first group whose first rect's band (from half its height above it to 1.5 × its height
    /// below its top) contains that center; otherwise it starts a new line.
    /// </summary>
    private static IReadOnlyList<SearchNormRect> UnionRects(IReadOnlyList<SearchNormRect?> glyphRects, IReadOnlyList<int> mapToOriginal, int at, int end)
    {
        var glyphs = new List<SearchNormRect>();
        for (int k = at; k < end && k < mapToOriginal.Count; k++)
        {
            int origIdx = mapToOriginal[k];
            // Inserted spaces (-1) and indices outside the rect list contribute no rectangle.
            if (origIdx < 0 || origIdx >= glyphRects.Count) continue;
            if (glyphRects[origIdx] is not { } rect) continue;
            glyphs.Add(rect);
        }

        if (glyphs.Count == 0) return Array.Empty<SearchNormRect>();

        // Group glyphs by visual text line via their center Y, measured against the band of
        // the group's first rect.
        var groups = new List<List<SearchNormRect>>();
        foreach (SearchNormRect r in glyphs)
        {
            // Group order follows the first glyph of each line, so the rectangles come out in
            // match order.
            var target = groups.FirstOrDefault(b =>
            {
                SearchNormRect first = b[0];
                double ry = r.Y + r.H / 2.0;
                // The band is tested against the group's first rect only. For example, with
                // first.Y = 0.10 and H = 0.02, a centre between 0.09 and 0.13 joins that line.
                return ry >= first.Y - first.H * 0.5 && ry <= first.Y + first.H * 1.5;
            });
            if (target is null)
            {
                target = new List<SearchNormRect>();
                groups.Add(target);
            }
            target.Add(r);
        }

        var rects = new List<SearchNormRect>(groups.Count);
        foreach (List<SearchNormRect> g in groups)
        {
            double x = g.Min(r => r.X), y = g.Min(r => r.Y);
            double x2 = g.Max(r => r.X + r.W), y2 = g.Max(r => r.Y + r.H);
            rects.Add(new SearchNormRect(x, y, x2 - x, y2 - y));
        }
        return rects;
    }

    /// <summary>
    /// 64-character passage containing the match, centered on the match (clamped to the
    /// text's ends; the whole text when it is no longer than that).
    /// </summary>
    private static string Snippet(string text, int matchStart, int matchLen)
    {
        const int window = 64;
        // Short page text is returned whole, uncentred.
        if (text.Length <= window) return text;
        // The match is centred in the window. For example, in 200 chars with a 4-char match at
        // 100, start = 100 − 30 = 70, and the clamp keeps the window inside the text.
        int start = matchStart - (window - matchLen) / 2;
        start = Math.Clamp(start, 0, text.Length - window);
        return text.Substring(start, window);
    }
    // ---- helpers ----

    private static string Fold(string s) => s.ToLowerInvariant();

    /// <summary>Whitespace runs between non-whitespace characters collapse to a single space;
    /// leading and trailing whitespace is dropped.</summary>
    private static string CollapseWhitespace(string s) => CollapseWhitespaceWithMap(s).collapsed;

    private static (string collapsed, IReadOnlyList<int> map) CollapseWhitespaceWithMap(string s)
    {
        var sb = new StringBuilder(s.Length);
        var map = new List<int>(s.Length);
        bool inRun = false;
        bool seenNonWhitespace = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c))
            {
                inRun = true;
                continue;
            }
            // A space is emitted only between two non-whitespace chars. Leading whitespace is
            // dropped because seenNonWhitespace is still false, and trailing whitespace is dropped
            // because no char follows it.
            if (inRun && seenNonWhitespace)
            {
                sb.Append(' '); map.Add(-1);
            }
            inRun = false;
            seenNonWhitespace = true;
            sb.Append(c);
            // The map gets exactly one entry per appended char, so map.Count always equals
            // collapsed.Length.
            map.Add(i);
        }
        return (sb.ToString(), map);
    }

    private static PdfRectangle VisibleBox(Page page)
    {
        try
        {
            PdfRectangle crop = page.CropBox.Bounds;
            if (crop.Width > 0 && crop.Height > 0) return crop;
        }
        catch { }
        return page.MediaBox.Bounds;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _pageCache.Clear();
            _bytes = null;
            _pageCount = 0;
        }
    }
}
