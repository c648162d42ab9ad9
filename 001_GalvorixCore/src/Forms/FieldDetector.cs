#nullable enable

using System.Globalization;
using System.Text;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Forms;

/// <summary>
/// Finds blank lines left in a page and reads the words each one rides on or
/// sits beside. Works on a <see cref="GreyBitmap"/> of the rendered page and
/// its <see cref="ITextLayer"/>.
///
/// CONVENTIONS: every rectangle is PDF user space (x right, y up, bottom-left
/// origin); every point and size is in PDF units. Conversion between the grey
/// index space (x right, y down) and user space goes through the bitmap.
/// </summary>
public static class FieldDetector
{
    // ----- reading the blanks ------------------------------------------------

    /// <summary>How narrow a blank a <see cref="Blanks"/> call admits.</summary>
    public const double MinWidth = 36.0;

    // ----- line-finding -------------------------------------------------------

    /// <summary>The thickest a rule may be, in points, and still carry a blank.</summary>
    public const double MaxRuleThickness = 2.5;

    public const double LabelBand = 7.0;

    // ----- caption beside the blank ------------------------------------------

    public const double LabelReach = 14.0;

    public const double WordGap = 2.0;

    /// <summary>The room kept between printed writing and a blank beside it.</summary>
    public const double LabelPadding = 4.0;

    // ----- dot-leaders --------------------------------------------------------

    public const double StrokeMinLength = 6.0;

    /// <summary>How wide a dark band at a divider's end must be to count as a fill.</summary>
    public const double DividerFoot = 10.0;

    /// <summary>
    /// The band inside a rule's first and last 3 pt where a crossing divider
    /// counts as sitting at the rule's end rather than in its middle.
    /// </summary>
    public const double EndZone = 3.0;

    public const double EndReach = 6.0;

    /// <summary>
    /// The largest gap in points between a ruled line's end and another rule on
    /// the same height past it that makes the two parts of one table.
    /// </summary>
    public const double TableGap = 16.0;

    /// <summary>The shortest a blank's type-in area is when a ceiling is found above it.</summary>
    public const double MinHeight = 14.0;

    // ----- height -------------------------------------------------------------

    /// <summary>The tallest a blank's type-in area</summary>
    public const double MaxHeight = 28.0;

    /// <summary>The height of a type-in area with nothing found above it.</summary>
    public const double DefaultHeight = 22.0;

    /// <summary>How far above a line ink is looked for that caps the type-in area.</summary>
    public const double CeilingSearch = 40.0;

    /// <summary>How close the type-in area's top sits to the ink above it.</summary>
    public const double CeilingGap = 3.0;

    /// <summary>
    /// When more than this share of the band just above a blank is dark ink,
    /// the blank is printed over, not writing room.
    /// </summary>
    public const double PrintedShare = 0.01;

    /// <summary>How far from a blank its caption is looked for.</summary>
    public const double CaptionReach = 14.0;

    /// <summary>The longest name, in text elements, a label gives a field.</summary>
    public const int MaxNameLength = 40;

    /// <summary>
    /// Whether a page's viewing rotation is one the scan runs on — true only
    /// for an upright page.
    /// </summary>
    /// <param name="rotate">A page's viewing rotation, PDF's `Rotate` attribute — any multiple of 90, either sign.</param>
    public static bool ScansRotation(int rotate) => ((rotate % 360) + 360) % 360 == 0;

    // ----- the whole job ------------------------------------------------------

    /// <summary>
    /// Every blank line on a grey page that no occupied area overlaps, in
    /// reading order, each with the name claimed for its label (or its caption
    /// where no label stands beside it).
    /// </summary>
    public static IReadOnlyList<FieldProposal> Detect(
        GreyBitmap grey, ITextLayer text, IReadOnlyList<RectD> occupied,
        FieldNames names, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(grey);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(occupied);
        ArgumentNullException.ThrowIfNull(names);

        IReadOnlyList<RectD> blanks = ReadingOrder(Scan(grey, text, cancellationToken).Blanks);
        List<FieldProposal> fields = new();
        foreach (RectD rect in blanks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An occupied area blocks a blank only on more than 1 pt of overlap each way, by
            // Overlaps' rule.
            if (occupied.Any(o => Overlaps(o, rect)))
            {
                // already covered by a type-in area or a stamped drawing
            }
            else
            {
                // The nearest blank left of this one on the same row bounds
                // how far left its label is read.
                double? reach = null;
                foreach (RectD candidate in blanks)
                {
                    // The 2 pt matches the row tolerance ReadingOrder uses, so only blanks on the
                    // same reading row limit the label.
                    if (Math.Abs(candidate.MinY - rect.MinY) <= 2.0 && candidate.MaxX <= rect.MinX)
                    {
                        reach = reach is { } value ? Math.Max(value, candidate.MaxX) : candidate.MaxX;
                    }
                }
                string? label = Label(rect, reach, grey.Box, text);
                if (label is null && Caption(rect, blanks, text) is { } caption)
                {
                    label = CleanedLabel(caption.Text);
                }
                // A null label still goes to Claim, which then picks a name without one.
                fields.Add(new FieldProposal(rect, names.Claim(label)));
            }
        }
        return fields;
    }

    /// <summary>
    /// <see cref="Detect(GreyBitmap,ITextLayer,IReadOnlyList{RectD},FieldNames,CancellationToken)"/> with the names a document already uses as the ones the
    /// proposals must avoid.
    /// </summary>
    public static IReadOnlyList<FieldProposal> Detect(
        GreyBitmap grey, ITextLayer text, IReadOnlyList<RectD> occupied,
        IEnumerable<string> takenNames, CancellationToken cancellationToken = default)
        => Detect(grey, text, occupied, new FieldNames(takenNames), cancellationToken);

    // ----- the whole document -------------------------------------------------

    /// <summary>
    /// Reads every page of a document in order and reports the pages that have
    /// blanks, all named from one set so no two fields share a name, nor one
    /// the document already uses. A page <paramref name="page"/> hands back
    /// <see langword="null"/> for is skipped.
    /// </summary>
    public static IReadOnlyList<FieldProposalPage> DetectDocument(
        int pageCount, Func<int, FieldScanPage?> page,
        IEnumerable<string> takenNames,
        IProgress<FieldScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(takenNames);

        // One FieldNames is shared across every page, so names claimed on earlier pages are kept
        // off later ones.
        FieldNames names = new(takenNames);
        List<FieldProposalPage> result = new();
        for (int index = 0; index < pageCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FieldScanPage? data = page(index);
            if (data is not null)
            {
                IReadOnlyList<FieldProposal> fields = Detect(
                    data.Grey, data.Text, data.Occupied, names, cancellationToken
                );
                if (fields.Count > 0)
                {
                    result.Add(new FieldProposalPage(index, fields));
                }
            }
            // Progress is reported for every index, skipped pages included, so it always reaches
            // pageCount.
            progress?.Report(new FieldScanProgress(index + 1, pageCount));
        }
        return result;
    }

    /// <summary>
    /// The pages' proposals flattened to one entry per field: the page index,
    /// the type-in area and the name.
    /// </summary>
    public static IReadOnlyList<(int PageIndex, RectD Rect, string Name)> ToBatch(
        this IEnumerable<FieldProposalPage> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        return pages.SelectMany(p => p.Fields.Select(f => (p.PageIndex, f.Rect, f.Name))).ToList();
    }

    private static readonly char[] NewLines = { '\n', '\r', '\v', '\f', '\u0085', '\u2028', '\u2029' };

    private static readonly char[] Whitespaces = BuildWhitespaces();

    /// <summary>
    /// Trimming drops list punctuation and every space-separator along with tab, so "Name: *"
    /// becomes "Name".
    /// </summary>
    private static readonly char[] TrimSet = ":;,-*#()[] ".ToCharArray().Concat(Whitespaces).Distinct().ToArray();

    // ----- which stamps leave a blank line alone -----------------------------

    /// <summary>
    /// Whether one of a page's own annotations occupies the room a blank line
    /// left, so no field is proposed there. A text box's border square, links
    /// and popups never do; an unclassified mark always does; an open shape
    /// never does; a closed shape does only when filled; any other shape does.
    /// </summary>
    public static bool IsOccupying(string subtype, string? shapeKind, bool shapeFilled, bool textBorderSquare = false)
    {
        if (textBorderSquare)
        {
            return false;
        }

        // A link and its popups are invisible at printing.
        if (subtype is "Link" or "Popup")
        {
            return false;
        }

        // A mark the classifier could not read still drew something.
        if (shapeKind is null)
        {
            return true;
        }

        bool closed = shapeKind is "rectangle" or "square" or "circle" or "oval" or "star";
        bool open = shapeKind is "line" or "arrow";

        if (!closed && !open)
        {
            return true;
        }

        return closed && shapeFilled;
    }

    // ----- line-finding -------------------------------------------------------

    /// <summary>
    /// One pass over a page: the ruled lines found, those that are dot-leaders,
    /// and the blanks the remaining lines leave.
    /// </summary>
    public static FieldScan Scan(
        GreyBitmap grey, ITextLayer text, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(grey);
        ArgumentNullException.ThrowIfNull(text);
        IReadOnlyList<RuledLine> rules = RuledLineDetector.Lines(grey, cancellationToken);

        // A dot-leader reads as a line to the grey threshold, but it is no
        // place to write.
        List<RuledLine> leaders = rules.Where(r => IsDotLeader(r, text)).ToList();
        List<RuledLine> rulesMinusLeaders = rules.Where(r => !leaders.Contains(r)).ToList();

        return new FieldScan(rules, leaders, Blanks(grey, rulesMinusLeaders, cancellationToken));
    }

    /// <summary>
    /// Whether a rule is a dot-leader: the text over it is mostly dots and is
    /// followed by a page number, in digits or roman numerals.
    /// </summary>
    public static bool IsDotLeader(RuledLine rule, ITextLayer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The box starts 6 pt below the rule, is 20 pt tall, and reaches 30 pt past the rule's end
        // so the page number printed after the leader falls inside it.
        string beside = TextLayerQueries.TextIn(
            text, new RectD(rule.StartX, rule.Y - 6.0, rule.Width + 30.0, 20.0));
        int first = -1;
        int last = -1;
        for (int i = 0; i < beside.Length; i++)
        {
            if (IsDot(beside[i]))
            {
                if (first < 0)
                {
                    first = i;
                }
                last = i;
            }
        }

        if (first < 0)
        {
            return false;
        }
        int dots = 0;
        int other = 0;
        for (int i = first; i <= last; i++)
        {
            if (char.IsWhiteSpace(beside[i]))
            {
                continue;
            }
            if (IsDot(beside[i]))
            {
                dots++;
            }
            else
            {
                other++;
            }
        }
        // At least five dots are needed, and other characters may number at most one in five of
        // them, with a floor of one. Twenty dots allow four others, while six dots allow only one.
        if (dots < 5 || other > Math.Max(1, dots / 5))
        {
            return false;
        }

        // Only the first word after the last dot is tested, so "..... 12 Notes" still counts as a
        // leader to page 12.
        string following = beside.Substring(last + 1).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return following.Length > 0
            && following.All(c => char.IsNumber(c) || "ivxlcdmIVXLCDM".Contains(c));
    }

    private static bool IsDot(char c) => c is '.' or '·' or '‥' or '…';

    /// <summary>
    /// The blanks a page's lines leave, top of the page first: each thin rule
    /// that is no table or box edge gives one type-in area per stretch of it
    /// free of writing.
    /// </summary>
    public static IReadOnlyList<RectD> Blanks(
        GreyBitmap grey, IReadOnlyList<RuledLine> lines, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(grey);
        ArgumentNullException.ThrowIfNull(lines);
        List<RectD> blanks = new();
        // Rules are taken top-down, so where two candidate areas overlap the higher rule's area
        // wins.
        foreach (RuledLine rule in lines.OrderByDescending(r => r.Y))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (RuleGeometry.Of(rule, grey) is not { } geometry
                || geometry.Thickness > MaxRuleThickness
                || IsTableOrBoxEdge(rule, geometry, grey, lines))
            {
                continue;
            }

            foreach ((double start, double end) in WritingSpans(rule, geometry, grey))
            {
                RectD rect = FieldRect(start, end, rule, geometry, grey);
                if (rect.Width < MinWidth || rect.Height <= 0
                    || IsOverPrint(rect, geometry, grey)
                    || blanks.Any(f => Overlaps(f, rect)))
                {
                    continue;
                }
                blanks.Add(rect);
            }
        }

        // Blanks on one row all take the shortest height among them.
        for (int i = 0; i < blanks.Count; i++)
        {
            RectD rect = blanks[i];
            double height = blanks
                .Where(f => Math.Abs(f.MinY - rect.MinY) <= 1.0)
                .Min(f => f.Height);
            blanks[i] = rect with { Height = height };
        }
        return blanks;
    }

    /// <summary>
    /// Grey index space runs two pixels per point, so 7 pt becomes 14 px and 2.5 pt becomes 5 px.
    /// </summary>
    private static int Px(double points)
        => (int)Math.Round(points * 2.0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Whether a rule is part of a table or a box: a divider crosses its
    /// middle, or one of its ends has a divider on one side only, or on both
    /// sides with another rule continuing it past that end.
    /// </summary>
    private static bool IsTableOrBoxEdge(
        RuledLine rule, RuleGeometry geometry, GreyBitmap grey, IReadOnlyList<RuledLine> lines)
    {
        int zone = Px(EndZone);

        List<int> above = Dividers(geometry, true, grey, lines);
        List<int> below = Dividers(geometry, false, grey, lines);
        // A divider strictly inside the rule, more than 3 pt from either end, puts the rule inside
        // a table grid.
        if (above.Any(c => c > geometry.First + zone && c < geometry.Last - zone)
            || below.Any(c => c > geometry.First + zone && c < geometry.Last - zone))
        {
            return true;
        }

        foreach (bool firstTable in new[] { true, false })
        {
            bool adjacent(int column) => firstTable
                ? column <= geometry.First + zone
                : column >= geometry.Last - zone;
            bool above1 = above.Any(adjacent);
            bool below1 = below.Any(adjacent);
            // A divider on only one side of an end marks a box corner. Dividers on both sides mark
            // a cross, which counts as a table only when another rule at the same height continues
            // past that end within TableGap.
            if (above1 != below1 || (above1 && lines.Any(other
                => other != rule
                && Math.Abs(other.Y - rule.Y) <= 1.5
                && (firstTable
                    ? other.EndX <= rule.StartX + 1.0 && rule.StartX - other.EndX <= TableGap
                    : other.StartX >= rule.EndX - 1.0 && other.StartX - rule.EndX <= TableGap))))
            {
                return true;
            }
        }
        return false;
    }

    private static List<int> Dividers(
        RuleGeometry geometry, bool upward, GreyBitmap grey, IReadOnlyList<RuledLine> lines)
    {
        List<int> columns = new();
        int? start = null;
        // The search starts 6 pt beyond each end, so a divider just past the end of a short rule
        // is still seen.
        int reach = Px(DividerFoot - 4.0);
        // Columns stay one in from each edge because IsDivider reads the column on either side.
        int first = Math.Max(1, geometry.First - reach);
        int last = Math.Min(grey.Width - 2, geometry.Last + reach);
        if (last < first)
        {
            return columns;
        }
        // The loop runs one column past the last so a run still open at the edge gets closed and
        // recorded.
        for (int column = first; column <= last + 1; column++)
        {
            if (column <= last && IsDivider(geometry, column, upward, grey, lines))
            {
                start ??= column;
            }
            else if (start is { } from)
            {
                // A run of adjacent divider columns is reported once, at its middle. Columns 40 to
                // 44 give 42.
                columns.Add((from + column - 1) / 2);
                start = null;
            }
        }
        return columns;
    }

    /// <summary>
    /// Whether a vertical run of ink leaves the rule at <paramref name="column"/>
    /// upward or downward, runs at least 6 pt, and ends on another rule or on a
    /// solid fill.
    /// </summary>
    private static bool IsDivider(
        RuleGeometry geometry, int column, bool upward, GreyBitmap grey, IReadOnlyList<RuledLine> lines)
    {
        // Each row is checked across three columns, so a vertical stroke that wobbles by a pixel
        // still counts.
        bool panel(int row) => grey.IsDark(column - 1, row)
            || grey.IsDark(column, row) || grey.IsDark(column + 1, row);
        int direction = upward ? -1 : 1;
        int allowed = Px(MaxRuleThickness);

        // The run must start within a stroke's thickness of the rule.
        int? contact = null;
        int meter = upward ? geometry.Top : geometry.Bottom;
        // The run must start within 2.5 pt of the rule's edge, which is 6 rows at most, or it
        // belongs to something else.
        for (int step = 1; step <= allowed + 1; step++)
        {
            int row = meter + step * direction;
            if (row < 0 || row >= grey.Height)
            {
                break;
            }
            if (panel(row))
            {
                contact = row;
                break;
            }
        }
        if (contact is not { } from)
        {
            return false;
        }

        // Follow the run, bridging gaps no taller than a stroke.
        int at = from; int blank = 0;
        // Gaps up to 5 rows are bridged. On the sixth blank row the run ends at the last dark row
        // it reached.
        for (int row = from + direction; row >= 0 && row < grey.Height; row += direction)
        {
            if (panel(row))
            {
                at = row; blank = 0;
            }
            else if (++blank > allowed)
            {
                break;
            }
        }

        // The run is measured from the rule's edge in points. A run of 11 rows is 5.5 pt, which is
        // too short for a divider.
        if (System.Math.Abs(at - meter) / 2.0 < 6.0)
        {
            return false;
        }

        // An upward run ends at the top of its last row, and a downward run ends at the bottom of
        // its last row, which is the next row's Y.
        double end = upward ? grey.YForRow(at) : grey.YForRow(at + 1);
        double x = grey.XForColumn(column);
        if (lines.Any(l => l.Spans(x, 6.0) && Math.Abs(l.Y - end) <= 3.0))
        {
            return true;
        }

        // The fill is looked for around the row where the run touched the rule, not where the run
        // ended.
        return IsFill(from, column, grey);
    }

    /// <summary>
    /// Whether, within 2 pt of <paramref name="row"/>, enough consecutive rows
    /// hold a dark band through <paramref name="column"/> at least
    /// <see cref="DividerFoot"/> wide.
    /// </summary>
    private static bool IsFill(int row, int column, GreyBitmap grey)
    {
        int width = Px(DividerFoot);
        int tolerance = Px(2.0);
        int run = 0;
        // The probe covers 2 pt plus one row on each side, 11 rows in all. Four consecutive rows
        // of a band at least 20 px wide count as a fill.
        for (int probe = row - tolerance - 1; probe <= row + tolerance + 1; probe++)
        {
            if (probe < 0 || probe >= grey.Height)
            {
                continue;
            }
            if (!grey.IsDark(column, probe))
            {
                run = 0;
                continue;
            }

            int runLeft = column;
            while (runLeft > 0 && grey.IsDark(runLeft - 1, probe))
            {
                runLeft--;
            }
            int runRight = column;
            while (runRight < grey.Width - 1 && grey.IsDark(runRight + 1, probe))
            {
                runRight++;
            }
            if (runRight - runLeft + 1 >= width)
            {
                if (++run >= tolerance)
                {
                    return true;
                }
            }
            else
            {
                run = 0;
            }
        }
        return false;
    }

    private static List<(double Start, double End)> WritingSpans(
        RuledLine rule, RuleGeometry geometry, GreyBitmap grey)
    {
        // The search starts two rows above the rule's top so the stroke's own anti-aliasing is not
        // read as writing.
        int above = geometry.Top - 2;
        // Floor is 7 pt above the rule and ceiling 14 pt above it. Ink is counted from ceiling
        // down to just above the rule, and only ink below the floor makes a run solid.
        int floor = Math.Max(0, geometry.Top - Px(7.0));
        int ceiling = Math.Max(0, geometry.Top - Px(14.0));

        var whole = new List<(double Start, double End)> { (rule.StartX, rule.EndX) };
        // When the rule sits too near the page top for the window to exist, the whole rule is
        // treated as free.
        if (above < floor)
        {
            return whole;
        }

        // Group the columns with ink above the rule into runs, joining runs
        // no more than 2 pt apart, and note whether a run has ink in the
        // 7 pt just above the rule.
        int gap = Px(2.0);
        var columns = new List<(int First, int Last, int Dark, bool Solid)>();
        for (int column = geometry.First; column <= geometry.Last; column++)
        {
            int dark = 0; bool solid = false;
            for (int row = ceiling; row <= above; row++)
            {
                if (grey.IsDark(column, row))
                {
                    dark++;
                    if (row >= floor)
                    {
                        solid = true;
                    }
                }
            }

            if (dark == 0) { continue; }
            // Columns within 2 pt, which is 4 px, of the previous run's end are merged into it, so
            // the letters of one word form one run.
            bool joins = columns.Count > 0 && columns[^1].Last >= column - 1 - gap;
            if (joins)
            {
                var prior = columns[^1];
                columns[^1] = (prior.First, column, prior.Dark + dark, prior.Solid || solid);
            }
            else
            {
                columns.Add((column, column, dark, solid));
            }
        }

        // Faint specks and ink that does not reach down to the rule are not writing.
        columns.RemoveAll(column => column.Dark < 4 || !column.Solid);
        if (columns.Count == 0)
        {
            return whole;
        }
        // Writing that starts well into the line means it is filled in already.
        if (grey.XForColumn(columns[0].First) - rule.StartX >= MinWidth)
        {
            return new List<(double Start, double End)>();
        }

        // The stretches after each run of writing, up to the next one or the
        // line's end, that are wide enough for a type-in area.
        var spans = new List<(double Start, double End)>();
        // Space before the first run is never offered, because a rule with writing always starts
        // with its label.
        for (int i = 0; i < columns.Count; i++)
        {
            // Each span starts 4 pt after a run of writing and stops 4 pt before the next run. A
            // span under 36 pt is dropped.
            double start = grey.XForColumn(columns[i].Last + 1) + LabelPadding;
            double end = i + 1 < columns.Count
                ? grey.XForColumn(columns[i + 1].First) - LabelPadding
                : rule.EndX;
            if (end - start >= MinWidth)
            {
                spans.Add((start, end));
            }
        }
        return spans;
    }

    private static RectD FieldRect(
        double spanStart, double spanEnd, RuledLine rule, RuleGeometry geometry, GreyBitmap grey)
    {
        // The area rises from the rule up to the nearest ink above the span,
        // within the bounds of MinHeight and MaxHeight; with no ink found it
        // takes DefaultHeight.
        int firstColumn = Math.Max(0, grey.ColumnForX(spanStart));
        int lastColumn = Math.Min(grey.Width - 1, grey.ColumnForX(spanEnd) - 1);
        double? ceiling = null;
        int reach = Px(CeilingSearch);
        if (lastColumn >= firstColumn && reach >= 2)
        {
            // The search starts two rows up, the same clearance WritingSpans uses. Two dark pixels
            // side by side in one row set the ceiling at skip/2 pt.
            for (int skip = 2; skip <= reach && ceiling is null; skip++)
            {
                int above = geometry.Top - skip;
                if (above < 0)
                {
                    break;
                }
                int run = 0;
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    if (grey.IsDark(column, above) && ++run >= 2)
                    {
                        ceiling = skip / 2.0;
                        break;
                    }
                }
            }
        }
        // Ink found 20 pt above the rule gives 17 pt. Ink 8 pt above is lifted to MinHeight, 14,
        // and ink 35 pt above is capped at 28.
        double height = ceiling is { } found
            ? Math.Min(MaxHeight, Math.Max(MinHeight, found - CeilingGap))
            : DefaultHeight;
        double bottom = rule.Y;
        // The height is clipped to the crop box top, so a rule near the top can end up with height
        // 0, which Blanks rejects.
        return new RectD(spanStart, bottom, spanEnd - spanStart, Math.Max(0, Math.Min(height, grey.Box.MaxY - bottom)));
    }

    /// <summary>
    /// Whether more than <see cref="PrintedShare"/> of the area between the
    /// rule and 3 pt below the area's top is dark ink.
    /// </summary>
    private static bool IsOverPrint(RectD rect, RuleGeometry geometry, GreyBitmap grey)
    {
        // The checked band runs from 3 pt below the area's top down to two rows above the rule.
        // Since top is a smaller row index, a short area leaves the band empty and it is not
        // over-printed.
        int bottom = Math.Max(0, grey.RowForY(rect.MaxY - 3.0));
        int top = geometry.Top - 2;
        int left = Math.Max(0, grey.ColumnForX(rect.MinX));
        int right = Math.Min(grey.Width - 1, grey.ColumnForX(rect.MaxX) - 1);
        if (top < bottom || right < left)
        {
            return false;
        }
        long dark = 0;
        for (int row = bottom; row <= top; row++)
        {
            for (int column = left; column <= right; column++)
            {
                if (grey.IsDark(column, row))
                {
                    dark++;
                }
            }
        }
        long area = (long)(top - bottom + 1) * (right - left + 1);
        // With PrintedShare at 0.01, a band of 2,000 pixels is printed over once it holds more
        // than 20 dark ones.
        return dark > area * PrintedShare;
    }

    /// <summary>
    /// Whether two rectangles share more than a point of interior in both
    /// directions — an edge that merely touches another counts as outside it,
    /// and a null rectangle overlaps nothing.
    /// </summary>
    public static bool Overlaps(RectD a, RectD b)
    {
        if (a.IsNull || b.IsNull)
        {
            return false;
        }
        double width = Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX);
        double height = Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY);
        // Overlap must exceed 1 pt in both directions, so rounded edges that touch do not collide.
        return width > 1 && height > 1;
    }

    // ----- ordering, ids, labels ----------------------------------------------

    /// <summary>
    /// The blanks in reading order: rows from the top of the page down, blanks
    /// within 2 pt of a row's first bottom counting as that row, and left to
    /// right within a row.
    /// </summary>
    public static IReadOnlyList<RectD> ReadingOrder(IEnumerable<RectD> blanks)
    {
        ArgumentNullException.ThrowIfNull(blanks);
        int rowOf = 0;
        double rowFloor = double.PositiveInfinity;
        var grouped = new List<(int Row, RectD Rect)>();
        foreach (RectD rect in blanks.OrderByDescending(r => r.MinY))
        {
            // A row is keyed to the bottom of its first, highest blank. Bottoms at 700, 699 and
            // 697 give two rows, because 697 is 3 pt below 700.
            if (rowFloor - rect.MinY > 2.0)
            {
                rowOf++;
                rowFloor = rect.MinY;
            }
            grouped.Add((rowOf, rect));
        }
        return grouped.OrderBy(n => n.Row).ThenBy(n => n.Rect.MinX)
            .Select(n => n.Rect).ToList();
    }

    /// <summary>
    /// The printed words left of a type-in area, between it and
    /// <paramref name="leftBound"/>: the text line nearest the area's writing
    /// height and the lines level with it, cleaned into a label.
    /// </summary>
    public static string? Label(RectD rect, double? leftBound, RectD cropBox, ITextLayer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        double left = Math.Max(cropBox.MinX, leftBound ?? cropBox.MinX);
        // No room beyond LabelPadding between the blank and the left bound means no label.
        if (rect.MinX - left <= LabelPadding)
        {
            return null;
        }

        // The search box starts 4 pt below the blank's bottom and is DefaultHeight tall, so a
        // label sitting slightly lower than the rule is still caught.
        RectD beside = new(left, rect.MinY - 4.0, rect.MinX - left, DefaultHeight);
        IReadOnlyList<TextLine> lines = TextLayerQueries.LinesIn(text, beside);

        // The target height is 5 pt above the blank's bottom. On a tie the first line found is
        // kept.
        double reading = rect.MinY + LabelPadding + 1.0;
        TextLine? nearest = null;
        foreach (TextLine l in lines)
        {
            if (nearest is not null && Math.Abs(l.Bounds.MidY - reading)
                >= Math.Abs(nearest.Bounds.MidY - reading))
            {
                continue;
            }
            nearest = l;
        }
        return nearest is null
            ? null
            : CleanedLabel(string.Join(" ", lines
                .Where(p => Math.Abs(p.Bounds.MidY - nearest.Bounds.MidY) <= 3.0)
                .OrderBy(p => p.Bounds.MinX).Select(p => p.Text)));
    }

    /// <summary>
    /// The words printed within <see cref="CaptionReach"/> of a blank's bottom
    /// edge, over the blank's width, and the rectangle they take — or
    /// <see langword="null"/> when there are none, or another blank lies
    /// level with them.
    /// </summary>
    public static (string Text, RectD Rect)? Caption(
        RectD rect, IReadOnlyList<RectD> blanks, ITextLayer text)
    {
        ArgumentNullException.ThrowIfNull(blanks);
        ArgumentNullException.ThrowIfNull(text);

        // The band is 13 pt tall, reaching from 14 pt to 1 pt below the blank's bottom, and runs 2
        // pt wider on each side.
        RectD band = new(
            rect.MinX - 2.0, rect.MinY - CaptionReach,
            rect.Width + 4.0, 13.0
        );
        List<TextLine> above = TextLayerQueries.LinesIn(text, band)
            .Where(p => p.Bounds.MidY < rect.MinY - 2.0 && p.Text.Any(char.IsLetter))
            .ToList();
        TextLine? nearest = null;
        foreach (TextLine l in above)
        {
            // The highest line, closest under the blank, wins. Later lines at equal height do not
            // replace it.
            if (nearest is not null && !(nearest.Bounds.MidY < l.Bounds.MidY))
            {
                continue;
            }
            nearest = l;
        }
        if (nearest is null)
        {
            return null;
        }

        // Every text line level with the nearest one, left to right.
        List<TextLine> lines = above
            .Where(p => Math.Abs(p.Bounds.MidY - nearest.Bounds.MidY) <= 3.0)
            .OrderBy(p => p.Bounds.MinX)
            .ToList();

        double bottom = lines.Count > 0
            ? lines.Min(p => p.Bounds.MinY) : nearest.Bounds.MinY;

        double top = lines.Count > 0
            ? lines.Max(p => p.Bounds.MaxY) : nearest.Bounds.MaxY;

        // Another blank level with the words makes them its label, not this one's caption.
        if (blanks.Any(b => b != rect && b.MinY >= bottom - 3.0 && b.MinY <= top))
        {
            return null;
        }

        // The caption rectangle is cut off MaxRuleThickness below the blank, so it never covers
        // the rule.
        double captionTop = Math.Min(top, rect.MinY - MaxRuleThickness);
        if (captionTop <= bottom)
        {
            return null;
        }

        return (
            string.Join(" ", lines.Select(p => p.Text)),
            new RectD(rect.MinX, bottom, rect.Width, captionTop - bottom)
        );
    }

    /// <summary>
    /// Rows and columns are grey indices. Top is the rule's row and Bottom is the last row below it
    /// still more than half dark, so a 3-row stroke measures 1.5 pt.
    /// </summary>
    private readonly record struct RuleGeometry(int Top, int Bottom, int First, int Last) : IEquatable<RuleGeometry>
    {
        /// <summary>The rule's stroke height in points.</summary>
        public double Thickness => (Bottom - Top + 1) / 2.0;

        public static RuleGeometry? Of(RuledLine rule, GreyBitmap grey)
        {
            int at = grey.RowForY(rule.Y);
            int first = Math.Max(0, grey.ColumnForX(rule.StartX));
            int last = Math.Min(grey.Width - 1, grey.ColumnForX(rule.EndX) - 1);
            // A rule off the bitmap, or one no more than a column wide, has no geometry and is
            // skipped by Blanks.
            if (at < 0 || at >= grey.Height || last <= first)
            {
                return null;
            }
            int length = last - first + 1;
            int bottom = at;
            // The stroke is grown downward for at most 16 rows past its first row, which stops a
            // solid fill below the rule from reading as one endless rule.
            for (; bottom + 1 < grey.Height && bottom - at < 16; bottom++)
            {
                int dark = 0;
                for (int column = first; column <= last; column++)
                {
                    if (grey.IsDark(column, bottom + 1))
                    {
                        dark++;
                    }
                }
                // A row stops the stroke when fewer than half of the rule's columns are dark
                // there. With 100 columns, 49 dark ends it and 50 dark carries it on.
                if (dark * 2 < length)
                {
                    break;
                }
            }
            return new RuleGeometry(at, bottom, first, last);
        }
    }

    /// <summary>
    /// A label cut down to a field name: the last non-blank line, the part of
    /// it after its last underscore, dots and whitespace turned to single
    /// spaces, and punctuation trimmed; whole words up to
    /// <see cref="MaxNameLength"/> text elements are kept. <see langword="null"/>
    /// when nothing with a letter or mark is left.
    /// </summary>
    public static string? CleanedLabel(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        // Only the last non-blank line is kept, then only the text after its last underscore,
        // since underscores are the typed form of a blank.
        IEnumerable<string> core = (raw.Split(NewLines).LastOrDefault(l => l.Trim(Whitespaces).Length > 0) ?? "")
            .Split('_')
            .Last()
            .Replace('.', ' ')
            .Split(Whitespaces).Where(w => w.Length > 0);
        string label = String.Join(" ", core).Trim(TrimSet);
        if (!ContainsLetterOrMark(label))
        {
            return null;
        }
        // Names are trimmed at word boundaries by text elements, so combined characters are never
        // split. A single word too long is cut to 40 elements.
        if (TextElements(label) > MaxNameLength)
        {
            string value = "";
            foreach (string word in label.Split(' '))
            {
                string test = value.Length == 0 ? word : value + " " + word;
                if (TextElements(test) > MaxNameLength)
                {
                    break;
                }
                value = test;
            }
            label = value.Length == 0 ? Prefix(label, MaxNameLength) : value;
        }
        return label;
    }

    /// <summary>The font size for a type-in area of the given height.</summary>
    public static double FontSize(double height)
        => height >= 16.0 ? 12.0 : Math.Max(8.0, Math.Floor(height * 0.75));

    private static char[] BuildWhitespaces()
    {
        List<char> chars = new() { '\t' };
        // This loops over all 65,536 UTF-16 code units once, at type start-up.
        for (int code = 0; code <= char.MaxValue; code++)
        {
            if (CharUnicodeInfo.GetUnicodeCategory((char)code) == UnicodeCategory.SpaceSeparator)
            {
                chars.Add((char)code);
            }
        }
        return chars.ToArray();
    }

    private static bool ContainsLetterOrMark(string s)
    {
        foreach (Rune rune in s.EnumerateRunes())
        {
            // Unicode categories up to EnclosingMark are exactly the letters and marks.
            if (Rune.GetUnicodeCategory(rune) <= UnicodeCategory.EnclosingMark)
            {
                return true;
            }
        }
        return false;
    }

    private static int TextElements(string s) => new StringInfo(s).LengthInTextElements;

    private static string Prefix(string s, int elements)
    {
        StringInfo info = new(s);
        return info.LengthInTextElements > elements
            ? info.SubstringByTextElements(0, elements)
            : s;
    }
}
