using Galvorix.Core.Geometry;

namespace Galvorix.Core.Text;

/// <summary>
/// Interactive geometry for one text frame: the layout rectangles of its writing lines, the
/// chrome drawn around them while it is being edited or selected, and which of those the
/// pointer is over.
///
/// Two spaces, kept apart: <b>page space</b> — device points, y down — is where the user sees
/// and drags, and is what the layout math and the hit testing use. <b>User space</b> — the
/// document's y-up space — is what the document is written in, and <see cref="FlipY"/> is the
/// single place the two meet.
///
/// Pure value computation, no rendering. Immutable and sealed, so a frame's geometry is read
/// from one snapshot.
/// </summary>
public sealed class TextFrameGeometry
{
    /// <summary>Thickness of the frame's stroke.</summary>
    public const double StrokeWidth = 2;

    /// <summary>A press farther than this from the anchor is a drag, never a click.</summary>
    public const double DragThreshold = 4;

    /// <summary>Smallest edge a targetable element may hand the hit test.</summary>
    public const double MinimumHitSize = 24;

    /// <summary>
    /// The smallest distance to a neighbouring line at which a line still gets a grip or tabs.
    /// </summary>
    public const double MinimumControlHeight = 8;

    public const string Placeholder = "Type here";

    public IReadOnlyList<RectD> PageLines { get; }
    public IReadOnlyList<RectD> Lines { get; }
    public int? ActiveLine { get; }
    public bool Editing { get; }

    /// <summary>
    /// Whether the ActiveLine has run past its lane.
    /// </summary>
    public bool Grown { get; }
    public bool HasText { get; }
    public bool FormField { get; }

    /// <summary>
    /// The chrome's own geometry, derived once from the band height the frame was built with.
    /// </summary>
    public Sizes Size { get; }

    /// <summary>The frame rectangle (the text lines' union, padded); RectD.Null when there are no lines or the frame is a form field.</summary>
    public RectD FrameRect { get; }

    public RectD? MoveTabRect { get; }
    public RectD? ReturnBadgeRect { get; }
    public IReadOnlyDictionary<int, RectD> LineGrips { get; }
    public RectD? WidthStartHandle { get; }
    public RectD? WidthEndHandle { get; }
    public LaneTab? LaneStartTab { get; }
    public LaneTab? LaneEndTab { get; }
    public IReadOnlyDictionary<FrameCorner, RectD> CornerHandles { get; }
    public RectD? DeleteBadge { get; }
    public RectD? StarBadge { get; }
    private readonly RectD? _widthStartHit, _widthEndHit, _laneStartHit, _laneEndHit;
    private readonly IReadOnlyDictionary<int, RectD> _gripHits;

    public TextFrameGeometry(IReadOnlyList<RectD> pageLines, Affine affine, int? activeLine,
        bool editing, bool grown, bool hasText = true, bool perLineTabs = false,
        bool formField = false, bool canDelete = true, RectD? viewport = null)
    {
        PageLines = pageLines;
        ActiveLine = activeLine;
        Editing = editing;
        Grown = grown;
        HasText = hasText;
        FormField = formField;
        var lines = pageLines.Select(affine.Apply).ToList();
        Lines = lines;
        // The band height comes from the first line only. With no lines it is 0, and Sizes then
        // falls back to its floors: Control 24, Gap 4, Padding 3, Handle 10.
        Size = new Sizes(BandHeight(pageLines.Count > 0 ? pageLines[0].Height : 0, affine));
        var lineGrips = new Dictionary<int, RectD>();
        // The bitwise | evaluates both sides, which has no effect here. With no lines, or on a
        // form field, there is no frame and no chrome: every optional rect stays null and the
        // dictionaries stay empty.
        if (lines.Count == 0 | formField)
        {
            FrameRect = RectD.Null; LineGrips = lineGrips;
            CornerHandles = new Dictionary<FrameCorner, RectD>(); _gripHits = lineGrips;
            return;
        }
        double control = Size.Control, gap = Size.Gap, padding = Size.Padding, handle = Size.Handle;
        var frame = lines.Aggregate(RectD.Null, (acc, r) => acc.Union(r)).Inset(-padding, -padding);
        FrameRect = frame;
        // The corner handles, kept only where they reach into the viewport.
        var corners = new Dictionary<FrameCorner, RectD>();
        foreach (var corner in (FrameCorner[])[FrameCorner.TopLeft, FrameCorner.TopRight, FrameCorner.BottomLeft, FrameCorner.BottomRight])
        {
            var (x, y) = corner switch
            {
                FrameCorner.BottomLeft => (frame.MinX, frame.MinY),
                FrameCorner.BottomRight => (frame.MaxX, frame.MinY),
                FrameCorner.TopLeft => (frame.MinX, frame.MaxY),
                _ => (frame.MaxX, frame.MaxY),
            };
            var rect = new RectD(x - handle / 2, y - handle / 2, handle, handle);
            if (Visible(rect)) corners[corner] = rect;
        }
        CornerHandles = corners;
        var grips = new Dictionary<int, RectD>();
        var hits = new Dictionary<int, RectD>();
        // The loop starts at 1 because line 0 gets the two width handles instead of a grip.
        for (var i = 1; i < lines.Count; i++)
        {
            if (!LineOnScreen(i) || !GripHoldable(i)) continue;
            // The grip's left edge sits a gap plus half a control left of the frame, so the grip
            // stays outside the frame's padding.
            var grip = GripOnEdge(frame.MinX - gap - control / 2, i);
            grips[i] = grip; hits[i] = HitBound(grip, i);
        }
        LineGrips = grips; _gripHits = hits;
        // The two width handles sit on the frame's left and right edges at the first line.
        RectD? widthStart = null, widthEnd = null;
        if (LineOnScreen(0))
        {
            widthStart = ClampToFrame(GripOnEdge(frame.MinX - control / 2, 0));
            widthEnd = ClampToFrame(GripOnEdge(frame.MaxX, 0));
        }
        // A handle past the viewport's side slides back in, but never past the frame's
        // opposite edge.
        if (viewport is { } view)
        {
            var inner = view.Inset(2, 0);
            if (widthEnd is { } end && end.MaxX > inner.MaxX)
                widthEnd = end.Offset(Math.Max(frame.MinX, inner.MaxX - end.Width) - end.MinX, 0);
            if (widthStart is { } start && start.MinX < inner.MinX)
                widthStart = start.Offset(Math.Min(frame.MaxX - start.Width, inner.MinX) - start.MinX, 0);
        }
        WidthStartHandle = widthStart; WidthEndHandle = widthEnd;
        if (widthStart is { } ws)
        {
            // The start handle's hit area widens leftwards, away from the frame, because it is
            // anchored at the handle's MaxX. The end handle's hit area below widens rightwards
            // from its MinX.
            var wide = Math.Max(ws.Width, MinimumHitSize);
            _widthStartHit = new RectD(ws.MaxX - wide, ws.MinY, wide, ws.Height);
        }
        if (widthEnd is { } we) _widthEndHit = new RectD(we.MinX, we.MinY, Math.Max(we.Width, MinimumHitSize), we.Height);
        // The per-line tabs, both on the active line while it is being edited: the start tab
        // left of that line's grip, the end tab on the frame's right edge.
        LaneTab? startTab = null, endTab = null;
        // Line 0 never gets tabs, matching the grips. The line must also be on screen and
        // holdable, so a tab never appears where its grip could not.
        if (editing && perLineTabs && hasText && activeLine is { } at && at >= 1 && at < lines.Count && LineOnScreen(at) && GripHoldable(at))
        {
            // Without a grip on that line, the tab falls back to where the grip would have been.
            var arrow = grips.TryGetValue(at, out var lineGrip) ? lineGrip.MinX : frame.MinX - gap - control / 2;
            startTab = new LaneTab(at, GripOnEdge(arrow - gap - control / 2, at));
            endTab = new LaneTab(at, GripOnEdge(frame.MaxX, at));
        }
        LaneStartTab = startTab; LaneEndTab = endTab;
        if (startTab is not null) _laneStartHit = HitBound(startTab.Rect, startTab.Line);
        if (endTab is not null) _laneEndHit = HitBound(endTab.Rect, endTab.Line);
        // The return badge is offered only while the active line has grown; it steps aside
        // where it would cover the width end handle or the end tab.
        RectD? returnBadge = null;
        if (editing && grown && activeLine is { } home && home >= 0 && home < lines.Count)
        {
            var tab = new RectD(frame.MaxX + gap, lines[home].MidY - control / 2, control, control);
            // Here && binds tighter than ||, so the badge moves if it overlaps either the width
            // end handle or the end tab.
            if (widthEnd is { } endHandle && endHandle.Intersects(tab) || endTab is not null && endTab.Rect.Intersects(tab))
                tab = tab.Offset(control / 2 + gap, 0);
            returnBadge = tab;
        }
        // The delete and star badges sit in a row above the frame's right edge, and drop below
        // the frame when only that position fits the viewport.
        var viewBand = viewport?.Inset(2, 2);
        var canShowDelete = !editing & canDelete;
        var returnOutside = returnBadge is { } returnPage && viewBand is { } returnView && !returnView.Contains(returnPage);
        // The row needs two slots when the delete badge is shown, or when the return badge may
        // have to move into the row.
        var rowSlots = canShowDelete || returnOutside ? 2 : 1;
        var above = frame.MaxY + gap;
        var below = frame.MinY - gap - control;
        var badgeY = above;
        var dropped = false;
        if (viewBand is { } band)
        {
            // The row drops below the frame only when the position above does not fit and the one
            // below does. If neither fits, it stays above.
            if (!band.Contains(Row(above)) && band.Contains(Row(below)))
            {
                badgeY = below;
                dropped = true;
            }
        }
        // The move tab sits just outside the frame's corner on the same side as the badge row, so
        // the two follow each other when the row drops.
        var moveTabOutside = dropped ? new RectD(frame.MinX - control, frame.MinY - control, control, control)
                                     : new RectD(frame.MinX - control, frame.MaxY, control, control);
        MoveTabRect = Visible(moveTabOutside) ? moveTabOutside : null;
        // A return badge outside the viewport takes the row's first slot where that fits, and
        // is clamped into the viewport otherwise.
        var returnBadgePage = returnBadge;
        var returnDropped = false;
        if (returnBadgePage is { } p && viewBand is { } returnBand && !returnBand.Contains(p))
        {
            // Slot 0 is free for the return badge only when delete is not shown; rowSlots was
            // sized for that case.
            var alt = Slot(0, badgeY);
            if (returnBand.Contains(alt))
            {
                returnBadgePage = alt;
                returnDropped = true;
            }
            else
            {
                // The inner Math.Max keeps the clamp at the band's left or top edge when the band
                // is narrower than one control.
                var clampedX = Math.Min(p.MinX, Math.Max(returnBand.MaxX - control, returnBand.MinX));
                var clampedY = Math.Min(Math.Max(p.MinY, returnBand.MinY), Math.Max(returnBand.MaxY - control, returnBand.MinY));
                returnBadgePage = new RectD(clampedX, clampedY, control, control);
            }
        }
        ReturnBadgeRect = returnBadgePage;
        RectD? deletePage = null;
        if (canShowDelete)
        {
            var column = Slot(0, badgeY);
            deletePage = Visible(column) ? column : null;
        }
        // The star moves to slot 1 whenever slot 0 is taken, by delete or by the relocated return
        // badge.
        var starPage = Slot(deletePage is not null || returnDropped ? 1 : 0, badgeY);
        DeleteBadge = deletePage;
        StarBadge = Visible(starPage) ? starPage : null;

        // Without a viewport, everything counts as visible.
        bool Visible(RectD target) => viewport is not { } shown || target.Intersects(shown);

        bool LineOnScreen(int index) => viewport is not { } shown
            || (index >= 0 && index < lines.Count && lines[index].Intersects(shown));

        // The distance from a line's middle to its nearest neighbour's; MaxValue for a lone line.
        double BeltThickness(int index)
        {
            var nearest = double.MaxValue;
            if (index > 0) nearest = Math.Min(nearest, Math.Abs(lines[index - 1].MidY - lines[index].MidY));
            if (index + 1 < lines.Count) nearest = Math.Min(nearest, Math.Abs(lines[index + 1].MidY - lines[index].MidY));
            return nearest;
        }

        // A half-control-wide grip at the given x, centred on the line: as tall as the control,
        // but short of the neighbouring lines, and never under 8.
        RectD GripOnEdge(double left, int index)
        {
            // For example, with control 24 and neighbours 12 apart, h = max(8, min(24, 10)) = 10.
            // The 2-point margin keeps grips on adjacent lines from touching.
            var h = Math.Max(8, Math.Min(control, BeltThickness(index) - 2));
            return new RectD(left, lines[index].MidY - h / 2.0, control / 2.0, h);
        }

        // A line gets a grip only where its neighbours leave at least MinimumControlHeight.
        bool GripHoldable(int index) => BeltThickness(index) >= MinimumControlHeight;

        RectD ClampToFrame(RectD target)
        {
            // The handle keeps half a corner handle plus 1 clear of the frame's top and bottom, so
            // it never covers a corner.
            var top = Math.Max(target.MinY, frame.MinY + handle / 2 + 1);
            var bottom = Math.Min(target.MaxY, frame.MaxY - handle / 2 - 1);
            // For example, a frame running from y 0 to 30 with handle 10 gives top 6 and bottom
            // 24, so the handle is 18 high. A frame 20 high gives 6 and 14, which is under 8, so
            // it becomes an 8-high handle from 6 to 14.
            if (bottom - top >= 8) return new RectD(target.MinX, top, target.Width, bottom - top);
            // A frame too short to hold a clamped handle gets one 8 high, centred between the clamps.
            var midY = (top + bottom) / 2;
            return new RectD(target.MinX, midY - 4, target.Width, 8);
        }

        RectD HitBound(RectD target, int index) => HitRect(target, BeltThickness(index));

        // The rect at one slot of the badge row, counted leftwards from the frame's right edge.
        RectD Slot(int index, double top) => new(frame.MaxX - control - index * (gap + control), top, control, control);

        // The whole badge row at the given height.
        RectD Row(double top) => Slot(rowSlots - 1, top).Union(Slot(0, top));
    }

    /// <summary>
    /// Band height in device space: the line height scaled by the length of the map's y-basis vector.
    /// </summary>
    public static double BandHeight(double height, Affine affine) =>
        height * Math.Sqrt(affine.C * affine.C + affine.D * affine.D);

    /// <summary>
    /// The map's device points per page point — magnitude of the matrix's x-basis vector;
    /// 1 where that is not finite or not positive.
    /// </summary>
    public static double Scale(Affine affine)
    {
        var s = Math.Sqrt(affine.A * affine.A + affine.B * affine.B);
        // A degenerate or NaN matrix falls back to 1 so callers can divide by the result.
        return double.IsFinite(s) && s > 0 ? s : 1;
    }

    /// <summary>
    /// The text entry's typing area: the frame rect grown by half the border band;
    /// RectD.Null without a frame.
    /// </summary>
    public RectD TypingArea =>
        !FrameRect.IsNull ? FrameRect.Inset(-Size.BorderBand / 2, -Size.BorderBand / 2) : RectD.Null;

    /// <summary>
    /// Grows a chrome rect to the minimum hit size, keeping its center and capping the height's
    /// growth so neighbouring elements stay unambiguous.
    /// </summary>
    public static RectD HitRect(RectD rect, double maxHeight = double.MaxValue) =>
        new(rect.MidX - Math.Max(rect.Width, MinimumHitSize) / 2,
            rect.MidY - Math.Max(rect.Height, Math.Min(MinimumHitSize, maxHeight)) / 2,
            Math.Max(rect.Width, MinimumHitSize),
            Math.Max(rect.Height, Math.Min(MinimumHitSize, maxHeight)));

    /// <summary>What is under a point (device space), taken before a press starts a drag.</summary>
    public FrameHit? Hit(double x, double y)
    {
        var frame = FrameRect;
        // A frame-less geometry reports nothing, even though its chrome fields are all null
        // anyway.
        if (frame.IsNull) return null;
        // Chrome first, outside in, then the border; inside of all that, nothing.
        if (ReturnBadgeRect is { } rb && HitRect(rb, double.MaxValue).Contains(x, y)) return new FrameHit.ReturnBadge();
        if (MoveTabRect is { } mt && HitRect(mt, double.MaxValue).Contains(x, y)) return new FrameHit.MoveTab();
        // The width handles before the corners and the line grips, so a handle resting on a
        // corner still answers for the end that was grabbed.
        if (_widthStartHit is { } wsh && wsh.Contains(x, y)) return new FrameHit.WidthStart();
        if (_widthEndHit is { } weh && weh.Contains(x, y)) return new FrameHit.WidthEnd();
        // The per-line tabs before the corners, same reason as the widths.
        if (LaneStartTab is not null && _laneStartHit is { } lsh && lsh.Contains(x, y)) return new FrameHit.LaneStart(LaneStartTab.Line);
        if (LaneEndTab is not null && _laneEndHit is { } leh && leh.Contains(x, y)) return new FrameHit.LaneEnd(LaneEndTab.Line);
        // The lines' grips, in line order: where two overlap, the lower index wins.
        foreach (var i in _gripHits.Keys.OrderBy(k => k))
        {
            var hit = _gripHits[i];
            if (hit.Contains(x, y)) return new FrameHit.LineGrip(i);
        }
        foreach (var corner in (FrameCorner[])[FrameCorner.TopLeft, FrameCorner.TopRight, FrameCorner.BottomLeft, FrameCorner.BottomRight])
        {
            if (CornerHandles.TryGetValue(corner, out var rect) && HitRect(rect, double.MaxValue).Contains(x, y)) return new FrameHit.Corner(corner);
        }
        if (DeleteBadge is { } db && HitRect(db, double.MaxValue).Contains(x, y)) return new FrameHit.Delete();
        if (StarBadge is { } sb && HitRect(sb, double.MaxValue).Contains(x, y)) return new FrameHit.Star();
        // While editing, the inside belongs to the text entry, so the border is not a target.
        if (Editing) return null;
        var band = Size.BorderBand;
        // The border is a ring half a band wide on each side of the frame's edge. With band 8,
        // that means 4 outside and 4 inside.
        return frame.Inset(-band / 2, -band / 2).Contains(x, y) && !frame.Inset(band / 2, band / 2).Contains(x, y)
            ? new FrameHit.FrameBorder() : null;
    }

    /// <summary>
    /// The smallest box width the frame's typeface allows.
    /// </summary>
    public static double MinBoxWidth(TextFont font) => font.MinBoxWidth;

    /// <summary>
    /// The box's end: the gap past the text and at least the minimum width from the lane's
    /// start, but never beyond the lane's end.
    /// </summary>
    public static double BoxEnd(double laneEnd, double textEnd, double laneStart, double minWidth, double gap) =>
        Math.Min(laneEnd, Math.Max(textEnd + gap, laneStart + minWidth));

    /// <summary>
    /// True once the text plus the gap runs more than half a point past the minimum box width.
    /// </summary>
    public static bool HasGrown(double laneStart, double textEnd, double minWidth, double gap) =>
        textEnd + gap > laneStart + minWidth + 0.5;

    /// <summary>
    /// What a Return is: <paramref name="isSingleLine"/> is the frame's shape, not the
    /// preference — a single-line frame finishes regardless; other modifiers leave to the
    /// system; Shift is the line break; the preference picks the rest.
    /// </summary>
    public static ReturnAction ReturnActionFor(bool shift, bool otherModifiers, bool isSingleLine, bool finishesOnReturn)
    {
        // The order matters: the shape check comes before the modifiers, so a single-line frame
        // finishes even with Shift held.
        if (isSingleLine) return ReturnAction.Finish;
        if (otherModifiers) return ReturnAction.System;
        if (shift) return ReturnAction.LineBreak;
        return finishesOnReturn ? ReturnAction.Finish : ReturnAction.System;
    }

    /// <summary>
    /// The page-to-user mapping: y negated, x and the size kept.
    /// <para>
    /// Use it for geometry on its way to or from the document; decide hit testing, cursors and
    /// what the user pointed at in page space.
    /// </para>
    /// </summary>
    public static RectD FlipY(RectD r)
    {
        if (r.IsNull) return r;
        // For example, (10, 20, 30, 5) has MaxY 25 and maps to (10, -25, 30, 5). Mapping twice
        // gives back the original rect.
        return new(r.X, -r.MaxY, r.Width, r.Height);
    }

    public sealed record LaneTab(int Line, RectD Rect);

    /// <summary>
    /// The chrome's geometry at one band height: every member is clamped from that one number.
    /// </summary>
    public sealed record Sizes
    {
        public Sizes(double bandHeight)
        {
            // NaN, infinite or negative band heights count as 0, so every member still lands
            // inside its clamps.
            var band = double.IsFinite(bandHeight) ? Math.Max(0, bandHeight) : 0;
            BandHeight = band;
            // For example, band 60 gives Control 30, Gap 7.2, Padding 10 (15 capped) and Handle 16
            // (18 capped).
            Control = Math.Min(40, Math.Max(MinimumHitSize, 0.5 * band));
            Gap = Math.Min(12, Math.Max(4, 0.12 * band));
            Padding = Math.Min(10, Math.Max(3, 0.25 * band));
            Handle = Math.Min(16, Math.Max(10, 0.3 * band));
        }

        public double BandHeight { get; }

        /// <summary>The badges' and the move tab's size — 50% of the band, at least the minimum hit size and at most 40.</summary>
        public double Control { get; }

        /// <summary>The gap between the chrome and the frame, 12% of the band, between 4 and 12.</summary>
        public double Gap { get; }

        /// <summary>The frame's padding around the lines' bounding box, 25% of the band, between 3 and 10.</summary>
        public double Padding { get; }

        /// <summary>The corner handles' side, 30% of the band, between 10 and 16.</summary>
        public double Handle { get; }

        /// <summary>The border's hit band: a third of the control, never less than 8.</summary>
        public double BorderBand => Math.Max(8, Control / 3);

        /// <summary>The frame's corner radius: the padding, at most 6.</summary>
        public double CornerRadius => Math.Min(6, Padding);
    }
}
