using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gdk;
using GLib;
using Gtk;
using SkiaSharp;
using Action = System.Action;
using Task = System.Threading.Tasks.Task;

namespace GALVORIX.Gtk;

/// <summary>
/// Acrobat/Chrome/PDFStudio-style continuous scrolling column: every page is on
/// its own layout slot (correctly sized at LAYOUT TIME from its MediaBox, so the
/// scrollbar and scroll-to-page are exact), and only the pages near the viewport
/// carry a rendered page — the rest are empty. Scrolling mounts pages as they
/// come near (rendered on a worker, posted back) and RELEASES them for pages
/// scrolled far away, so a long document's memory is bounded by the window, not
/// by its length. Zoom re-lays out (new sizes) and re-renders the visible band.
/// </summary>
internal sealed class GalvorixContinuousView
{
    /// <summary>
    /// Used as the vertical spacing between slots, as the column's top and bottom margins, and
    /// subtracted in scroll targets so the gap above a page stays visible.
    /// </summary>
    private const int PageGap = 16;
    /// <summary>How far outside the viewport a page may be and still get a
    /// texture. ~half a screen of pre-render so scrolling rarely shows blank.</summary>
    private const double PrefetchMargin = 500;

    private sealed class PageSlot
    {
        public Box Frame = null!;
        public SkiaCanvas? Canvas;       // only while visible (+prefetch)
        public bool Pinned;              // keep mounted (recording / pointing)
        public int WidthPx, HeightPx;    // sized at layout time → scroller math
        public double YTop;              // cumulative top within the column
        public bool Loaded;              // texture present
        public bool Loading;             // render in flight
        public SkiaSharp.SKBitmap? Bitmap;  // the rendered page
        public CancellationTokenSource? RenderCts;
    }

    private readonly PdfViewerViewModel _vm;
    private readonly ScrolledWindow _scroller;
    private readonly Box _column;
    private readonly Adjustment _vadj;
    private readonly Action<int, SkiaSharp.SKCanvas, int, int> _drawPage;
    private readonly Action<Widget, int> _wireSlotGestures;

    private readonly List<PageSlot> _slots = new();
    private int _renderEpoch;
    private int _lastReportedPage = -1;
    private int _pendingScrollPage = -1;
    private int _laidOutEpoch = -1;
    private int _laidOutPageCount = -1;
    private double _laidOutScale = -1;
    /// <summary>The viewport height the column should reach once every slot is
    /// laid out: total content + both margins. Pending scrolls must wait until
    /// the adjustment's upper bound catches up to this — applying them against
    /// the pre-relayout extent clamps the value down and strands the viewport
    /// a page (or more) too high. Cached at relayout; deterministic, unlike
    /// re-measuring the adjustment mid-gesture.</summary>
    private double _expectedContentHeight;

    public event Action<int>? PageChanged;
    public Widget Widget => _scroller;

    public GalvorixContinuousView(
        PdfViewerViewModel vm,
        Action<int, SkiaSharp.SKCanvas, int, int> drawPage,
        Action<Widget /* a page's SkiaCanvas */, int /* index */> wireSlotGestures)
    {
        _vm = vm;
        _drawPage = drawPage;
        _wireSlotGestures = wireSlotGestures;

        _scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        _scroller.AddCssClass("pdf-canvas");  // the host's frame; the scroller paints nothing
        _scroller.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);

        // Chrome/PDF.js gap: a little grey above, between and below the pages so
        // they read as separate sheets instead of one continuous ink block.
        _column = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, PageGap);
        _column.Halign = Align.Center;
        _column.MarginTop = _column.MarginBottom = PageGap;

        var viewport = Viewport.New(null, null);
        // Non-editable documents would otherwise pin the viewport on the first
        // page's corner; Chrome keeps the reading position until you navigate.
        viewport.SetScrollToFocus(false);
        viewport.SetChild(_column);
        _scroller.SetChild(viewport);
        _vadj = _scroller.GetVadjustment();

        _vadj.OnValueChanged += (_, _) => OnScrolled();
        // Covers the content changing height while the value stays put — the
        // dead zone the page indicator used to stop at.
        _vadj.OnChanged += (_, _) => OnExtentChanged();

        // Release every texture when the view leaves the screen — the previous
        // view's SAME slot indices must never resurrect its textures (bleed).
        _scroller.OnUnrealize += (_, _) => ClearTextures();

        // "Back" must return to the spot we are leaving: anchor it to the view
        // centre BEFORE the shortcut restores the view.
        _vm.KeepViewForHistoryStep += () =>
        {
            var (cx, cy) = ViewportCentre();
            // The anchor is captured under the old epoch, so Relayout only spends it once a
            // different document epoch arrives.
            _keptAnchor = AnchorAt(cx, cy);
            _keptAnchorEpoch = _vm.DocumentEpoch;
        };
    }

    /// <summary>Where the next relayout should land its one-shot scroll: the
    /// zoom gesture's point, pinned to the page it was captured on. Cleared
    /// after use, and after two seconds — a stale one must never bend a later,
    /// unrelated relayout (page rebuild, rotate).</summary>
    private GALVORIX.Services.ZoomGestures.Anchor? _zoomAnchor;
    private DateTime _zoomAnchorTaken;
    /// <summary>The previous view's step-back anchor, held from its
    /// KeepViewForHistoryStep emission until a relayout for a newer document
    /// epoch consumes it where _landingAnchor is built.</summary>
    private GALVORIX.Services.ZoomGestures.Anchor? _keptAnchor;
    private int _keptAnchorEpoch;
    /// <summary>Holds what the next relayout's scroll pass should land on; it
    /// survives the extent-deferred passes until the scroll is applied, where
    /// it is measured inside the widest slot's frame.</summary>
    private GALVORIX.Services.ZoomGestures.Anchor? _landingAnchor;
    private int _maxSlotWidth;

    public ValueTuple<double, double> ViewportSize =>
        (_scroller.GetWidth(), _scroller.GetHeight());

    /// <summary>The slot's rendered pixel size at the layout time's scale (0,0
    /// when out of range); together with its YTop it anchors cross-window pointing.</summary>
    public (int width, int height) PagePixelSize(int index)
        => index < 0 || index >= _slots.Count ? (0, 0) : (_slots[index].WidthPx, _slots[index].HeightPx);

    /// <summary>The part of a page's canvas inside the viewport, in that canvas'
    /// own coordinates (null when scrolled out or unmapped) — the slice a
    /// laser-pointer message carries so other windows place the dot without
    /// sharing our window geometry.</summary>
    public (double x, double y, double w, double h)? VisibleRectInPage(int index)
    {
        if (index < 0 || index >= _slots.Count || _slots[index].Canvas is not { } canvas) return null;
        try
        {
            var vw = _scroller.GetWidth();
            var vh = _scroller.GetHeight();
            if (vw <= 0 || vh <= 0) return null;
            if (!_scroller.TranslateCoordinates(canvas, 0, 0, out var rx, out var ry)) return null;
            return (rx, ry, vw, vh);
        }
        catch { return null; }
    }

    /// <summary>Which page is centred in the viewport and which slice of it is
    /// on screen (0..1 fractions of its rendered size), or null when nothing is
    /// shown. Tour playback captures this so a replay can show the SAME slice of
    /// a page the viewer never scrolled to; clamped so the slice rect is never
    /// empty.</summary>
    public (int index, double left, double top, double width, double height)? CentredPageVisiblePart()
    {
        if (_slots.Count == 0) return null;
        var vh = ViewportHeight();
        if (vh <= 0) return null;
        var centre = _vadj.Value + vh / 2;
        var idx = 0;
        for (var i = 0; i < _slots.Count; i++)
        {
            // Slots are in ascending YTop order. The centre belongs to the last slot whose top is
            // at or above it, so a gap counts toward the page above it, and a centre above the
            // first page maps to page 0.
            if (centre < _slots[i].YTop) break;
            idx = i;
        }
        var s = _slots[idx];
        if (s.WidthPx <= 0 || s.HeightPx <= 0) return null;
        var topPx = Math.Max(0, _vadj.Value - s.YTop);
        var botPx = Math.Min(s.HeightPx, _vadj.Value + vh - s.YTop);
        // When the page does not reach into the viewport, the whole page (0, 0, 1, 1) is reported
        // rather than an empty slice.
        if (botPx <= topPx) return (idx, 0, 0, 1, 1);
        (double left, double top, double width, double height) part = (0, topPx, s.WidthPx, botPx - topPx);
        if (VisibleRectInPage(idx) is { } r)
        {
            // r gives the viewport's origin in the canvas' coordinates, so clamping it to the page
            // width yields the horizontally visible part.
            var left = Math.Clamp(r.x, 0, s.WidthPx);
            var right = Math.Clamp(r.x + r.w, 0, s.WidthPx);
            if (right <= left) { left = 0; right = s.WidthPx; }   // keep the slice non-empty
            part = (left, topPx, right - left, botPx - topPx);
        }
        // All values are divided by the rendered size. For example, rows 300..900 of a 1188 px
        // page give top about 0.25 and height about 0.5.
        return (idx, part.left / s.WidthPx, part.top / s.HeightPx, part.width / s.WidthPx, part.height / s.HeightPx);
    }

    /// <summary>Page under a point in the scroller's coordinates (null over gaps
    /// or outside). Uses the live texture canvases (mounted at callback time).</summary>
    public (int index, double x, double y)? PageAt(double x, double y)
    {
        for (var i = 0; i < _slots.Count; i++)
        {
            var s = _slots[i];
            var w = s.Canvas as Widget ?? s.Frame;
            try
            {
                if (!_scroller.TranslateCoordinates(w, x, y, out var lx, out var ly)) continue;
                // TranslateCoordinates succeeds for any point, so the bounds test is what
                // restricts hits to the page itself, in its own pixels.
                if (lx < 0 || ly < 0 || lx >= s.WidthPx || ly >= s.HeightPx) continue;
                return (i, lx, ly);
            }
            catch { }
        }
        return null;
    }

    public bool IsPageCanvas(Widget widget) => _slots.Any(s => ReferenceEquals(s.Canvas, widget));
    public int SlotCount => _slots.Count;
    public bool IsPageLoaded(int index) => index >= 0 && index < _slots.Count && _slots[index].Loaded;
    public Widget? PageWidget(int index) => index < 0 || index >= _slots.Count ? null : (_slots[index].Canvas as Widget ?? _slots[index].Frame);

    /// <summary>Ask every visible page to redraw (annotations/preview changed).
    /// Only MOUNTED pages: slots without a canvas have nothing to redraw.</summary>
    public void QueueRenderAll()
    {
        foreach (var s in _slots)
            s.Canvas?.QueueRender();
    }

    /// <summary>Redraw ONE page — the pencil's while-drawing change only
    /// invalidates the page being drawn on, so a stroke costs one page's
    /// redraw instead of a window full of them; an unmounted slot is skipped,
    /// and an out-of-range index falls back to everything.</summary>
    public void QueueRenderPage(int index)
    {
        if (index >= 0 && index < _slots.Count)
            _slots[index].Canvas?.QueueRender();
        else
            QueueRenderAll();
    }

    /// <summary>Relayout if the document changed while this view wasn't showing
    /// (e.g. a previous markup tool's continuous view was left in the Stack).
    /// Scrolls to the current page so the user lands where they were.</summary>
    public void EnsureLaidOut()
    {
        if (_vm.HasDocument)
        {
            if (_laidOutEpoch != _vm.DocumentEpoch
                || _laidOutPageCount != _vm.PageCount
                || Math.Abs(_laidOutScale - _vm.EffectivePixelScale) > 0.001)
            {
                Relayout();
            }
            else
            {
                // A background tool's notification may have fired while this view wasn't
                // visible — refresh the indicator/viewport against the current scroll.
                UpdateVisiblePages();
            }
        }
        else if (_slots.Count > 0)
        {
            Relayout();
        }
    }

    /// <summary>Re-creates every page slot at the current scale (after New /
    /// Open) and shows from the current page down.</summary>
    public void Relayout()
    {
        // Relayout bumps the epoch first, so renders in flight for the old slots are dropped when
        // they post back.
        _renderEpoch++;
        _lastReportedPage = -1;

        // Only log on a real document change — the zoom handler relays out too,
        // and logging every call flooded the log mid-gesture.
        var documentChanged = _laidOutEpoch != _vm.DocumentEpoch || _laidOutPageCount != _vm.PageCount;
        if (documentChanged)
        {
            GALVORIX.Services.SessionTrail.Mark("column", $"relayout pages={_vm.PageCount} was={_laidOutPageCount} epoch={_vm.DocumentEpoch}");
        }

        // Textures and canvases are released before the frames are removed and the list cleared.
        // Otherwise their bitmaps and CTSs would be unreachable.
        foreach (var slot in _slots) ReleaseSlotTexture(slot);
        var row = _column.GetFirstChild();
        while (row is not null)
        {
            var next = row.GetNextSibling();
            _column.Remove(row);
            row = next;
        }
        _slots.Clear();

        if (!_vm.HasDocument)
        {
            _laidOutEpoch = -1;
            _laidOutPageCount = -1;
            _laidOutScale = -1;
            _expectedContentHeight = 0;
            return;
        }

        var scale = _vm.EffectivePixelScale;
        // A non-positive scale would give zero-sized slots, so it falls back to 1.
        if (scale <= 0) scale = 1;
        var y = _column.MarginTop;
        var count = _vm.PageCount;

        _maxSlotWidth = 0;
        for (var i = 0; i < count; i++)
        {
            var (wPts, hPts) = _vm.PageSizePoints(i);
            // A page with no usable size gets a fallback size, so every slot keeps a positive,
            // finite extent.
            if (wPts <= 0 || hPts <= 0) { wPts = 612; hPts = 792; }
            var wExact = wPts * scale;
            // The width is clamped to 64..6000 px. For example, a 612 pt wide page at scale 1.5
            // gives 918 px; at scale 12 it would be 7344, which is clamped to 6000.
            var wPx = (int)Math.Round(Math.Clamp(wExact, 64, 6000));
            // The widget is allocated the rasterizer's EXACT raster size: drawing
            // in a canvas even a couple of pixels bigger or smaller than the
            // rasterized page stretches or squeezes it. The height is
            // RECOMPUTED from the clamped width so the two always agree (a
            // clamped width keeps the point-derived ratio).
            var widthRatio = wExact > 0 ? wPx / wExact : 1;
            // The height is at least 1 px, so later divisions by HeightPx never divide by zero.
            var hPx = Math.Max(1, (int)Math.Round(hPts * scale * widthRatio));

            var frame = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 0);
            frame.Hexpand = false;
            // No vertical expansion either: the frame must keep its exact raster
            // height instead of stretching to whatever the allocation offers.
            frame.Vexpand = false;
            frame.Halign = Align.Center;
            frame.Valign = Align.Start;
            frame.SetSizeRequest(wPx, hPx);
            frame.AddCssClass("pdf-page-slot");
            // 16 / 16 = 1 px on each side, which is the 1 in the landing offset in
            // TryApplyPendingScroll.
            frame.MarginStart = frame.MarginEnd = PageGap / 16;
            _column.Append(frame);

            _slots.Add(new PageSlot { Frame = frame, WidthPx = wPx, HeightPx = hPx, YTop = y });
            _maxSlotWidth = Math.Max(_maxSlotWidth, wPx);
            y += hPx + PageGap;
        }

        _laidOutEpoch = _vm.DocumentEpoch;
        _laidOutPageCount = count;
        _laidOutScale = scale;
        if (documentChanged)
            GALVORIX.Services.SessionTrail.Mark("column", $"relaid slots={_slots.Count}");
        // The loop leaves y one PageGap past the last page, so that gap is swapped for the bottom
        // margin. Two 1188 px pages give 16+1188+16+1188+16 = 2424, minus 16, plus 16 = 2424.
        _expectedContentHeight = (y - PageGap) + _column.MarginBottom;

        // A zoom completion remembered where the click was pointing: land the ONE
        // scroll there instead of opening at the page's top edge. A new document
        // or an anchor past the last page lands at the page top instead.
        var keptAnchor = TakeZoomAnchor();
        // When there is no anchor, the lifted comparison is false, and the result is null anyway.
        _landingAnchor = documentChanged || keptAnchor?.Page >= _slots.Count ? null : keptAnchor;
        if (_keptAnchor is { } backHome)
        {
            // The step-back anchor lands once the history step's document epoch
            // has arrived, and is spent by that landing.
            if (_vm.DocumentEpoch != _keptAnchorEpoch)
            {
                // OnPages receives the new slot count, since the restored document may have fewer
                // pages than the one the anchor came from.
                _landingAnchor = GALVORIX.Services.ZoomGestures.OnPages(backHome, _slots.Count);
                _keptAnchor = null;
            }
        }
        // Without an anchor, open at the page the document wants.
        _pendingScrollPage = _landingAnchor?.Page ?? Math.Clamp(_vm.PageIndex, 0, Math.Max(0, _slots.Count - 1));
        TryApplyPendingScroll();
        UpdateVisiblePages();
    }

    private void MountCanvas(int index)
    {
        var slot = _slots[index];
        if (slot.Canvas is not null) return;

        // The host wires its page gestures on each mounted canvas.
        var canvas = new SkiaCanvas { Hexpand = true, Vexpand = true };
        canvas.RenderFrame = (c, wPx, hPx) => DrawSlot(index, c, wPx, hPx);
        _wireSlotGestures(canvas, index);
        slot.Frame.Append(canvas);
        slot.Canvas = canvas;
    }

    /// <summary>Tear the slot's live canvas down, if it has one. RenderFrame is
    /// cleared first so a queued frame can no longer reach the slot through
    /// its closure.</summary>
    private static void UnmountCanvas(PageSlot slot)
    {
        if (slot.Canvas is not { } canvas) return;
        slot.Canvas = null;
        // Once RenderFrame is cleared, a frame that was already queued draws nothing instead of
        // compositing this slot.
        canvas.RenderFrame = null;
        try { slot.Frame.Remove(canvas); } catch { }
    }

    /// <summary>Keeps a page's texture mounted (and current across page/markup
    /// changes) while it's off-screen — the drawing pad during recording,
    /// the pointer during pointing — so whatever is mid-gesture there stays
    /// visible and captured. Un-pinning releases the texture promptly, like a
    /// scrolled-out page.</summary>
    public void PinPage(int index, bool pinned)
    {
        if (index < 0 || index >= _slots.Count) return;
        _slots[index].Pinned = pinned;
        if (!pinned) UpdateVisiblePages();
    }

    /// <summary>Composite the page's own bitmap (only while it HAS one) under
    /// everything the view model draws for it.</summary>
    private void DrawSlot(int index, SkiaSharp.SKCanvas canvas, int width, int height)
    {
        if (index < 0 || index >= _slots.Count) return;
        if (_slots[index].Bitmap is { } bmp)
        {
            canvas.DrawBitmap(bmp, 0, 0);
        }
        _drawPage(index, canvas, width, height);
    }

    public void ScrollToPage(int index)
    {
        if (_slots.Count == 0)
        {
            _pendingScrollPage = index;
            return;
        }
        _pendingScrollPage = Math.Clamp(index, 0, _slots.Count - 1);
        TryApplyPendingScroll();
        UpdateVisiblePages();
    }

    /// <summary>Scrolls so the slice [normY, normY+normHeight] of a page (its
    /// own normalized top-left fractions) is comfortably in view. "Comfortably"
    /// leaves a third of the viewport above the slice, like Acrobat centring a
    /// bottom-edge search hit. A slice already inside the viewport never moves.</summary>
    public void ScrollToRect(int index, double normY, double normHeight)
    {
        if (index < 0 || index >= _slots.Count) return;
        var viewportHeight = ViewportHeight();
        if (viewportHeight <= 0) { ScrollToPage(index); return; }

        var slot = _slots[index];
        var topPx = slot.YTop + normY * slot.HeightPx;
        var bottomPx = topPx + Math.Max(1, normHeight * slot.HeightPx);
        var viewTop = _vadj.Value;
        var viewBottom = viewTop + viewportHeight;
        // A slice counts as in view only if it is at least 40 px inside both edges. A hit touching
        // an edge still scrolls.
        if (topPx >= viewTop + 40 && bottomPx <= viewBottom - 40) return;   // already looking at it

        // This leaves a third of the viewport above the slice. With a 900 px viewport and a slice
        // at 3000, the target is 2700, then clamped to the scroll range.
        var target = topPx - viewportHeight / 3;
        target = Math.Clamp(target, 0, Math.Max(0, _vadj.Upper - _vadj.PageSize));

        // The centred-page report is preset to this index, so the scroll lands without PageChanged
        // flipping to a neighbour.
        _pendingScrollPage = -1;      // don't let a queued page-scroll fight back
        _lastReportedPage = index;
        StopKineticScroll();
        _vadj.Value = target;
        UpdateVisiblePages();
    }

    /// <summary>Re-renders the visible pages at the current render quality (DPI
    /// change).</summary>
    public void RefreshPixels()
    {
        _renderEpoch++;
        for (var i = 0; i < _slots.Count; i++)
        {
            var s = _slots[i];
            // Canceling the render alone is not enough: the epoch bump above also drops results
            // that have already finished but not posted back.
            if (s.RenderCts is { } cts) { try { cts.Cancel(); } catch { } s.RenderCts = null; }
            s.Loading = false;
            if (s.Loaded)
            {
                // A loaded page that is neither in the prefetch band nor pinned is freed rather
                // than re-rendered.
                if (!IsWanted(i) && !s.Pinned)
                {
                    ReleaseSlotTexture(s);
                }
                else
                {
                    s.Loading = true;
                    s.RenderCts = new CancellationTokenSource();
                    _ = LoadSlotAsync(i, _renderEpoch, s.RenderCts);
                }
            }
        }
        UpdateVisiblePages();
    }

    /// <summary>Release every render worker + texture, e.g. when the view
    /// leaves the screen; the epoch bump invalidates every in-flight render.</summary>
    public void ClearTextures()
    {
        _renderEpoch++;   // invalidates every in-flight renderer callback
        foreach (var s in _slots) ReleaseSlotTexture(s);
    }

    private static void ReleaseSlotTexture(PageSlot s)
    {
        if (s.RenderCts is { } cts) { try { cts.Cancel(); } catch { } s.RenderCts = null; }
        s.Bitmap?.Dispose();          // the render worker's pixel buffer, not refcounted
        s.Bitmap = null;
        // Both flags are cleared, so UpdateVisiblePages treats the slot as new the next time it is
        // wanted.
        s.Loaded = false;
        s.Loading = false;
        UnmountCanvas(s);
    }

    private void OnScrolled()
    {
        UpdateVisiblePages();
        ReportCenteredPage();
    }

    /// <summary>
    /// The scrollable extent changed without the value moving: a pending
    /// scroll that waited for the real extent may now apply. Deferred to idle
    /// so the adjustment is not changed from inside its own change
    /// notification.
    /// </summary>
    private void OnExtentChanged()
    {
        if (_pendingScrollPage >= 0) QueueDeferredScroll();
        UpdateVisiblePages();
    }

    private bool _deferredScrollQueued;
    private void QueueDeferredScroll()
    {
        // Only one idle callback is queued at a time; repeated extent changes before it runs
        // collapse into it.
        if (_deferredScrollQueued) return;
        _deferredScrollQueued = true;
        try
        {
            // One idle pass at a time; it applies the scroll and loads the
            // pages that are visible afterwards.
            GLib.Functions.IdleAdd(200, () =>
            {
                _deferredScrollQueued = false;
                TryApplyPendingScroll();
                UpdateVisiblePages();
                return false;
            });
        }
        catch { _deferredScrollQueued = false; TryApplyPendingScroll(); }
    }

    /// <summary>What counts as "the viewport": the scroll adjustment's own page
    /// size once it exists. Widget height only speaks before the first
    /// allocation.</summary>
    private double ViewportHeight()
    {
        var pageSize = _vadj.PageSize;
        // The adjustment's page size is the visible height once allocated. Before that, the widget
        // height is used, and 0 means unsized.
        if (pageSize > 0) return pageSize;
        var h = _scroller.GetHeight();
        return h > 0 ? h : 0;
    }

    private void UpdateVisiblePages()
    {
        if (_slots.Count == 0) return;

        int first, last;
        var viewportHeight = ViewportHeight();
        if (viewportHeight <= 0)
        {
            // Not sized yet (first paint, hidden tab): stay at ONE page until a
            // real allocation arrives — mounting everything here put 100+
            // textures on screen at once.
            var idx = _pendingScrollPage >= 0
                ? Math.Clamp(_pendingScrollPage, 0, _slots.Count - 1)
                : Math.Clamp(_vm.PageIndex, 0, _slots.Count - 1);
            first = idx;
            // Without a size, at most two slots (the target and the next) are mounted.
            last = Math.Min(_slots.Count - 1, idx + 1);
        }
        else
        {
            var viewTop = _vadj.Value;
            var viewBottom = viewTop + viewportHeight;
            first = _slots.Count;
            last = -1;
            for (var i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                // Pages within PrefetchMargin (500 px) above or below the viewport count as
                // visible, so their render usually arrives before they scroll in.
                if (s.YTop + s.HeightPx < viewTop - PrefetchMargin) continue;
                if (s.YTop > viewBottom + PrefetchMargin) continue;
                if (i < first) first = i;
                if (i > last) last = i;
            }
            if (last < 0)
            {
                // Falling back to the current page when no slot overlaps the band ensures at least
                // one page is always requested.
                first = last = Math.Clamp(_vm.PageIndex, 0, _slots.Count - 1);
            }
        }
        first = Math.Max(0, first);
        last = Math.Min(_slots.Count - 1, last);

        for (var i = 0; i < _slots.Count; i++)
        {
            var s = _slots[i];
            var wanted = i >= first && i <= last;
            // A pinned page is treated as visible wherever it is scrolled, so it is never released
            // here.
            if (s.Pinned) wanted = true;
            if (wanted)
            {
                if (!s.Loaded && !s.Loading)
                {
                    // The canvas is mounted before the render, so the page's gestures and overlay
                    // drawing work while its pixels are still loading.
                    MountCanvas(i);
                    s.Loading = true;
                    s.RenderCts = new CancellationTokenSource();
                    _ = LoadSlotAsync(i, _renderEpoch, s.RenderCts);
                }
            }
            else if (s.Loaded || s.Loading)
            {
                // Scrolled away: free the texture so memory stays bounded.
                ReleaseSlotTexture(s);
            }
        }
    }

    private async Task LoadSlotAsync(int index, int epoch, CancellationTokenSource cts)
    {
        // The page arrives as PNG bytes and is decoded to an SKBitmap on the UI thread.
        byte[]? png = null;
        try { png = await _vm.RenderRawPageAsync(index, cts.Token).ConfigureAwait(false); }
        catch { }

        UiDispatcher.Post(() =>
        {
            try
            {
                // Any Relayout, RefreshPixels or ClearTextures since this render started changed
                // the epoch, and slot indices may now point at different pages.
                if (epoch != _renderEpoch || index < 0 || index >= _slots.Count) return;
                var slot = _slots[index];
                // A slot that was released and reloaded holds a different CTS, so a result from a
                // superseded render is dropped here. Its own request is never left marked Loading.
                if (!ReferenceEquals(slot.RenderCts, cts)) return;
                // Loading is cleared before the checks below, so a render that is rejected
                // afterwards lets the next UpdateVisiblePages request the page again.
                slot.Loading = false;
                slot.RenderCts = null;

                if (png is null || png.Length <= 0) return;
                // Nothing is decoded for a page that scrolled out while rendering. The slot stays
                // unloaded and is not Loading.
                if (cts.IsCancellationRequested || !IsWanted(index)) return;
                SkiaSharp.SKBitmap? bitmap;
                try { bitmap = SkiaSharp.SKBitmap.Decode(png); } catch { bitmap = null; }
                if (bitmap is null) return;

                // Disposing the previous bitmap here lets RefreshPixels keep showing the old
                // pixels until the re-render arrives.
                slot.Bitmap?.Dispose();
                slot.Bitmap = bitmap;
                slot.Loaded = true;
                // For pages that already have a canvas, MountCanvas returns immediately.
                MountCanvas(index);
                slot.Canvas?.QueueRender();
            }
            finally { cts.Dispose(); }
        });
    }

    private bool IsWanted(int index)
    {
        if (index < 0 || index >= _slots.Count) return false;
        var viewportHeight = ViewportHeight();
        // An unsized view counts every page as wanted, matching the one-page fallback in
        // UpdateVisiblePages.
        if (viewportHeight <= 0) return true;
        var viewTop = _vadj.Value;
        var viewBottom = viewTop + viewportHeight;
        var s = _slots[index];
        return s.YTop + s.HeightPx >= viewTop - PrefetchMargin && s.YTop <= viewBottom + PrefetchMargin;
    }

    private void ReportCenteredPage()
    {
        if (_slots.Count == 0) return;
        var viewportHeight = ViewportHeight();
        if (viewportHeight <= 0) return;
        var centre = _vadj.Value + viewportHeight / 2;
        var idx = 0;
        for (var i = 0; i < _slots.Count; i++)
        {
            if (centre < _slots[i].YTop) break;
            idx = i;
        }
        if (idx != _lastReportedPage)
        {
            _lastReportedPage = idx;
            PageChanged?.Invoke(idx);
        }
    }

    private void TryApplyPendingScroll()
    {
        if (_pendingScrollPage < 0 || _pendingScrollPage >= _slots.Count) return;
        var upper = _vadj.Upper;
        var pageSize = _vadj.PageSize;
        if (upper <= 0 || pageSize <= 0) return;  // not measured yet; retry on resize

        // The layout this scroll targets may not be in place yet: until the
        // adjustment's range reaches the content the relayout built, scrolling
        // would clamp against the old (or collapsed) extent and strand the
        // viewport. Leave the scroll pending; extent changes retry it.
        if (_expectedContentHeight > 0 && upper < _expectedContentHeight - 2) return;

        var page = _pendingScrollPage;
        // The target is placed one gap above the slot, so the grey gap above the page shows. For
        // page 0 this is 0, the column's top margin.
        var target = _slots[page].YTop - PageGap;
        target = Math.Clamp(target, 0, Math.Max(0, upper - pageSize));

        // Under a pending landing, _landingAnchor is the single source of truth;
        // it is measured inside the widest slot's frame, where a narrower slot
        // is centred with half the width difference on each side.
        double? postValue = null;
        if (_landingAnchor is { } la && la.Page == page)
        {
            var slot = _slots[page];
            var hadj = _scroller.GetHadjustment();
            // A narrower slot is centred in the widest one, plus the 1 px side margin from PageGap
            // / 16. For a 918 px widest slot and a 612 px slot: 1 + 153 = 154.
            var offset = 1 + (_maxSlotWidth - slot.WidthPx) / 2.0;
            var (y, h) = GALVORIX.Services.ZoomGestures.Land(
                la, slot.YTop, slot.WidthPx, slot.HeightPx, offset,
                upper, pageSize, hadj.Upper, hadj.PageSize);
            target = y;
            postValue = h;
        }
        // The landing anchor is cleared even when it was for another page, so it never applies to
        // a later, unrelated scroll.
        _landingAnchor = null;

        _pendingScrollPage = -1;
        // ReportCenteredPage only raises PageChanged when the index differs from
        // _lastReportedPage. Presetting it to the target page silences the event for a plain page
        // jump. -1 forces one report after an anchored landing, whose centred page may differ.
        _lastReportedPage = postValue == null ? page : -1;  // suppress PageChanged only for the page-top fallback
        StopKineticScroll();
        if (postValue is { } pv)
        {
            // The anchor's horizontal position.
            _scroller.GetHadjustment().Value = pv;
        }
        // The horizontal value is set before the vertical one, so the OnScrolled pass triggered
        // here already sees the final x.
        _vadj.Value = target;
        if (postValue != null) ReportCenteredPage();  // ...so suppress it above without losing tab sync
    }

    private void StopKineticScroll()
    {
        // Kinetic scroll has no public "stop now" API in GTK4; toggling the
        // property cancels the current inertia tick and interactive input
        // re-enables it on the next gesture.
        if (!_scroller.GetKineticScrolling()) return;
        // Setting the property off and then on stops the running inertia, but only if kinetic
        // scrolling was enabled.
        _scroller.SetKineticScrolling(false);
        _scroller.SetKineticScrolling(true);
    }

    /// <summary>Page nearest a scroller point, so points just outside a page
    /// (gaps, margins) still find one. Vertical distance weighs four times
    /// the horizontal distance.</summary>
    public (int index, double x, double y)? NearestPageAt(double x, double y)
    {
        (int, double, double)? best = null;
        var bestScore = double.MaxValue;
        // Mounted slots first; only when none of them is measurable do the
        // unmounted frames get a pass.
        for (var pass = 0; pass < 2 && best is null; pass++)
        for (var i = 0; i < _slots.Count; i++)
        {
            var s = _slots[i];
            if (pass == 0 && s.Canvas is null) continue;
            if (s.WidthPx <= 0 || s.HeightPx <= 0) continue;
            var w = s.Canvas as Widget ?? s.Frame;
            try
            {
                if (!_scroller.TranslateCoordinates(w, x, y, out var lx, out var ly)) continue;
                // dx is 0 inside the page's width, otherwise the distance past the nearer edge.
                var dx = Math.Max(Math.Max(-lx, 0), lx - s.WidthPx);
                // Vertical overshoot counts four times. A point 10 px above a page and 0 px
                // sideways scores 40, which beats 30 px to the side of another page.
                var dy = Math.Max(Math.Max(-ly, 0), ly - s.HeightPx) * 4 + dx;
                if (dy < bestScore)
                {
                    bestScore = dy;
                    best = (i, lx, ly);
                }
            }
            catch { }
        }
        return best;
    }

    /// <summary>Scrolls by dy logical px (clamped); returns what was applied.</summary>
    public double ScrollBy(double dy)
    {
        // Clamp against the adjustment's current range.
        var max = Math.Max(0, _vadj.Upper - _vadj.PageSize);
        var target = Math.Clamp(_vadj.Value + dy, 0, max);
        var applied = target - _vadj.Value;
        // Moves under half a pixel are reported as 0 and leave any pending page scroll untouched.
        if (Math.Abs(applied) < 0.5) return 0;
        // A manual scroll cancels any queued page scroll, so a later extent change cannot jump
        // back to it.
        _pendingScrollPage = -1;
        StopKineticScroll();
        _vadj.Value = target;
        return applied;
    }

    // ── Trackpad / wheel zoom (capture controllers on the host) ────────────

    // Pinch/Ctrl-wheel run on the CAPTURE phase so a zoom gesture consumes its
    // events before any scrolling logic can see them.
    private bool _pinching;
    private double _pinchStartZoom;
    private double _pinchTarget;
    private double _pinchApplied;
    private double _pinchX, _pinchY;     // initial focal point, continuous view coords
    private bool _pinchApplyQueued;
    private readonly GALVORIX.Services.ZoomGestures.WheelSteps _wheelSteps = new();

    // Ctrl+wheel — Chrome's cursor-anchored zoom, one zoom step per accumulated
    // wheel step.
    private bool OnScrollForZoom(EventControllerScroll c, double dy)
    {
        ModifierType state;
        try { state = c.GetCurrentEventState(); } catch { return false; }
        // A plain scroll resets the accumulated wheel steps, so a partial ctrl step does not carry
        // over.
        if (!state.HasFlag(ModifierType.ControlMask) || !_vm.HasDocument)
        {
            _wheelSteps.Reset();
            return false; // let the scroller handle plain scrolls
        }
        var surfaceUnits = false;
        try { surfaceUnits = c.GetUnit() == ScrollUnit.Surface; } catch { }

        var steps = _wheelSteps.Add(dy, surfaceUnits);
        if (steps != 0)
        {
            var target = PdfViewerViewModel.StepZoomBy(_vm.Zoom, steps);
            // The zoom is skipped while the view model is busy. The accumulated steps are still
            // consumed, so the wheel event is swallowed either way.
            if (Math.Abs(target - _vm.Zoom) > 0.000001 && !_vm.IsBusy)
            {
                // The anchor is captured before the zoom starts, so the Relayout that the zoom
                // triggers can land on it.
                AnchorNextZoomAtPointer();
                _vm.ZoomToAsync(target);
            }
        }
        return true; // consume the wheel — ctrl+wheel is zoom, not scroll
    }

    // The pointer position, refreshed on every motion over the host (in the
    // scroller's coordinate space): a keyboard shortcut, Find or toolbar zoom fires
    // no pointer event, so the anchor then falls back to the viewport centre.
    private double _pointerX = double.NaN, _pointerY = double.NaN;
    private Widget? _zoomHost;                      // the outer widget the pinch/mouse events ride on

    /// <summary>Wire the column's zoom gestures to the host widget the events
    /// actually ride on: pointer tracking, Ctrl+wheel and pinch.</summary>
    public void AttachZoomGestures(Widget host)
    {
        _zoomHost = host;

        var motion = EventControllerMotion.New();
        motion.OnEnter += (_, a) => TrackPointer(a.X, a.Y);
        motion.OnMotion += (_, a) => TrackPointer(a.X, a.Y);
        motion.OnLeave += (_, _) => { _pointerX = _pointerY = double.NaN; };
        host.AddController(motion);

        var scrollCtl = EventControllerScroll.New(EventControllerScrollFlags.Vertical);
        scrollCtl.SetPropagationPhase(PropagationPhase.Capture);
        scrollCtl.OnScroll += (controller, a) => OnScrollForZoom(controller, a.Dy);
        host.AddController(scrollCtl);

        var zoom = GestureZoom.New();
        zoom.SetPropagationPhase(PropagationPhase.Capture);
        zoom.OnBegin += (g, _) => BeginPinch(g);
        zoom.OnScaleChanged += (_, a) => PinchScaled(a.Scale);
        zoom.OnEnd += (_, _) => EndPinch();
        zoom.OnCancel += (_, _) => EndPinch();
        host.AddController(zoom);
    }

    private void TrackPointer(double hostX, double hostY)
    {
        if (_zoomHost is null) return;
        if (_zoomHost.TranslateCoordinates(_scroller, hostX, hostY, out var x, out var y))
        {
            _pointerX = x;
            _pointerY = y;
        }
    }

    // Continuous pinch: track the gesture's cumulative scale, apply a throttled
    // zoom while pinching and one final ZoomToAsync when it ends.
    private void BeginPinch(Gesture gesture)
    {
        if (!_vm.HasDocument) return;
        _pinching = true;
        // All three start at the current zoom, so the first scale event only applies once the
        // pinch target has moved away from it.
        _pinchStartZoom = _pinchTarget = _pinchApplied = _vm.Zoom;
        // The pinch's focal point is the gesture's bounding-box centre; without
        // one, the viewport centre.
        if (_zoomHost is { } host
            && gesture.GetBoundingBoxCenter(out var cx, out var cy)
            && host.TranslateCoordinates(_scroller, cx, cy, out var sx, out var sy))
        {
            _pinchX = sx;
            _pinchY = sy;
        }
        else (_pinchX, _pinchY) = ViewportCentre();
    }

    private void PinchScaled(double scale)
    {
        if (!_pinching) return;
        _pinchTarget = GALVORIX.Services.ZoomGestures.Pinch(_pinchStartZoom, scale);
        if (_pinchApplyQueued) return;
        _pinchApplyQueued = true;
        // Pinch steps are applied at most once per 120 ms. Scale events in between only update
        // _pinchTarget, and the timer applies the latest one.
        GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, 120, () => { _pinchApplyQueued = false; if (_pinching) ApplyPinch(false); return false; });
    }

    private void EndPinch()
    {
        if (!_pinching) return;
        _pinching = false;
        ApplyPinch(true);
    }

    private void ApplyPinch(bool force)
    {
        if (!_vm.HasDocument || _vm.IsBusy) return;
        // The final apply on release bypasses the intermediate threshold, so any remaining change,
        // however small, lands.
        var worth = force ? Math.Abs(_pinchTarget - _pinchApplied) > 0.0001
                          : GALVORIX.Services.ZoomGestures.PinchWorthApplying(_pinchApplied, _pinchTarget);
        if (!worth) return;
        _pinchApplied = _pinchTarget;
        // Every applied step re-anchors at the pinch's initial focal point, so the content under
        // the fingers stays put across the throttled relayouts.
        AnchorNextZoom(_pinchX, _pinchY);
        _vm.ZoomToAsync(_pinchTarget);
    }

    // Anchor the next zoom to the pointer when available, else keep the
    // viewport centre (PDFStudio "zoom to centre").
    public void AnchorNextZoomAtPointer()
    {
        if (double.IsNaN(_pointerX) || double.IsNaN(_pointerY)) { AnchorNextZoomAtCentre(); return; }
        AnchorNextZoom(_pointerX, _pointerY);
    }

    public void AnchorNextZoomAtCentre()
    {
        var (cx, cy) = ViewportCentre();
        AnchorNextZoom(cx, cy);
    }

    public void AnchorNextZoom(double x, double y)
    {
        _zoomAnchor = AnchorAt(x, y);
        _zoomAnchorTaken = DateTime.UtcNow;
    }

    public void ClearZoomAnchor() => _zoomAnchor = null;

    /// <summary>Returns the zoom anchor once, and only while it is still
    /// fresh: the relayout it was meant for normally follows within a frame.</summary>
    private GALVORIX.Services.ZoomGestures.Anchor? TakeZoomAnchor()
    {
        var anchor = _zoomAnchor;
        _zoomAnchor = null;
        // An anchor older than two seconds is discarded, but it is always cleared, so it is used
        // at most once.
        return anchor is null || DateTime.UtcNow - _zoomAnchorTaken > TimeSpan.FromSeconds(2) ? null : anchor;
    }

    private (double x, double y) ViewportCentre()
    {
        var w = _scroller.GetWidth();
        var h = ViewportHeight();
        return (w > 0 ? w / 2.0 : 0, h > 0 ? h / 2.0 : 0);
    }

    /// <summary>Turns a continuous-view point (scroller coordinates) into a
    /// slot-local Anchor; off the pages it falls back to the slot whose span
    /// covers that scroll position, clamped into the page.</summary>
    private GALVORIX.Services.ZoomGestures.Anchor? AnchorAt(double x, double y)
    {
        if (_slots.Count == 0) return null;
        // A slot with a zero size would give non-finite fractions, so it is skipped here.
        if (PageAt(x, y) is { } hit && _slots[hit.index].WidthPx > 0 && _slots[hit.index].HeightPx > 0)
            return new GALVORIX.Services.ZoomGestures.Anchor(hit.index,
                hit.x / _slots[hit.index].WidthPx, hit.y / _slots[hit.index].HeightPx, x, y);

        // Between pages: use the slot whose span covers this scroll position and
        // measure the X within its own frame, clamped to the page.
        var docY = _vadj.Value + y;
        var top = 0;
        for (var i = 0; i < _slots.Count; i++)
        {
            if (docY < _slots[i].YTop) break;
            top = i;
        }
        var s = _slots[top];
        if (s.WidthPx <= 0 || s.HeightPx <= 0) return null;
        // The fraction is clamped into 0..1, so a point in the gap below a page anchors to its
        // bottom edge.
        var yfrac = Math.Clamp((docY - s.YTop) / s.HeightPx, 0.0, 1.0);
        // If the frame cannot be located, the anchor uses the page's horizontal centre.
        var xfrac = 0.5;
        try
        {
            if (s.Frame.TranslateCoordinates(_scroller, 0, 0, out var fx, out _))
                xfrac = Math.Clamp((x - fx) / s.WidthPx, 0.0, 1.0);
        }
        catch { }
        return new GALVORIX.Services.ZoomGestures.Anchor(top, xfrac, yfrac, x, y);
    }
}
