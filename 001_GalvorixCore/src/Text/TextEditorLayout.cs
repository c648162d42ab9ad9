/*
 * Lays out editor text across lanes and answers caret and hit-test queries against that layout.
 * The constructor computes pitch, band count, fragments and laid-out lines once. It also stores a
 * per-UTF-16 advance array that the x-position and hit-test methods sum over. Caret and IndexAt
 * are inverses built on the same fragment rules. Vertical, LineRange and the box methods all go
 * through CaretBand. A fragment's character range maps to a band, and the last fragment is taken
 * as the lowest text band.
 */
namespace Galvorix.Core.Text;

public sealed class TextEditorLayout
{
    readonly string _text;
    readonly double[] _advance;
    /// <summary>
    /// Holds the first laid-out line found for each band; TryAdd keeps the earliest one when a band
    /// has several.
    /// </summary>
    readonly Dictionary<int, LaidOutLine> _lineOnBand;
    /// <summary>
    /// Passed to AlignEnd so that bands without text still get an aligned caret position.
    /// </summary>
    readonly double? _blockEnd;

    public TextEditorLayout(string text, TextFont font, TextLaneSpec lanes,
        Geometry.RectD page, TextBoxAlignment alignment, bool widthSet)
    {
        _text = text;
        Font = font;
        Lanes = lanes;
        Page = page;
        Alignment = alignment;
        WidthSet = widthSet;
        Pitch = lanes.ResolvedPitch(font);
        BandCount = LaneTextLayout.BandCount(lanes, Pitch, page);
        Fragments = LaneTextLayout.Fragments(text, font, lanes, page);
        Lines = LaneTextLayout.Layout(text, font, lanes, page, alignment, widthSet);
        _lineOnBand = new Dictionary<int, LaidOutLine>();
        foreach (var l in Lines) _lineOnBand.TryAdd(l.Band, l);
        _blockEnd = TextBoxAlignmentLayout.BlockEnd(
            Lines.Select(l => (l.Band, l.Advance)).ToList(), lanes);
        // Each glyph's advance is stored at its first UTF-16 index. The low-surrogate slot stays
        // 0, so summing over a range counts each pair once.
        _advance = new double[text.Length];
        var at = 0;
        foreach (var glyph in font.Shape(text))
        {
            _advance[at] = glyph.Advance;
            at += glyph.Text.Length;
        }
    }

    public string Text => _text;

    public TextFont Font { get; }

    public TextLaneSpec Lanes { get; }

    public Geometry.RectD Page { get; }

    public TextBoxAlignment Alignment { get; }

    public bool WidthSet { get; }

    public double Pitch { get; }

    public int BandCount { get; }

    public IReadOnlyList<LineFragment> Fragments { get; }

    public IReadOnlyList<LaidOutLine> Lines { get; }

    public double BandBottom(int band) => Lanes.BottomY(band, Pitch);

    public double Baseline(int band) => BandBottom(band) + Font.BaselineInset;

    /// <summary>
    /// Counts the bands up to the last laid-out line, with a minimum of 1 for empty text.
    /// </summary>
    public int LineCount => Math.Max(1, Lines.Count == 0
        ? 1 : Lines.Max(l => l.Band) + 1);

    public double LineX(int band)
    {
        // A band without a laid-out line places the caret where alignment would put text in that
        // lane.
        if (_lineOnBand.TryGetValue(band, out var line)) return line.StartX;
        var start = Lanes.Lane(band).StartX;
        return TextBoxAlignmentLayout.CaretX(
            Alignment, start, TextBoxAlignmentLayout.AlignEnd(
                band, Lanes, _blockEnd, WidthSet));
    }

    double XWithin(LineFragment f, int index)
    {
        var x = LineX(f.Band);
        // Sums advances from the start of the fragment up to the index, stopping at the fragment's
        // end.
        for (var i = f.CharStart; i < Math.Min(index, f.CharEnd); i++)
            x += _advance[i];
        return x;
    }

    public (int Band, double X) Caret(int index)
    {
        index = Math.Clamp(index, 0, _text.Length);
        if (Fragments.Count == 0) return (0, LineX(0));
        // A caret at the end of text that ends with a newline belongs on the band after the last
        // fragment, capped at the final band.
        if (index == _text.Length && _text.EndsWith('\n'))
        {
            var band = Math.Min(BandCount - 1, Fragments[^1].Band + 1);
            return (band, LineX(band));
        }
        for (var i = 0; i < Fragments.Count; i++)
        {
            var f = Fragments[i];
            var last = i == Fragments.Count - 1;
            if (index < f.CharStart) continue;
            // An index equal to a fragment's end stays there only at a hard break or on the last
            // fragment. Take a soft wrap at 5 with fragments [0,5) and [5,9): index 5 skips the
            // first fragment and lands at the start of the second line.
            if (index < f.CharEnd || index == f.CharEnd && (f.HardBreak || last))
                return (f.Band, XWithin(f, index));
        }
        // Reached only when no fragment claims the index; the caret is placed at the end of the
        // last fragment.
        var tail = Fragments[^1];
        return (tail.Band, XWithin(tail, tail.CharEnd));
    }

    public int CaretBand(int index) => Caret(index).Band;

    /// <summary>
    /// Shows lines at least down to the caret's band, so a caret on a new empty line still gets a
    /// box, but never more than BandCount.
    /// </summary>
    public int VisibleLineCount(int caretIndex) =>
        Math.Min(BandCount, Math.Max(LineCount, CaretBand(caretIndex) + 1));

    public LineFragment? FragmentOn(int band)
    {
        foreach (var f in Fragments)
            if (f.Band == band) return f;
        return null;
    }

    public int IndexAt(double x, double y)
    {
        if (_text.Length == 0 || Fragments.Count == 0) return 0;
        var top = Lanes.FirstBottomY + Pitch;
        // Bands count downward from the top edge of band 0. With FirstBottomY 100 and Pitch 20,
        // top is 120, so y 95 gives floor(25 / 20) = band 1.
        var band = (int)Math.Floor((top - y) / Pitch);
        band = Math.Clamp(band, 0,
            Math.Max(Fragments[^1].Band, CaretBand(_text.Length)));
        var fragment = FragmentOn(band);
        if (fragment is not { } f)
        {
            // A band below every fragment maps to the end of the text; a gap band maps to the end
            // of the nearest earlier fragment.
            if (band > Fragments[^1].Band) return _text.Length;
            return Fragments.LastOrDefault(fr => fr.Band < band).CharEnd;
        }
        return NearestBoundary(f, x);
    }

    int NearestBoundary(LineFragment f, double x)
    {
        var cursor = LineX(f.Band);
        // Returns the index before the first glyph whose midpoint lies right of x. With advances
        // 10 and 10 from x 0, x 4 gives the fragment start and x 12 gives the next index.
        if (x <= cursor) return f.CharStart;
        for (var i = f.CharStart; i < f.CharEnd; i++)
        {
            // A fragment that begins on a low surrogate skips it. A pair whose halves fall in the
            // same fragment advances as one step.
            if (char.IsLowSurrogate(_text[i])) continue;
            var advance = _advance[i];
            var units = char.IsHighSurrogate(_text[i]) && i + 1 < f.CharEnd ? 2 : 1;
            if (x < cursor + advance / 2) return i;
            cursor += advance;
            if (units == 2) i++;
        }
        var end = f.CharEnd;
        // At a soft wrap, the caret steps back before a trailing space. Otherwise the fragment end
        // would map through Caret onto the next line.
        if (!f.HardBreak && end < _text.Length && end > f.CharStart
            && _text[end - 1] == ' ') end--;
        return end;
    }

    public IReadOnlyList<(int Band, double X0, double X1)> SelectionSpans(int start, int end)
    {
        var spans = new List<(int Band, double X0, double X1)>();
        if (end <= start) return spans;
        foreach (var f in Fragments)
        {
            var a = Math.Max(start, f.CharStart);
            var b = Math.Min(end, f.CharEnd);
            // An empty overlap is kept only where the selection crosses a hard break. The span is
            // then widened by a quarter of the font size to show the newline as selected.
            var continues = f.HardBreak && start <= f.CharEnd && end > f.CharEnd;
            if (a > b || a == b && !continues) continue;
            var x0 = XWithin(f, a);
            var x1 = XWithin(f, b);
            if (continues) x1 += Font.Size * 0.25;
            spans.Add((f.Band, x0, x1));
        }
        return spans;
    }

    public (int Start, int End) LineRange(int index)
    {
        var band = CaretBand(index);
        if (FragmentOn(band) is not { } f) return (index, index);
        var last = f.CharEnd;
        // Trailing spaces at a soft wrap are left out of the line range; hard-broken lines and the
        // final line keep theirs.
        if (!f.HardBreak && last < _text.Length)
        {
            while (last > f.CharStart && _text[last - 1] == ' ') last--;
        }
        return (f.CharStart, last);
    }

    public int Vertical(int index, double x, int direction)
    {
        // Moves one band per call whatever the magnitude of direction. Moving past the top returns
        // 0 and past the bottom returns the text end; otherwise it hit-tests x on the target
        // band's baseline.
        var target = CaretBand(index) + Math.Sign(direction);
        var last = Fragments.Count == 0 ? 0 : Fragments[^1].Band;
        var bottom = Math.Max(last, CaretBand(_text.Length));
        if (target < 0) return 0;
        if (target > bottom) return _text.Length;
        return IndexAt(x, Baseline(target));
    }

    public IReadOnlyList<EditorLineBox> LineBoxes(
        int caretIndex, double gapPage, double? ghostEndX = null, int? ghostBand = null)
        => Boxes(caretIndex, gapPage, WidthSet, ghostEndX, ghostBand);

    List<EditorLineBox> Boxes(
        int caretIndex, double gapPage, bool widthIsSet,
        double? ghostEndX, int? ghostBand)
    {
        // Builds one box per visible band; a band without text gets a zero-width text span at its
        // caret position.
        var visible = VisibleLineCount(caretIndex);
        var lineHeight = TextFont.Ceil(Font.Ascender) + TextFont.Ceil(-Font.Descender);
        var boxes = new List<EditorLineBox>(visible);
        for (var band = 0; band < visible; band++)
        {
            var lane = Lanes.Lane(band);
            var startX = LineX(band);
            var endX = _lineOnBand.TryGetValue(band, out var line)
                ? line.StartX + line.Width : startX;
            // A ghost suffix on its band can push the text end past the real text.
            if (ghostEndX is { } g && ghostBand == band) endX = Math.Max(endX, g);
            // Fixed-width boxes reach the lane end; otherwise BoxEnd sizes the box from the text
            // end, the minimum box width and the gap.
            var edgeX = widthIsSet
                ? lane.EndX
                : TextFrameGeometry.BoxEnd(lane.EndX, endX,
                    lane.StartX, Font.MinBoxWidth, gapPage);
            boxes.Add(new EditorLineBox(
                band, lane, BandBottom(band), endX, edgeX, lineHeight, startX));
        }
        return boxes;
    }

    public bool HasGrown(int caretIndex, double gapPage)
    {
        // Measures as if the width were unset and with no ghost, so growth reflects the text
        // alone. More than one visible line counts as grown.
        var boxes = Boxes(caretIndex, gapPage, false, null, null);
        return boxes.Count > 1 || boxes.Any(b =>
            TextFrameGeometry.HasGrown(b.Lane.StartX,
                b.Lane.StartX + (b.TextEndX - b.TextStartX),
                Font.MinBoxWidth, gapPage));
    }
}
