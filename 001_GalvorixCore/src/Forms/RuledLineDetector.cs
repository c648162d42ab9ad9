using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Forms;

/// <summary>
/// A horizontal rule drawn on a page: its height, and its horizontal extent. Coordinates are PDF
/// user space — y up from the page bottom, x from the page's left edge — in page units.
/// </summary>
public readonly record struct RuledLine(double Y, double StartX, double EndX)
{
    /// <summary>
    /// Negative if EndX is below StartX.
    /// </summary>
    public double Width => EndX - StartX;

    /// <summary>
    /// Whether a click aimed at x would find this rule, allowing <paramref name="tolerance"/> units
    /// beyond either end.
    /// </summary>
    public bool Spans(double x, double tolerance = 6d) => x >= StartX - tolerance && x <= EndX + tolerance;

    /// <summary>Whether the two rules cover a common horizontal range.</summary>
    public bool Overlaps(RuledLine other) =>
        Math.Min(EndX, other.EndX) - Math.Max(StartX, other.StartX) > 0;
}

/// <summary>
/// Finds the horizontal lane a click sits above when the page carries no fillable form field
/// there: a blank drawn as an underline, found in a greyscale raster of the page, so that a click
/// just above the underline writes onto it.
/// </summary>
public static class RuledLineDetector
{
    /// <summary>
    /// Pixels per point the raster is analysed at.
    /// </summary>
    public const double Scale = 2d;

    /// <summary>
    /// Shortest run, in PDF units, that counts as a rule.
    /// </summary>
    public const double MinLength = 36d;

    /// <summary>
    /// Thickest a rule may be, in PDF units, so a text glyph or a filled block never becomes a rule.
    /// </summary>
    public const double MaxThickness = 4d;

    /// <summary>
    /// Pixels at or below this value are ink.
    /// </summary>
    public const byte DarkThreshold = 150;

    /// <summary>
    /// Widest run of consecutive non-ink pixels a rule survives, in PDF units, so a stroke broken
    /// by anti-aliasing or a crossing letter still reads as one run.
    /// </summary>
    public const double GapTolerance = 2.5d;

    /// <summary>
    /// Distance between a ruled line and the baseline of the text written on it.
    /// </summary>
    public const double RuleGap = 1.5;

    /// <summary>
    /// The horizontal rules <paramref name="grey"/> shows, topmost first. A rule is a stack of
    /// long dark runs, no thicker than <see cref="MaxThickness"/>, with little ink directly above
    /// and below it.
    /// <para/>
    /// Cancellation is checked every 64 rows.
    /// </summary>
    public static IReadOnlyList<RuledLine> Lines(GreyBitmap grey, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(grey);

        byte[] pixels = grey.Data;
        int width = grey.Width;
        int height = grey.Height;
        RectD box = grey.Box;
        // At 2 pixels per point: a 72-pixel minimum run, 5-pixel gap allowance and 8-row thickness
        // limit.
        int minRun = (int)(MinLength * Scale);
        int maxGap = (int)(GapTolerance * Scale);
        int maxRows = (int)(MaxThickness * Scale);

        var open = new List<Open>();
        var done = new List<RuledLine>();

        void Close(Open rule)
        {
            // A stack taller than the thickness limit is a filled shape or text, not a rule.
            if (rule.LastRow - rule.TopRow + 1 > maxRows)
            {
                return;
            }

            // A faint row right against the rule, lit across at least half its span, counts as
            // its anti-aliased edge; beyond that, the two rows on either side must be nearly
            // free of ink.
            int span = Math.Max(1, rule.X1 - rule.X0 + 1);
            bool IsEdge(int row)
            {
                if (row < 0 || row >= height)
                {
                    return false;
                }

                int lit = 0;
                int offset = row * width;
                for (int x = rule.X0; x <= rule.X1; x++)
                {
                    // Any pixel at least 16 levels off white counts toward an anti-aliased edge, a
                    // far lower bar than ink.
                    if (255 - pixels[offset + x] >= 16)
                    {
                        lit++;
                    }
                }

                return lit * 2 >= span;
            }

            // Absorbing an edge row keeps its faint pixels from being judged as ink beside the
            // rule.
            int top = IsEdge(rule.TopRow - 1) ? rule.TopRow - 1 : rule.TopRow;
            int bottom = IsEdge(rule.LastRow + 1) ? rule.LastRow + 1 : rule.LastRow;

            // A rule 300 pixels wide tolerates up to 25 ink pixels in each neighbouring row.
            int clear = span / 12;
            foreach (int row in new[] { top - 2, top - 1, bottom + 1, bottom + 2 })
            {
                if (row < 0 || row >= height)
                {
                    continue;
                }

                int present = 0;
                int offset = row * width;
                for (int x = rule.X0; x <= rule.X1; x++)
                {
                    if (pixels[offset + x] <= DarkThreshold)
                    {
                        present++;
                    }
                }

                if (present > clear)
                {
                    // Ink right above or below is text, not a rule.
                    return;
                }
            }

            // Rows count down from the raster's top, so Y is the rule's top edge in user space.
            done.Add(new RuledLine(Y: box.MaxY - rule.TopRow / Scale,
                                   StartX: box.MinX + rule.X0 / Scale,
                                   EndX: box.MinX + (rule.X1 + 1) / Scale));
        }

        var runs = new List<Run>();
        var extended = new List<Open>();
        var claimed = new HashSet<int>();

        for (int row = 0; row < height; row++)
        {
            // Checked every 64th row to keep the token poll out of the per-pixel work.
            if ((row & 63) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            runs.Clear();
            bool inRun = false;
            Run current = default;
            int gap = 0;
            int rowOffset = row * width;

            for (int x = 0; x < width; x++)
            {
                if (pixels[rowOffset + x] <= DarkThreshold)
                {
                    if (!inRun)
                    {
                        current = new Run { X0 = x, X1 = x };
                        inRun = true;
                    }
                    else
                    {
                        current.X1 = x;
                    }

                    gap = 0;
                    continue;
                }

                if (!inRun)
                {
                    continue;
                }

                // A run ends only after more than maxGap consecutive light pixels; trailing gap
                // pixels are not added to its extent.
                if (++gap <= maxGap)
                {
                    continue;
                }

                inRun = false;
                gap = 0;
                if (current.X1 - current.X0 + 1 >= minRun)
                {
                    runs.Add(current);
                }
            }

            // A run reaching the right edge never sees a closing gap, so it is finished here.
            if (inRun && current.X1 - current.X0 + 1 >= minRun)
            {
                runs.Add(current);
            }

            extended.Clear();
            claimed.Clear();

            foreach (Run run in runs)
            {
                bool merged = false;

                for (int i = 0; i < open.Count; i++)
                {
                    Open rule = open[i];
                    // Each open rule may take at most one run per row, and only one that touched
                    // the row directly above.
                    if (claimed.Contains(i) || rule.LastRow != row - 1)
                    {
                        continue;
                    }

                    // Overlap spanning most of the narrower of the two is one line; anything less
                    // is an unrelated stroke directly underneath.
                    int overlap = Math.Min(run.X1, rule.X1) - Math.Max(run.X0, rule.X0) + 1;
                    int narrow = Math.Min(run.X1 - run.X0, rule.X1 - rule.X0) + 1;
                    if (overlap <= 0 || overlap < narrow * 0.8)
                    {
                        continue;
                    }

                    rule.X0 = Math.Min(rule.X0, run.X0);
                    rule.X1 = Math.Max(rule.X1, run.X1);
                    rule.LastRow = row;
                    extended.Add(rule);
                    claimed.Add(i);
                    merged = true;
                    break;
                }

                if (!merged)
                {
                    extended.Add(new Open { X0 = run.X0, X1 = run.X1, TopRow = row, LastRow = row });
                }
            }

            // Rules not continued this row are complete and are judged now.
            for (int i = 0; i < open.Count; i++)
            {
                if (!claimed.Contains(i))
                {
                    Close(open[i]);
                }
            }

            // `open` keeps its capacity across rows; swapping rather than reassigning stops the
            // scan reallocating its working list on every row.
            (open, extended) = (extended, open);
        }

        // Rules still open at the bottom row are judged as well.
        foreach (Open rule in open)
        {
            Close(rule);
        }

        return done.OrderByDescending(rule => rule.Y).ToList();
    }

    /// <summary>
    /// The lane a click at <paramref name="x"/>/<paramref name="y"/> should land on, and whether
    /// a rule was the thing underneath that decided it. <paramref name="lines"/> must come from
    /// <see cref="Lines"/> restricted to the page under the pointer — this makes no distinction
    /// between pages.
    /// <para/>
    /// <see cref="TextLaneSpec.Plain"/> when no rule qualifies. Otherwise the first lane runs from
    /// the click to the rule's end with its baseline just above the rule, and the second follows
    /// the next rule below, or the same rule again when there is none.
    /// </summary>
    public static (TextLaneSpec Spec, bool RuledLine) Spec(double x, double y, TextFont font,
        RectD pageBounds, IReadOnlyList<RuledLine> lines)
    {
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(lines);

        double pitch = font.Pitch;

        // A rule answers only when the click is just above it or a little below; the highest
        // such rule wins.
        RuledLine? owner = null;
        foreach (RuledLine line in lines)
        {
            // Accepts rules from 3 units above the click down to 1.75 times the font's pitch below
            // it.
            if (!line.Spans(x) || line.Y > y + 3d || line.Y < y - pitch * 1.75d)
            {
                continue;
            }
            if (owner is null || owner.Value.Y < line.Y)
            {
                owner = line;
            }
        }

        if (owner is not RuledLine under)
        {
            return (TextLaneSpec.Plain(x, y, font, pageBounds), RuledLine: false);
        }

        // The lane starts at the click, bounded by the rule's ends and the font's minimum box
        // width.
        var lane = new TextLane(TextLaneSpec.StartXForClick(x, under.StartX, under.EndX, font.MinBoxWidth),
                                under.EndX);

        // The nearest overlapping rule between half a line and three lines below carries the
        // continuation lane.
        RuledLine? ownerBelow = null;
        foreach (RuledLine line in lines)
        {
            // With a pitch of 12, the rule below must lie between 6 and 36 units under this one.
            if (line.Y >= under.Y - pitch * 0.5 || line.Y < under.Y - pitch * 3
                || !line.Overlaps(under))
            {
                continue;
            }
            if (ownerBelow is null || ownerBelow.Value.Y < line.Y)
            {
                ownerBelow = line;
            }
        }
        var lanes = new List<TextLane> { lane };
        double? baselineOffset = null;
        if (ownerBelow is RuledLine below)
        {
            lanes.Add(new TextLane(below.StartX, below.EndX));
            // The distance between the two rules becomes the line spacing of the continuation.
            baselineOffset = under.Y - below.Y;
        }
        else
        {
            lanes.Add(new TextLane(under.StartX, under.EndX));
        }
        // The baseline sits RuleGap above the rule so writing does not touch the stroke.
        var spec = new TextLaneSpec(lanes, baselineOffset, under.Y + RuleGap);
        return (spec.Clamp(pageBounds), RuledLine: true);
    }

    private struct Run
    {
        public int X0;
        public int X1;
    }

    // Mutable on purpose, and never escaping this scan.
    private struct Open
    {
        public int X0;
        public int X1;
        public int TopRow;
        public int LastRow;
    }
}
