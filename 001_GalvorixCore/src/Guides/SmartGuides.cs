using Galvorix.Core.Geometry;
using Galvorix.Core.Text;

namespace Galvorix.Core.Guides;

/// <summary>
/// Snap-and-guides for moving PDF elements, as pure functions of a rectangle and everything else
/// on the page.
/// </summary>
/// <remarks>
/// <para>
/// Everything here is plain data in, plain data out: <see cref="Snap"/> decides how far a dragged
/// element should travel, and which guide lines explain that move.
/// </para>
/// <para>
/// The space is <b>page points</b>, with its origin at the page's <b>top-left</b> and <b>y</b>
/// running <b>down</b> the page. Flipping to a view's screen space is the caller's job.
/// </para>
/// <para>
/// Candidates come from the page centre and the margins, and from every other element's
/// rectangle and, on the <b>y</b> axis, its baseline. An optional <paramref name="limits"/>
/// rectangle rejects any snap that would move the element outside it.
/// </para>
/// </remarks>
public static class SmartGuides
{
    /// <summary>A candidate within this distance of the moved rectangle snaps.</summary>
    public const double SnapDistance = 6.0;

    /// <summary>Candidates this close together land on the same guide line.</summary>
    public const double AlignmentTolerance = 0.01;

    /// <summary>How close two rectangles must be, in every coordinate, to be <i>the same</i> place.</summary>
    public const double HomeTolerance = 0.001;

    /// <summary>The preference key that turns the alignment guides on or off.</summary>
    public const string PreferenceKey = "galvorix.alignmentGuides";

    // When two candidates are equally close, the stronger guide claims the axis
    // (rank 0 level, 1 baseline, 2 element, 3 page centre, 4 margin), and within a rank the
    // smaller signed delta wins. Distances can differ by one ulp even when the anchors
    // coincide, so ties compare within this epsilon instead of with exact equality.
    private const double TieEpsilon = 1e-9;

    /// <summary>The margin lines offered as candidates, in points (half an inch and one inch).</summary>
    public static IReadOnlyList<double> MarginInsets { get; } = new double[] { 36.0, 72.0 };

    // Both axes, in X-then-Y order — every per-axis pass below walks it.
    private static readonly GuideAxes[] BothAxes = [GuideAxes.X, GuideAxes.Y];

    // The rectangle features a candidate line can be matched against.
    private static readonly Feature[] RectFeatures = [Feature.Min, Feature.Mid, Feature.Max];

    /// <summary>Whether two rectangles occupy the same place, within <see cref="HomeTolerance"/>.</summary>
    public static bool IsSamePlace(RectD a, RectD b)
    {
        // Both sides are standardized first, so a rectangle with a negative width matches its
        // flipped twin: (10,0,-5,2) and (5,0,5,2) are the same place.
        RectD p = GuideGeometry.Standardized(a), q = GuideGeometry.Standardized(b);

        return Math.Abs(p.MinX - q.MinX) <= HomeTolerance
            && Math.Abs(p.MinY - q.MinY) <= HomeTolerance
            && Math.Abs(p.Width - q.Width) <= HomeTolerance
            && Math.Abs(p.Height - q.Height) <= HomeTolerance;
    }

    /// <summary>
    /// The persisted flag, defaulting <b>on</b>; a missing or unreadable value also counts as on.
    /// </summary>
    /// <remarks>
    /// <see cref="Snap"/> does not consult this flag; callers decide whether to snap.
    /// </remarks>
    public static bool IsEnabled(IPreferenceStore? store)
    {
        string? raw = store?.GetString(PreferenceKey);
        // A missing store, a missing value and unparseable text all leave guides on; only text
        // that bool.TryParse reads as false turns them off.
        return raw is null || !bool.TryParse(raw, out bool value) || value;
    }

    /// <summary>Persists the flag.</summary>
    public static void SetEnabled(IPreferenceStore store, bool enabled) => store.SetString(PreferenceKey, enabled ? "true" : "false");

    /// <summary>
    /// The snap distance in page points for a zoom: <see cref="SnapDistance"/> on screen, at
    /// <paramref name="scale"/> screen pixels to a page point.
    /// </summary>
    /// <remarks>
    /// A non-finite or non-positive scale falls back to <see cref="SnapDistance"/>.
    /// </remarks>
    public static double Threshold(double scale)
        => double.IsFinite(scale) && scale > 0.0 ? SnapDistance / scale : SnapDistance;

    /// <summary>The threshold at the view's uniform scale — see <see cref="Threshold(double)"/>.</summary>
    public static double Threshold(Affine pageToView) => Threshold(TextFrameGeometry.Scale(pageToView));

    /// <summary>
    /// The rectangle a moved element may point at: the page rectangle shrunk by the offsets of
    /// <paramref name="visual"/> inside <paramref name="outer"/>.
    /// </summary>
    /// <param name="outer">The rectangle the element confines itself to.</param>
    public static RectD Limits(RectD page, RectD outer, RectD visual)
    {
        // Worked example: page (0,0,612,792), outer (100,100,200,50) and visual (110,105,180,40)
        // give insets of 10 left, 5 top, 10 right and 5 bottom, so the limits are (10,5,592,782).
        RectD p = GuideGeometry.Standardized(page), o = GuideGeometry.Standardized(outer), v = GuideGeometry.Standardized(visual);
        double minX = p.MinX + (v.MinX - o.MinX), maxX = p.MaxX - (o.MaxX - v.MaxX);
        double minY = p.MinY + (v.MinY - o.MinY), maxY = p.MaxY - (o.MaxY - v.MaxY);

        // When the insets together exceed the page size, the width or height clamps to zero
        // instead of going negative.
        return new(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY));
    }

    /// <summary>
    /// Given the <paramref name="moving"/> element, decide <b>how far it should actually
    /// travel</b> to snap, and the guide lines on those axes.
    /// </summary>
    /// <param name="moving">The element at its current position.</param>
    /// <param name="others">Every other element that can be snapped to.</param>
    /// <param name="page">The page rectangle; its centre lines and margins are candidates.</param>
    /// <param name="threshold">The snap distance in page points — <see cref="Threshold(double)"/>, or <see cref="SnapDistance"/> at scale 1.</param>
    /// <param name="limits">
    /// The rectangle the moved element must stay inside, or <see langword="null"/> for no limit.
    /// </param>
    /// <param name="axes">The axes that may snap.</param>
    /// <remarks>
    /// <para>
    /// The two axes are judged independently. The delta returned is <b>the offset to apply</b>;
    /// <paramref name="moving"/> itself is not changed. Candidates that would take the element
    /// outside <paramref name="limits"/> are discarded, and ties break by kind rank and then by
    /// the smaller signed delta. For every axis that snapped, every candidate within
    /// <see cref="AlignmentTolerance"/> of the settled position is grouped into one guide line
    /// per position, spanning the moved element and the elements it relates to.
    /// </para>
    /// </remarks>
    public static GuideResult Snap(
        GuideElement moving, IReadOnlyList<GuideElement> others, RectD page,
        double threshold, RectD? limits = null, GuideAxes axes = GuideAxes.Both)
    {
        // Standardized before the usability test, so every later min, mid and max reading sees
        // non-negative dimensions.
        moving = moving with { Rect = GuideGeometry.Standardized(moving.Rect) };
        page = GuideGeometry.Standardized(page);
        // A bad threshold, a non-finite moving rectangle, or an unusable or zero-area page gives
        // no snap at all; a zero-size moving rectangle still snaps.
        if (!double.IsFinite(threshold) || threshold <= 0
            || !GuideGeometry.IsUsable(moving.Rect) || !GuideGeometry.IsUsable(page) || GuideGeometry.IsEmpty(page))
            return GuideResult.None;

        // Limits are standardized once here so Nearest can read their min and max edges directly.
        RectD? gate = limits is { } gated ? GuideGeometry.Standardized(gated) : null;
        double dx = 0, dy = 0;
        GuideAxes aligned = GuideAxes.None;
        GuideElement moved = moving;

        // The two passes don't affect each other, because both measure candidates against the
        // unmoved element.
        foreach (GuideAxes axis in BothAxes)
        {
            if ((axes & axis) == 0) continue;

            List<Candidate> candidates = Candidates(axis, moving, others, page);
            Candidate? best = Nearest(candidates, axis, moving, threshold, gate);
            if (best is not { } target) continue;

            // The guide pass below is measured against the settled element, not the grab.
            double d = target.Target - ValueOf(target.Feature, axis, moving);
            if (axis == GuideAxes.X) dx = d; else dy = d;
            aligned |= axis;
            // moved accumulates the offsets of both axes, so the guide pass below sees the final
            // position on each.
            moved = moved.Offset(axis == GuideAxes.X ? d : 0, axis == GuideAxes.Y ? d : 0);
        }

        if (aligned == GuideAxes.None) return GuideResult.None;

        List<GuideSegment> guides = [];
        foreach (GuideAxes axis in BothAxes)
        {
            if ((aligned & axis) == 0) continue;

            // Collecting again at the settled position finds every line that now coincides, not
            // just the winner, so one snap can show several guides.
            List<Candidate> settled = Candidates(axis, moved, others, page)
                .Where(c => Math.Abs(c.Target - ValueOf(c.Feature, axis, moved)) <= AlignmentTolerance)
                .ToList();
            guides.AddRange(Segments(settled, axis, moved.Rect, others, page));
        }

        return new GuideResult(dx, dy, guides, aligned);
    }

    /// <summary>
    /// One snap candidate: the line position, the feature of the moved element it lines up,
    /// the kind of guide it draws, and the index of the other element it comes from, if any.
    /// </summary>
    private readonly record struct Candidate(double Target, Feature Feature, GuideKind Kind, int? Other)
    {
        // Level beats baseline beats element beats centre beats margin.
        public int Rank => Kind switch { GuideKind.Level => 0, GuideKind.Baseline => 1, GuideKind.Element => 2, GuideKind.PageCentre => 3, _ => 4 };
    }

    // Which feature of the moved element a candidate lines up.
    private enum Feature { Min, Mid, Max, Baseline }

    // The element's page-space value for a feature on an axis; a baseline falls back to the
    // rectangle's top when the element has none.
    private static double ValueOf(Feature feature, GuideAxes axis, GuideElement element)
    {
        RectD r = element.Rect;
        return feature switch
        {
            Feature.Min => axis == GuideAxes.X ? r.MinX : r.MinY,
            Feature.Mid => axis == GuideAxes.X ? r.MidX : r.MidY,
            Feature.Max => axis == GuideAxes.X ? r.MaxX : r.MaxY,
            _ => element.Baseline ?? r.MinY,
        };
    }

    // The candidates on one axis: the page's centre and margins, and for every other usable
    // element its three lines matched against each of the moved element's three features,
    // plus its baseline on Y when both elements have one.
    private static List<Candidate> Candidates(GuideAxes axis, GuideElement moving, IReadOnlyList<GuideElement> others, RectD page)
    {
        bool isX = axis == GuideAxes.X;

        // The page centre pairs only with the element's middle; a near margin pairs with its min
        // edge and a far margin with its max edge. On a 612-point-wide page the X margins sit at
        // 36, 72, 576 and 540.
        List<Candidate> candidates = [new(isX ? page.MidX : page.MidY, Feature.Mid, GuideKind.PageCentre, null)];
        foreach (double inset in MarginInsets)
        {
            candidates.Add(new(isX ? page.MinX + inset : page.MinY + inset, Feature.Min, GuideKind.Margin, null));
            candidates.Add(new(isX ? page.MaxX - inset : page.MaxY - inset, Feature.Max, GuideKind.Margin, null));
        }

        for (int i = 0; i < others.Count; i++)
        {
            RectD r = GuideGeometry.Standardized(others[i].Rect);
            if (!GuideGeometry.IsUsable(r)) continue;

            double min = isX ? r.MinX : r.MinY, mid = isX ? r.MidX : r.MidY, max = isX ? r.MaxX : r.MaxY;
            // Nine candidates per element per axis: each of its min, mid and max lines against
            // each of the mover's three features.
            foreach (double line in new[] { min, mid, max })
                foreach (Feature feature in RectFeatures)
                    candidates.Add(new(line, feature, GuideKind.Element, i));

            // The baseline candidate is added only when both elements have a baseline, so
            // ValueOf's fallback to the top is never reached from here.
            if (!isX && moving.Baseline is not null && others[i].Baseline is { } baseline)
                candidates.Add(new(baseline, Feature.Baseline, GuideKind.Baseline, i));
        }

        return candidates;
    }

    // The nearest candidate within the threshold whose move keeps the element inside the
    // limits; ties settle through Rank and then the smaller signed delta.
    private static Candidate? Nearest(List<Candidate> candidates, GuideAxes axis, GuideElement moving, double threshold, RectD? limits)
    {
        bool isX = axis == GuideAxes.X;
        // The rectangle's extent on this axis, so the limits test covers the whole rectangle after
        // the move.
        double mover = isX ? moving.Rect.MinX : moving.Rect.MinY;
        double moverMax = isX ? moving.Rect.MaxX : moving.Rect.MaxY;

        Candidate? best = null;
        double bestDistance = 0, bestDelta = 0;

        foreach (Candidate candidate in candidates)
        {
            // The move a candidate implies, measured from the feature it lines up.
            double delta = candidate.Target - ValueOf(candidate.Feature, axis, moving);

            double distance = Math.Abs(delta);
            if (distance > threshold) continue;

            // The whole moved rectangle must stay inside the limits.
            if (limits is { } gate)
            {
                double low = isX ? gate.MinX : gate.MinY, high = isX ? gate.MaxX : gate.MaxY;
                // The limits allow an overhang of up to AlignmentTolerance on either side.
                if (mover + delta < low - AlignmentTolerance || moverMax + delta > high + AlignmentTolerance)
                    continue;
            }

            // A candidate replaces the incumbent when it is clearly closer. Within TieEpsilon it
            // also wins when it ranks stronger, or ranks the same with a smaller signed delta:
            // deltas of +3 and -3 at equal rank settle on -3. An exact repeat keeps the earlier
            // candidate.
            if (best is { } incumbent
                && (distance > bestDistance + TieEpsilon
                    || (Math.Abs(distance - bestDistance) <= TieEpsilon
                        && (candidate.Rank > incumbent.Rank
                            || (candidate.Rank == incumbent.Rank && delta >= bestDelta)))))
                continue;

            best = candidate;
            bestDistance = distance;
            bestDelta = delta;
        }

        return best;
    }

    // Candidates within alignment tolerance of each other, listed in ascending target order.
    private static List<(double Target, List<Candidate> Members)> Grouped(IEnumerable<Candidate> holding)
    {
        List<(double Target, List<Candidate> Members)> groups = [];
        // Each group is compared with its first target, not with its latest member, so 10.000,
        // 10.008 and 10.016 form two groups.
        foreach (Candidate candidate in holding.OrderBy(c => c.Target))
        {
            if (groups.Count > 0 && Math.Abs(groups[^1].Target - candidate.Target) <= AlignmentTolerance)
                groups[^1].Members.Add(candidate);
            else
                groups.Add((candidate.Target, [candidate]));
        }

        return groups;
    }

    // The first member of a group whose kind comes earliest in the given list.
    private static Candidate? FirstOfKind(List<Candidate> members, params GuideKind[] kinds)
    {
        foreach (GuideKind kind in kinds)
        {
            // The order of kinds is the preference order, so a page centre outranks a margin in
            // the same group.
            int index = members.FindIndex(c => c.Kind == kind);
            if (index >= 0) return members[index];
        }

        return null;
    }

    // One guide line per aligned position, spanning the moved element and its partners.
    private static List<GuideSegment> Segments(
        List<Candidate> holding, GuideAxes axis, RectD moved, IReadOnlyList<GuideElement> others, RectD page)
    {
        bool isX = axis == GuideAxes.X;
        // Gathered across the whole axis rather than per group, so an element matched by its
        // baseline on this axis drops out of every element group here.
        HashSet<int> baselined = [.. holding.Where(c => c.Kind == GuideKind.Baseline && c.Other is not null).Select(c => c.Other!.Value)];

        List<GuideSegment> guides = [];
        foreach ((double target, List<Candidate> members) in Grouped(holding))
        {
            // A page centre or margin line spans the whole page.
            if (FirstOfKind(members, GuideKind.PageCentre, GuideKind.Margin) is { } papered)
            {
                guides.Add(isX
                    ? GuideSegment.Vertical(papered.Kind, target, page.MinY, page.MaxY)
                    : GuideSegment.Horizontal(papered.Kind, target, page.MinX, page.MaxX));
                continue;
            }

            // The partner set is the related elements; the segment spans them and the moved element.
            bool hasBaseline = members.Any(c => c.Kind == GuideKind.Baseline);
            List<int> partners = [];
            foreach (Candidate c in members)
            {
                if (c.Other is not { } other) continue;
                // An element that joins this line through its baseline is not counted again
                // through its rectangle.
                if (c.Kind == GuideKind.Element && baselined.Contains(other)) continue;
                if (!partners.Contains(other)) partners.Add(other);
            }
            if (partners.Count == 0) continue;

            // The segment runs along the perpendicular axis: a vertical X guide spans from the
            // smallest to the largest Y of the moved rectangle and its partners.
            double low = isX ? moved.MinY : moved.MinX, high = isX ? moved.MaxY : moved.MaxX;
            foreach (int other in partners)
            {
                RectD r = GuideGeometry.Standardized(others[other].Rect);
                low = Math.Min(low, isX ? r.MinY : r.MinX);
                high = Math.Max(high, isX ? r.MaxY : r.MaxX);
            }

            // A single baseline member makes the whole segment a baseline guide.
            GuideKind kind = hasBaseline ? GuideKind.Baseline : GuideKind.Element;
            guides.Add(isX
                ? GuideSegment.Vertical(kind, target, low, high)
                : GuideSegment.Horizontal(kind, target, low, high));
        }

        return guides;
    }

    /// <summary>
    /// Where the dragged endpoint of a <b>line stroke</b> may land, and the guide lines on
    /// those axes.
    /// </summary>
    /// <param name="end">The dragged endpoint in page points (y down), where the cursor wants it.</param>
    /// <param name="anchor">The fixed endpoint.</param>
    /// <param name="others">
    /// The other elements — each offers its minimum, middle and maximum line per axis;
    /// baselines are not used.
    /// </param>
    /// <param name="limits">
    /// The rectangle the snapped end must stay inside, or <see langword="null"/> for no limit.
    /// A candidate whose target leaves it cannot win.
    /// </param>
    /// <param name="axes">The axes that may snap.</param>
    /// <remarks>
    /// Candidates are the anchor's coordinate (the level), the page centre, the margins and the
    /// other elements' lines. The level is offered on an axis only when the end is farther than
    /// <paramref name="threshold"/> from the anchor on the other axis. Guides are collected at
    /// the settled point.
    /// </remarks>
    public static ((double X, double Y) End, GuideResult Guides) SnapLineEnd(
        (double X, double Y) end, (double X, double Y) anchor, IReadOnlyList<GuideElement> others,
        RectD page, double threshold, RectD? limits = null, GuideAxes axes = GuideAxes.Both)
    {
        page = GuideGeometry.Standardized(page);
        // Only the end is checked for finite values; the anchor is used as given.
        if (!double.IsFinite(threshold) || threshold <= 0
            || !double.IsFinite(end.X) || !double.IsFinite(end.Y)
            || !GuideGeometry.IsUsable(page) || GuideGeometry.IsEmpty(page))
            return (end, GuideResult.None);

        RectD? gate = limits is { } gated ? GuideGeometry.Standardized(gated) : null;
        double dx = 0, dy = 0;
        GuideAxes aligned = GuideAxes.None;
        (double X, double Y) point = end;

        foreach (GuideAxes axis in BothAxes)
        {
            if ((axes & axis) == 0) continue;

            // Both passes read the cursor's end, so an X snap does not change which Y candidates
            // exist.
            List<Candidate> candidates = LineEndCandidates(axis, end, anchor, others, page, threshold);
            double at = axis == GuideAxes.X ? end.X : end.Y;
            Candidate? best = NearestToPoint(candidates, at, axis, threshold, gate);
            if (best is not { } winner) continue;

            // point carries the settled coordinate of each snapped axis; an axis that did not snap
            // keeps the cursor's value.
            if (axis == GuideAxes.X) { dx = winner.Target - at; point.X = winner.Target; }
            else { dy = winner.Target - at; point.Y = winner.Target; }
            aligned |= axis;
        }

        if (aligned == GuideAxes.None) return (end, GuideResult.None);

        // The guide pass runs at the settled point.
        List<GuideSegment> guides = LineEndSegments(point, anchor, others, page, aligned, threshold);

        return (point, new GuideResult(dx, dy, guides, aligned));
    }

    /// <summary>
    /// Guide lines for a stroke end that already lies level with its anchor on one axis,
    /// without moving it.
    /// </summary>
    /// <remarks>
    /// An axis is guided when the end matches the anchor on it within
    /// <see cref="AlignmentTolerance"/> while differing on the other axis. No other elements
    /// are considered, and <paramref name="end"/> stays where it is.
    /// </remarks>
    public static GuideResult LineEndGuides((double X, double Y) end, (double X, double Y) anchor, RectD page)
    {
        page = GuideGeometry.Standardized(page);
        GuideAxes guided = GuideAxes.None;
        // A match on both axes means the end sits on the anchor, so neither axis is guided then.
        if (Math.Abs(end.Y - anchor.Y) <= AlignmentTolerance && Math.Abs(end.X - anchor.X) > AlignmentTolerance)
            guided |= GuideAxes.Y;
        if (Math.Abs(end.X - anchor.X) <= AlignmentTolerance && Math.Abs(end.Y - anchor.Y) > AlignmentTolerance)
            guided |= GuideAxes.X;
        if (guided == GuideAxes.None) return GuideResult.None;

        // Nothing moved — the landing point is the pointer's own.
        List<GuideSegment> guides = LineEndSegments(
            end, anchor, [], page, guided, 0);
        return new GuideResult(0, 0, guides, guided);
    }

    // One axis's candidates for a stroke end: the anchor's level (when the end is farther than
    // the threshold from the anchor on the other axis), the page's centre and margins, and
    // every other element's three lines. No baseline is used.
    private static List<Candidate> LineEndCandidates(
        GuideAxes axis, (double X, double Y) end, (double X, double Y) anchor, IReadOnlyList<GuideElement> others,
        RectD page, double threshold)
    {
        bool isX = axis == GuideAxes.X;
        List<Candidate> candidates = [];

        // Without this check, an end near the anchor on both axes could snap onto the anchor
        // itself. With threshold 6, anchor (100,100) and end (103,150), X is offered the level 100
        // because Y differs by 50. Y is not offered a level because X differs by only 3.
        if ((isX ? Math.Abs(end.Y - anchor.Y) : Math.Abs(end.X - anchor.X)) > threshold)
            candidates.Add(new(isX ? anchor.X : anchor.Y, Feature.Min, GuideKind.Level, null));
        // Every stroke-end candidate uses Feature.Min; only the target matters, since
        // NearestToPoint measures from the point.
        candidates.Add(new(isX ? page.MidX : page.MidY, Feature.Min, GuideKind.PageCentre, null));
        foreach (double inset in MarginInsets)
        {
            candidates.Add(new(isX ? page.MinX + inset : page.MinY + inset, Feature.Min, GuideKind.Margin, null));
            candidates.Add(new(isX ? page.MaxX - inset : page.MaxY - inset, Feature.Min, GuideKind.Margin, null));
        }

        for (int i = 0; i < others.Count; i++)
        {
            RectD r = GuideGeometry.Standardized(others[i].Rect);
            if (!GuideGeometry.IsUsable(r)) continue;

            double min = isX ? r.MinX : r.MinY, mid = isX ? r.MidX : r.MidY, max = isX ? r.MaxX : r.MaxY;
            foreach (double line in new[] { min, mid, max })
                candidates.Add(new(line, Feature.Min, GuideKind.Element, i));
        }

        return candidates;
    }

    // The point twin of Nearest: distance runs from the point's coordinate to each target, and
    // the target itself must lie inside the limits. Ties settle exactly as in Nearest.
    private static Candidate? NearestToPoint(
        List<Candidate> candidates, double at, GuideAxes axis, double threshold, RectD? limits)
    {
        bool isX = axis == GuideAxes.X;
        Candidate? best = null;
        double bestDistance = 0, bestDelta = 0;
        foreach (Candidate c in candidates)
        {
            var delta = c.Target - at;
            var distance = Math.Abs(delta);
            if (distance > threshold) continue;

            if (limits is { } gate)
            {
                var low = isX ? gate.MinX : gate.MinY;
                var high = isX ? gate.MaxX : gate.MaxY;
                // The target itself is gated, with the same AlignmentTolerance overhang that
                // Nearest allows.
                if (c.Target < low - AlignmentTolerance || c.Target > high + AlignmentTolerance) continue;
            }

            if (best is { } incumbent
                && (distance > bestDistance + TieEpsilon
                    || (Math.Abs(distance - bestDistance) <= TieEpsilon
                        && (c.Rank > incumbent.Rank
                            || (c.Rank == incumbent.Rank && delta >= bestDelta)))))
                continue;

            best = c;
            bestDistance = distance;
            bestDelta = delta;
        }

        return best;
    }

    // The guide segments at a stroke end, one per aligned position on each axis: a level, page
    // centre or margin line spans the page, otherwise the segment spans the point and every
    // element that shares the line.
    private static List<GuideSegment> LineEndSegments(
        (double X, double Y) point, (double X, double Y) anchor, IReadOnlyList<GuideElement> others, RectD page, GuideAxes axes, double threshold)
    {
        List<GuideSegment> guides = [];
        foreach (GuideAxes axis in BothAxes)
        {
            if ((axes & axis) == 0) continue;

            bool isX = axis == GuideAxes.X;
            double at = isX ? point.X : point.Y;
            // The threshold is passed on so the level follows the same rule, now measured from the
            // settled point.
            foreach ((double target, List<Candidate> members) in Grouped(
                LineEndCandidates(axis, point, anchor, others, page, threshold).Where(c => Math.Abs(c.Target - at) <= AlignmentTolerance)))
            {
                // Level comes first, so it names the line when it coincides with a page centre or
                // margin.
                if (FirstOfKind(members, GuideKind.Level, GuideKind.PageCentre, GuideKind.Margin) is { } spanning)
                {
                    guides.Add(isX
                        ? GuideSegment.Vertical(spanning.Kind, target, page.MinY, page.MaxY)
                        : GuideSegment.Horizontal(spanning.Kind, target, page.MinX, page.MaxX));
                    continue;
                }

                // The span starts as the point alone and grows to cover every element on the line.
                double low = isX ? point.Y : point.X, high = low;
                foreach (Candidate member in members)
                {
                    if (member.Other is not { } other) continue;
                    RectD r = GuideGeometry.Standardized(others[other].Rect);
                    low = Math.Min(low, isX ? r.MinY : r.MinX);
                    high = Math.Max(high, isX ? r.MaxY : r.MaxX);
                }

                guides.Add(isX
                    ? GuideSegment.Vertical(GuideKind.Element, target, low, high)
                    : GuideSegment.Horizontal(GuideKind.Element, target, low, high));
            }
        }

        return guides;
    }
}
