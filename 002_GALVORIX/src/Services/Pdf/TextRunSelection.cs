namespace GALVORIX.Services.Pdf;

/// <summary>
/// Groups the text layer into display lines and turns a point drag into the classic mouse-text
/// selection: every word from the word the drag began on to the word it ended on. Dragging "upward"
/// works the same as dragging downward — the two ends are ordered before the range is taken, the
/// same way a text caret behaves. Geometry here is plain comparable data with no toolkit dependency so
/// it is unit-testable; the viewer converts the rectangles to Cairo space.
/// </summary>
public sealed class TextRunSelection
{
    /// <summary>
    /// A display line is a maximal run of reading-order neighbours whose horizontal gap is at most this
    /// multiple of that line's own tallest word. Measuring the gap against the line's height rather
    /// than the whole page keeps widely separated columns on the same text line as separate runs.
    /// </summary>
    private const double GapFactor = 1.5;

    /// <summary>How close, in multiples of the nearest word's height, the pointer must be to a word for
    /// the drag to anchor on it.</summary>
    private const double AnchorTolerance = 2.0;

    /// <summary>Vertical padding, as a fraction of the word height, added top and bottom of a run.</summary>
    private const double PadFactor = 0.075;

    private readonly IReadOnlyList<PdfWordService.WordBox> _words;
    private readonly Segment[] _segments;
    private readonly double _aspect;

    private TextRunSelection(IReadOnlyList<PdfWordService.WordBox> words, Segment[] segments, double aspect)
    {
        _words = words;
        _segments = segments;
        _aspect = aspect;
    }

    /// <summary>Whether the page has any text to select at all.</summary>
    public bool HasText => _segments.Length > 0;

    /// <summary>
    /// Groups <paramref name="words"/> (reading order, normalized page space) into display lines.
    /// <paramref name="pageAspect"/> is <c>width / height</c>, used to judge horizontal gaps in
    /// render-pixel terms.
    /// </summary>
    public static TextRunSelection Build(IReadOnlyList<PdfWordService.WordBox> words, double pageAspect)
    {
        // A NaN, infinite, zero or negative aspect falls back to 1, which keeps the divisions by
        // _aspect below finite.
        var aspect = double.IsFinite(pageAspect) && pageAspect > 0 ? pageAspect : 1;
        if (words is null || words.Count == 0)
            return new TextRunSelection(Array.Empty<PdfWordService.WordBox>(), Array.Empty<Segment>(), aspect);

        var segments = new List<Segment>();
        var i = 0;
        // Words are grouped into consecutive blocks that share LineIndex. This assumes the input
        // is ordered so that each line's words are contiguous; a line index that reappears later
        // starts a new block.
        while (i < words.Count)
        {
            var line = words[i].LineIndex;
            var j = i;
            var lineHeight = 0.0;
            while (j < words.Count && words[j].LineIndex == line)
            {
                // The tallest word sets the gap threshold for the whole line, so one large word
                // loosens the split for its neighbours.
                lineHeight = Math.Max(lineHeight, words[j].Rect.H);
                j++;
            }

            // The gap threshold is expressed in the same space the gap is measured in. A zero-height
            // line can only join its own run.
            var maxGapNorm = lineHeight > 0 ? GapFactor * lineHeight / aspect : double.PositiveInfinity;

            var runStart = i;
            var top = words[i].Rect.Y;
            var bottom = words[i].Rect.Y + words[i].Rect.H;
            for (var k = i + 1; k < j; k++)
            {
                var prev = words[k - 1].Rect;
                var cur = words[k].Rect;
                // Only positive gaps larger than the threshold split a run. Overlapping or
                // backwards-ordered words (a negative gap) always stay joined.
                if (cur.X - (prev.X + prev.W) > maxGapNorm)
                {
                    // The run closes at the previous word, and the current word opens a new run
                    // with its own vertical extent.
                    segments.Add(new Segment(runStart, k - 1, top, bottom));
                    runStart = k;
                    top = cur.Y;
                    bottom = cur.Y + cur.H;
                    continue;
                }

                top = Math.Min(top, cur.Y);
                bottom = Math.Max(bottom, cur.Y + cur.H);
            }

            // The last run of each line block is always emitted, so every word index belongs to
            // exactly one segment.
            segments.Add(new Segment(runStart, j - 1, top, bottom));
            i = j;
        }

        return new TextRunSelection(words, segments.ToArray(), aspect);
    }

    /// <summary>
    /// The highlight rectangles for a selection dragged from (<paramref name="ax"/>, <paramref name="ay"/>)
    /// to (<paramref name="bx"/>, <paramref name="by"/>), all normalized page space. The start point
    /// resolves to the closest word within the anchor tolerance; the end point resolves to the closest
    /// word at any distance. The result is one rectangle per display line in between — so a selection
    /// that runs past the end of a wrapped sentence's first line carries on along its second, exactly
    /// like mouse text selection — each clipped to the words it covers and inset vertically. Empty when
    /// the page has no text or the start point is not near any word.
    /// </summary>
    public IReadOnlyList<SearchNormRect> RunsFor(double ax, double ay, double bx, double by)
    {
        if (_segments.Length == 0)
            return Array.Empty<SearchNormRect>();

        // Only the start of the drag must be near text. A drag that starts in empty space selects
        // nothing, even when it ends on a word.
        if (!TryResolve(ax, ay, AnchorTolerance, out var anchor))
            return Array.Empty<SearchNormRect>();

        // The far end resolves without a tolerance; if it resolves to nothing, the selection collapses
        // to the anchor word.
        if (!TryResolve(bx, by, 0, out var focus))
            focus = anchor;

        // Word indices are in reading order, so ordering the two ends makes an upward or backward
        // drag select the same range.
        var first = Math.Min(anchor, focus);
        var last = Math.Max(anchor, focus);

        var results = new List<SearchNormRect>();
        foreach (var seg in _segments)
        {
            // A segment is skipped unless its index span overlaps [first, last].
            if (seg.Last < first || seg.First > last)
                continue;

            var lo = Math.Max(seg.First, first);
            var hi = Math.Min(seg.Last, last);

            // Clip horizontally to the words the selection covers. The whole line is used when only its
            // edge is involved: a middle line of a wrapped selection is selected end to end, which is
            // what mouse text selection does and what makes the highlight read as a contiguous reading
            // range on both ends.
            var minX = double.MaxValue;
            var maxX = double.MinValue;
            for (var k = lo; k <= hi; k++)
            {
                var r = _words[k].Rect;
                if (r.X < minX) minX = r.X;
                if (r.X + r.W > maxX) maxX = r.X + r.W;
            }

            // This also drops a run whose words all have zero width.
            if (maxX <= minX)
                continue;

            // Inset a touch above/below a line's words so consecutive lines read as distinct bands, and
            // widen the left and right edges by the same physical amount. Horizontal values are
            // fractions of the width, which differs from fractions of the height on any non-square page,
            // so the pad is divided by the page aspect to keep it isotropic.
            var padY = (seg.Bottom - seg.Top) * PadFactor;
            var padX = padY / _aspect;
            // Each edge is clamped to the page, and a band squashed to zero size by the clamping
            // is dropped by the check below.
            var top = Math.Clamp(seg.Top - padY, 0, 1);
            var bottom = Math.Clamp(seg.Bottom + padY, 0, 1);
            var left = Math.Clamp(minX - padX, 0, 1);
            var right = Math.Clamp(maxX + padX, 0, 1);

            if (right > left && bottom > top)
                results.Add(new SearchNormRect(left, top, right - left, bottom - top));
        }

        return results;
    }

    /// <summary>
    /// The index of the word whose rectangle is closest to the point, or <c>false</c> when the point is
    /// farther than <paramref name="tolerance"/> word heights from every word. A tolerance of zero or
    /// less accepts the closest word at any distance.
    ///
    /// Distance is measured in <em>device</em> space — the normalized page space is non-isotropic (x and
    /// y are normalized by different page dimensions), so an un-corrected delta would measure the same
    /// physical gap as different distances on either axis. Scaling dx by the page aspect recovers true
    /// isotropic distance. Tolerance is then relative to the resolved word's height, so page density
    /// doesn't change how close the pointer must be.
    /// </summary>
    private bool TryResolve(double nx, double ny, double tolerance, out int index)
    {
        index = -1;
        var best = double.MaxValue;
        for (var k = 0; k < _words.Count; k++)
        {
            var r = _words[k].Rect;
            // A point inside the rect gives 0 on both axes. Outside it, only the distance to the
            // nearest edge counts.
            var dx = Math.Max(0.0, Math.Max(r.X - nx, nx - (r.X + r.W))) * _aspect;
            var dy = Math.Max(0.0, Math.Max(r.Y - ny, ny - (r.Y + r.H)));
            var dist = Math.Sqrt((dx * dx) + (dy * dy));
            // The strict comparison makes ties go to the earliest word in reading order.
            if (dist < best)
            {
                best = dist;
                index = k;
            }
        }

        if (index < 0)
            return false;

        if (tolerance <= 0)
            return true;

        var wordHeight = _words[index].Rect.H;
        // A zero-height word uses 0.01 as its height, so the tolerance never collapses to zero and
        // a point exactly on the word is still accepted.
        return best <= tolerance * (wordHeight > 0 ? wordHeight : 0.01);
    }

    /// <summary>A display line: reading-order word indices and the vertical extent of the enclosing glyph rect.</summary>
    private readonly record struct Segment(int First, int Last, double Top, double Bottom);
}
