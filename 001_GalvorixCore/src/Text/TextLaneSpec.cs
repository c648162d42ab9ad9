using System.Globalization;
using System.Text;
using System.Text.Json;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Text;

/// <summary>
/// One text lane, in page points: x grows rightwards.
/// </summary>
public readonly record struct TextLane(double StartX, double EndX)
{
    public double StartX { get; init; } = StartX;
    public double EndX { get; init; } = EndX;

    public double Width => EndX - StartX;
}

/// <summary>
/// Where a text box's lines are laid: the lanes, the pitch between them, and the bottom of
/// line zero.
/// </summary>
public sealed class TextLaneSpec : IEquatable<TextLaneSpec>
{
    /// <summary>The narrowest lane a box can be.</summary>
    public const double MinLaneWidth = 24;

    /// <summary>The smallest pitch a spec resolves to.</summary>
    public const double MinPitch = 4;

    public const double DefaultRightMargin = 24;

    private readonly TextLane[] _lanes;

    /// <param name="pitch">Null = the resolver's font interline spacing.</param>
    /// <exception cref="ArgumentException"><paramref name="lanes"/> is empty.</exception>
    public TextLaneSpec(IEnumerable<TextLane> lanes, double? pitch, double firstBottomY)
    {
        // The caller's sequence is copied, so later changes to it do not reach this spec and the
        // instance stays immutable.
        _lanes = lanes.ToArray();
        if (_lanes.Length == 0) throw new ArgumentException("A lane spec needs at least one lane.", nameof(lanes));
        Pitch = pitch;
        FirstBottomY = firstBottomY;
    }

    /// <summary>A spec with a single lane.</summary>
    public TextLaneSpec(double startX, double endX, double? pitch, double firstBottomY)
        : this([new TextLane(startX, endX)], pitch, firstBottomY) { }

    /// <summary>The explicit lanes; lines past the last one use the last lane.</summary>
    public IReadOnlyList<TextLane> Lanes => _lanes;

    /// <summary>The distance between one line's baseline and the next's, or null for the
    /// font's own interline spacing.</summary>
    public double? Pitch { get; }

    /// <summary>The bottom edge of line zero; the other lines are spaced down from here.</summary>
    public double FirstBottomY { get; }

    /// <summary>The lane line <paramref name="index"/> is laid in: lines past the last lane
    /// use the last one, a negative index the first.</summary>
    public TextLane Lane(int index)
    {
        if (index < 0) return _lanes[0];
        return index < _lanes.Length ? _lanes[index] : _lanes[^1];
    }

    /// <summary>The pitch in points, whatever <see cref="Pitch"/> is, never below <see cref="MinPitch"/>.</summary>
    public double ResolvedPitch(TextFont font) => Math.Max(MinPitch, Pitch ?? font.Pitch);

    /// <summary>The bottom edge of line <paramref name="line"/>, in page points.</summary>
    public double BottomY(int line, double pitch) => FirstBottomY - line * pitch;

    public double MinX => _lanes.Min(l => l.StartX);
    public double MaxX => _lanes.Max(l => l.EndX);

    /// <summary>Whether every lane is the same.</summary>
    public bool IsUniform => _lanes.All(l => l == _lanes[0]);

    private TextLane[] Copy() => (TextLane[])_lanes.Clone();

    /// <summary>
    /// Grows <paramref name="lanes"/> with copies of the last lane until <paramref name="index"/>
    /// names a lane of its own; a negative or existing index leaves them as they are.
    /// </summary>
    private static TextLane[] Materialize(TextLane[] lanes, int index)
    {
        // Only an index past the end grows the array; a negative index returns it unchanged, so
        // callers must not index it with a negative value.
        if (index < lanes.Length || index < 0) return lanes;
        var grown = lanes.ToList();
        while (grown.Count <= index) grown.Add(grown[^1]);
        return grown.ToArray();
    }

    public TextLaneSpec WithLanes(IEnumerable<TextLane> lanes) => new(lanes, Pitch, FirstBottomY);
    public TextLaneSpec WithPitch(double? pitch) => new(_lanes, pitch, FirstBottomY);
    public TextLaneSpec WithFirstBottomY(double y) => new(_lanes, Pitch, y);

    /// <summary>
    /// Moves line <paramref name="index"/>'s left edge to <paramref name="x"/>, keeping the lane
    /// at least <see cref="MinLaneWidth"/> wide; the other lanes stay.
    /// </summary>
    public TextLaneSpec SetStart(int index, double x)
    {
        // Copy comes first because Materialize hands back its argument when no growth is needed,
        // and writing into _lanes would change this spec in place.
        index = Math.Max(0, index);
        var lanes = Materialize(Copy(), index);
        var l = lanes[index];
        // The start may go only as far right as EndX minus MinLaneWidth, so a lane from 0 to 100
        // asked to start at 90 starts at 76.
        lanes[index] = l with { StartX = Math.Min(x, l.EndX - MinLaneWidth) };
        return WithLanes(lanes);
    }

    // Moves one line's right edge, keeping the lane at least MinLaneWidth wide.
    public TextLaneSpec SetEnd(int index, double x)
    {
        index = Math.Max(0, index);
        var lanes = Materialize(Copy(), index);
        var l = lanes[index];
        lanes[index] = l with { EndX = Math.Max(x, l.StartX + MinLaneWidth) };
        return WithLanes(lanes);
    }

    /// <summary>Moves one edge of every lane from <paramref name="index"/> down by
    /// <paramref name="dx"/>, within the page; an end edge moves from <paramref name="shownEnd"/>
    /// when that is nearer than the lane's own end.</summary>
    public TextLaneSpec MoveEdge(LaneEdge edge, int index, double dx, double? shownEnd, RectD page)
    {
        if (!double.IsFinite(dx)) return this;
        // A negative index is treated as line zero, so the move covers every lane.
        int first = Math.Max(0, index);
        var lanes = Materialize(Copy(), first);
        bool isStart = edge == LaneEdge.Start;
        // For an end edge, a shown end left of the stored end becomes the base of the move: stored
        // end 300, shown end 250 and dx 10 give dx -40, so the lane ends at 260.
        if (!isStart && shownEnd is { } shown && first < lanes.Length)
            dx = Math.Min(lanes[first].EndX, shown) + dx - lanes[first].EndX;
        for (int i = first; i < lanes.Length; i++)
        {
            var lane = lanes[i];
            if (isStart)
            {
                // The page's left bound is applied before the width floor, so when the two
                // conflict the lane keeps MinLaneWidth even if its start ends up left of the page.
                double x = Math.Max(page.MinX, lane.StartX + dx);
                lane = lane with { StartX = Math.Min(x, lane.EndX - MinLaneWidth) };
            }
            else
            {
                double x = Math.Min(page.MaxX, lane.EndX + dx);
                lane = lane with { EndX = Math.Max(x, lane.StartX + MinLaneWidth) };
            }
            lanes[i] = lane;
        }
        return WithLanes(lanes);
    }

    /// <summary>Line zero's bottom sets the first bottom edge; any other line's bottom sets
    /// the pitch.</summary>
    public TextLaneSpec SetBottom(int index, double y)
    {
        if (index <= 0) return WithFirstBottomY(y);
        // The pitch is the drop from line zero shared evenly across index lines: FirstBottomY 700
        // with line 2 at 670 gives pitch 15, and it is never set below MinPitch.
        return WithPitch(Math.Max(MinPitch, (FirstBottomY - y) / index));
    }

    /// <summary>Moves one line: line zero moves the whole box, any other line changes the
    /// pitch by its vertical move.</summary>
    public TextLaneSpec MoveLine(int index, double dx, double dy, double pitch)
    {
        if (index <= 0) return Shift(dx, dy);
        // The line's current bottom depends on the pitch passed in, which may be the font's pitch
        // when Pitch is null; the dragged bottom then becomes an explicit pitch.
        return SetBottom(index, BottomY(index, pitch) + dy);
    }

    /// <summary>
    /// Replaces the lanes with one, from the leftmost start to the rightmost end (never
    /// narrower than <see cref="MinLaneWidth"/>), keeping the pitch.
    /// </summary>
    public TextLaneSpec AlignLinesLeft()
    {
        double left = _lanes.Min(l => l.StartX);
        // The left and right edges can come from different lanes, and the single resulting lane is
        // never narrower than MinLaneWidth.
        double right = Math.Max(_lanes.Max(l => l.EndX), left + MinLaneWidth);
        return WithLanes([new TextLane(left, right)]);
    }

    public TextLaneSpec Shift(double dx, double dy) =>
        new(_lanes.Select(l => new TextLane(l.StartX + dx, l.EndX + dx)), Pitch, FirstBottomY + dy);

    /// <summary>Keeps a moved box on the page. A resized box is clamped as by
    /// <see cref="Clamp"/>; otherwise each lane is pushed right of the left margin, its start
    /// kept room for <paramref name="minWidth"/> and its end pulled inside the right margin.</summary>
    public TextLaneSpec ClampForMove(RectD page, double minWidth, bool widthSet)
    {
        if (widthSet) return Clamp(page);
        double need = Math.Max(MinLaneWidth, double.IsFinite(minWidth) ? minWidth : 0);
        // A start past this point would leave less than the needed width before the right edge of
        // the page; a non-finite minWidth falls back to MinLaneWidth.
        double maxStart = Math.Max(page.MinX, page.MaxX - need);
        double minEnd = Math.Max(page.MinX + MinLaneWidth, page.MaxX - MinLaneWidth);
        var lanes = Copy();
        for (int i = 0; i < lanes.Length; i++)
        {
            var l = lanes[i];
            if (l.StartX < page.MinX)
            {
                // A lane that sticks out on the left is shifted as a whole, so it keeps its width
                // instead of getting narrower.
                double k = page.MinX - l.StartX;
                l = new TextLane(l.StartX + k, l.EndX + k);
            }
            double start = Math.Min(l.StartX, maxStart);
            // The end is pulled in to minEnd, but the lane never becomes narrower than
            // MinLaneWidth past its clamped start.
            lanes[i] = new TextLane(start, Math.Max(Math.Min(l.EndX, minEnd), start + MinLaneWidth));
        }
        return new TextLaneSpec(lanes, Pitch, Math.Min(Math.Max(FirstBottomY, page.MinY), page.MaxY));
    }

    public TextLaneSpec Clamp(RectD page)
    {
        // Each lane keeps its width, capped at the page's, and is moved inside the page.
        double widthCap = Math.Max(MinLaneWidth, page.Width);
        var lanes = Copy();
        for (int i = 0; i < lanes.Length; i++)
        {
            var l = lanes[i];
            // A width wider than the page is cut to the page width, and widthCap keeps
            // MinLaneWidth even on a page narrower than that.
            double width = Math.Min(Math.Max(l.Width, MinLaneWidth), widthCap);
            // The right bound is applied last, so a lane as wide as the page starts at page.MinX.
            double start = Math.Min(Math.Max(l.StartX, page.MinX), page.MaxX - width);
            lanes[i] = new TextLane(start, start + width);
        }
        return new TextLaneSpec(lanes, Pitch, Math.Min(Math.Max(FirstBottomY, page.MinY), page.MaxY));
    }

    /// <summary>A new box's start edge: clamped to <paramref name="lowerBound"/>, and never so
    /// far right that the lane would be narrower than <see cref="MinLaneWidth"/> or
    /// <paramref name="minWidth"/>.</summary>
    public static double StartXForClick(double x, double lowerBound, double end, double minWidth)
    {
        double min = Math.Max(MinLaneWidth, double.IsFinite(minWidth) ? minWidth : 0);
        return Math.Max(lowerBound, Math.Min(x, end - min));
    }

    /// <summary>A new, ordinary box: one lane from the clicked spot to the page's right
    /// margin, with the font's own pitch, clamped to the page.</summary>
    public static TextLaneSpec Plain(double clickX, double clickY, TextFont font, RectD page)
    {
        // On a page too narrow for the right margin, the lane still ends at least MinLaneWidth
        // past the page's left edge.
        double end = Math.Max(page.MinX + MinLaneWidth, page.MaxX - DefaultRightMargin);
        double start = StartXForClick(clickX, page.MinX, end, font.MinBoxWidth);
        // The click marks the top of line zero, so its bottom sits one font pitch below the click.
        var spec = new TextLaneSpec(start, end, null, clickY - font.Pitch);
        return spec.Clamp(page);
    }

    // ── persistence ──────────────────────────────────────────────────────

    /// <summary>The stored form: short keys, points rounded to 0.01pt, stable order, and
    /// invariant culture.</summary>
    public string Encode()
    {
        // Keys are written in a fixed order and every number goes through Num, so equal specs give
        // byte-equal strings.
        var sb = new StringBuilder("{\"firstBottomY\":").Append(Num(FirstBottomY)).Append(",\"lanes\":[");
        for (int i = 0; i < _lanes.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append('[').Append(Num(_lanes[i].StartX)).Append(',').Append(Num(_lanes[i].EndX)).Append(']');
        }
        sb.Append(']');
        // A null pitch is left out, not written as null, which keeps the string the same as before
        // for specs that use the font's pitch.
        if (Pitch is { } p) sb.Append(",\"pitch\":").Append(Num(p));
        return sb.Append(",\"v\":1}").ToString();
    }

    public static string Num(double value)
    {
        // Rounds to hundredths with halves away from zero, so 1.005 becomes 1.01 when the double
        // holds a value at or above that midpoint.
        double r = Math.Round(value * 100, MidpointRounding.AwayFromZero) / 100;
        if (r == 0) r = 0;   // no "-0" in a byte-compared store
        // The "R" format with invariant culture always writes a dot as the decimal mark and a form
        // that parses back to the same double.
        return r.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>Null for anything malformed, missing or truncated.</summary>
    public static TextLaneSpec? Decode(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Only version 1 is read, and a missing or non-integer "v" is rejected.
            if (!root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number
                || !v.TryGetInt64(out var version) || version != 1) return null;
            if (!root.TryGetProperty("lanes", out var lanes) || lanes.ValueKind != JsonValueKind.Array) return null;
            var list = new List<TextLane>();
            foreach (var lane in lanes.EnumerateArray())
            {
                // Each lane must be a pair of numbers; a single bad lane rejects the whole spec,
                // since no partial spec is returned.
                if (lane.ValueKind != JsonValueKind.Array || lane.GetArrayLength() != 2) return null;
                var a = lane[0]; var b = lane[1];
                if (a.ValueKind != JsonValueKind.Number || b.ValueKind != JsonValueKind.Number) return null;
                double start = a.GetDouble(), end = b.GetDouble();
                if (!double.IsFinite(start) || !double.IsFinite(end)) return null;
                list.Add(new TextLane(start, end));
            }
            if (list.Count == 0) return null;
            if (!root.TryGetProperty("firstBottomY", out var first) || first.ValueKind != JsonValueKind.Number) return null;
            double firstBottomY = first.GetDouble();
            if (!double.IsFinite(firstBottomY)) return null;
            double? pitch = null;
            if (root.TryGetProperty("pitch", out var p))
            {
                if (p.ValueKind == JsonValueKind.Number)
                {
                    double value = p.GetDouble();
                    // A pitch that is zero, negative or not finite is read as null, meaning the
                    // font's pitch, and does not reject the spec.
                    if (double.IsFinite(value) && value > 0) pitch = value;
                }
                else if (p.ValueKind != JsonValueKind.Null) return null;
            }
            return new TextLaneSpec(list, pitch, firstBottomY);
        }
        catch (Exception e) when (e is JsonException or FormatException) { return null; }
    }

    /// <summary>
    /// Pitch equality uses nullable ==, so null is equal only to null.
    /// </summary>
    public bool Equals(TextLaneSpec? other) => other is not null
        && Pitch == other.Pitch && FirstBottomY.Equals(other.FirstBottomY)
        && _lanes.AsSpan().SequenceEqual(other._lanes);

    public override bool Equals(object? obj) => Equals(obj as TextLaneSpec);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(FirstBottomY);
        hash.Add(Pitch);
        foreach (var l in _lanes) hash.Add(l);
        return hash.ToHashCode();
    }

    public override string ToString() => Encode();
}
