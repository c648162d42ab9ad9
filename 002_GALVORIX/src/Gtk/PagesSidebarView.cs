using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;
using GALVORIX.Services;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gtk;

namespace GALVORIX.Gtk;

/// <summary>
/// The Pages sidebar: a scrolling column of thumbnails with a header of
/// actions above it - the left edge of the window.
/// * Thumbnails render on a queue for the cells in view and evict least
///   recently used beyond a cap, so memory is bounded.
/// * The current page is highlighted and scrolled into view.
/// * Right-click gives per-page and blank-space menus.
/// * Dragging a thumbnail reorders the pages.
/// </summary>
internal sealed class PagesSidebarView
{
    /// <summary>
    /// Header of the page-delete confirmation.
    /// </summary>
    internal const string ThumbnailDeleteTitle = "Delete Page";

    private readonly Dictionary<PageAction, (Button Button, Image Image)> _actions = new();
    private readonly Func<int, int, Task<Gdk.Texture?>> _render;
    private readonly ScrolledWindow _scroller;
    private readonly Box _content;
    private long _clock;
    private readonly List<Cell> _cells = [];
    private readonly Queue<int> _queue = new();
    private readonly Label _count;
    private readonly Box _list;
    private Button _rotate = null!;
    private Image _rotateImage = null!;
    private readonly Label _noPages;
    private readonly UiTimer _redraw;
    private bool _pumping;
    private int _revision;
    private readonly PdfViewerViewModel _vm;
    private readonly HashSet<int> _queued = [];
    private int _epoch = -1;
    private SizeD _slot = new(116, 150); // cell size for the open document's portrait pages
    private int _current = -1;
    private readonly Box _root;

    private bool _dragging;
    private bool _dragEndedPress;
    private Widget? _dragCell;
    private double _dragStartX;
    private double _dragStartY;
    private double _dragOffX;
    private double _dragOffY;
    private Cell? _dropMarked;
    private uint _dragScroll;
    private double _dragScrollSpeed;
    private int _dragFrom = -1;
    private int _dropGap = -1;

    public PagesSidebarView(PdfViewerViewModel vm, Func<int, int, Task<Gdk.Texture?>> render)
    {
        _vm = vm;
        _render = render;

        _root = GtkUi.Box(Orientation.Horizontal);
        _root.AddCssClass("pages-sidebar");
        // Fixed width, always - the caller pins only this box's position, so
        // the page can never move no matter what lands in the column.
        var column = GtkUi.Box(Orientation.Vertical);
        column.SetSizeRequest(200, -1);
        column.Vexpand = true;
        column.Hexpand = false;
        _root.Hexpand = false;

        var head = GtkUi.Box(Orientation.Vertical, 8);
        head.AddCssClass("pages-header");

        var header = GtkUi.Box(Orientation.Horizontal, 6);
        var title = new Label { Xalign = 0, Hexpand = true };
        title.SetText("Pages");
        title.AddCssClass("pages-title");
        header.Append(title);
        _count = new Label { Xalign = 1 };
        _count.AddCssClass("pages-count");
        header.Append(_count);
        head.Append(header);

        var actions = GtkUi.Box(Orientation.Horizontal);
        actions.AddCssClass("pages-actions");
        actions.SetSizeRequest(-1, 28);
        foreach (var action in PageActions.All)
        {
            // A hair before each group of actions after the first.
            if (PageActions.StartsGroup(action) && _actions.Count > 0)
            {
                var hair = Separator.New(Orientation.Vertical);
                hair.AddCssClass("pages-hair");
                actions.Append(hair);
            }

            var image = new Image
            {
                Valign = Align.Center,
                Halign = Align.Center
            };
            image.SetPixelSize(16);
            var button = Button.New();
            button.SetChild(image);
            button.AddCssClass("flat");
            button.AddCssClass("pages-action");
            button.Hexpand = true;
            button.CanFocus = false;
            button.FocusOnClick = false;
            var chosen = action;
            // Posted so the action starts after the click handler returns.
            button.OnClicked += (_, _) => UiDispatcher.Post(() => _vm.RunPageActionAsync(chosen, "sidebar"));
            _actions[action] = (button, image);
            actions.Append(button);
        }

        // Rotate, beside the edits rather than under them. A click turns the
        // page clockwise; the right-click menu carries both directions.
        _rotateImage = new Image { Valign = Align.Center, Halign = Align.Center };
        _rotateImage.SetPixelSize(16);
        _rotate = Button.New();
        _rotate.SetChild(_rotateImage);
        _rotate.AddCssClass("flat");
        _rotate.AddCssClass("pages-action");
        _rotate.Hexpand = true;
        _rotate.CanFocus = false;
        _rotate.FocusOnClick = false;
        _rotate.SetName("pages.action.rotate");
        _rotate.OnClicked += (_, _) => UiDispatcher.Post(() => _vm.RotatePageAsync(RotateDirection.Right, "sidebar", null));

        var rotateMenu = GestureClick.New();
        rotateMenu.SetButton(3);
        rotateMenu.OnPressed += (_, p) => ShowRotateMenu(p.X, p.Y);
        _rotate.AddController(rotateMenu);
        actions.Append(_rotate);

        head.Append(actions);
        column.Append(head);

        _list = GtkUi.Box(Orientation.Vertical, 5);
        _list.AddCssClass("pages-list");
        _list.Halign = Align.Center;
        _list.Valign = Align.Start;

        _noPages = new Label { Vexpand = true, Valign = Align.Start };
        _noPages.SetText("No pages");
        _noPages.AddCssClass("muted");
        _noPages.Visible = false;

        // The list and the blank space below it; a right-click anywhere here
        // opens the column menu.
        _content = GtkUi.Box(Orientation.Vertical);
        _content.Vexpand = true;
        _content.Append(_noPages);
        _content.Append(_list);
        var columnMenu = GestureClick.New();
        columnMenu.SetButton(3);
        columnMenu.OnPressed += (_, p) => ShowColumnMenu(p.X, p.Y);
        _content.AddController(columnMenu);

        // Only the list scrolls, and only vertically.
        _scroller = new ScrolledWindow { Vexpand = true, Hexpand = true };
        _scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scroller.SetChild(_content);
        _scroller.GetVadjustment().OnValueChanged += (_, _) => RequestVisible();
        column.Append(_scroller);

        _root.Append(column);
        var edge = Separator.New(Orientation.Vertical);
        edge.AddCssClass("pages-edge");
        _root.Append(edge);

        _redraw = new UiTimer { Interval = PageThumbnail.RedrawDelay };
        _redraw.Tick += () =>
        {
            // Stopped first so the timer fires once per Invalidate burst rather than repeating.
            _redraw.Stop();
            RequestVisible();
        };

        SyncGlyphs();
    }

    public Widget Widget => _root;

    /// <summary>
    /// Rebuild the list from the open document.
    /// </summary>
    public void Rebuild()
    {
        // The epoch is taken before Refresh runs below, so Refresh finds the epoch and cell count
        // matching and does not call Rebuild again.
        _epoch = _vm.DocumentEpoch;
        _queue.Clear();
        _queued.Clear();

        // Each pass removes the current first child, so the loop ends when the list is empty.
        for (var child = _list.GetFirstChild(); child is not null; child = _list.GetFirstChild())
            _list.Remove(child);
        _cells.Clear();

        var count = _vm.HasDocument ? _vm.PageCount : 0;

        // Every cell is sized from the first page's fit, so pages of another
        // shape sit inside the same slot rather than shifting the list.
        if (count > 0)
        {
            var (w, h) = _vm.PageSizePoints(0);
            // A non-positive width or height from the view model falls back to the default size,
            // so the slot is never built from a zero or negative page.
            _slot = PageThumbnail.Slot(new SizeD(w > 0 ? w : 612, h > 0 ? h : 792));
        }

        SessionTrail.Mark("sidebar", $"rebuild cells={count} epoch={_epoch} current={_vm.PageIndex}");
        for (var index = 0; index < count; index++)
        {
            _cells.Add(BuildCell(index));
        }
        SessionTrail.Mark("sidebar", $"rebuilt cells={_cells.Count}");

        _noPages.Visible = count == 0;
        // Reset to -1 so the Refresh below sees a change and marks the current cell in the fresh
        // list.
        _current = -1;
        Refresh();
        // Posted rather than run now because RowSpan and IsInView need the new cells to have been
        // laid out; before that, TranslateCoordinates can fail and nothing would centre or queue.
        UiDispatcher.Post(() =>
        {
            CentreCurrent();
            RequestVisible();
        });
    }

    private Cell BuildCell(int index)
    {
        var column = GtkUi.Box(Orientation.Vertical, 3);
        column.AddCssClass("pages-cell");
        column.Halign = Align.Center;
        column.Valign = Align.Start;
        column.Vexpand = false;

        var frame = GtkUi.Box(Orientation.Vertical);
        frame.AddCssClass("pages-ring");
        frame.Halign = Align.Center;

        var (pageWidth, pageHeight) = PageSizeFor(index);
        // The page's fitted thumbnail is centred in a slot of fixed size, so
        // every cell takes the same room in the column.
        var fitted = PageThumbnail.Fitted(new SizeD(pageWidth, pageHeight), _slot);
        var slot = GtkUi.Box(Orientation.Vertical);
        slot.SetSizeRequest((int)System.Math.Round(_slot.Width), (int)System.Math.Round(_slot.Height));
        slot.Hexpand = false;
        slot.Vexpand = false;

        var thumb = GtkUi.Box(Orientation.Vertical);
        thumb.AddCssClass("pages-thumb");
        thumb.SetSizeRequest((int)System.Math.Round(fitted.Width), (int)System.Math.Round(fitted.Height));
        var overlay = Overlay.New();
        overlay.SetChild(thumb);
        overlay.Halign = Align.Center;
        overlay.Valign = Align.Center;
        overlay.Hexpand = false;
        overlay.Vexpand = true;
        var picture = Picture.New();
        picture.SetCanShrink(true);
        overlay.AddOverlay(picture);
        slot.Append(overlay);
        frame.Append(slot);
        column.Append(frame);

        var number = new Label { Halign = Align.Center };
        number.SetText(PagesSidebarLayout.ThumbnailNumber(index));
        number.AddCssClass("pages-number");
        column.Append(number);
        column.TooltipText = PagesSidebarLayout.ThumbnailLabel(index);

        var click = GestureClick.New();
        click.OnPressed += (_, _) =>
        {
            // A fresh press has no drag behind it yet.
            _dragEndedPress = false;
        };
        click.OnReleased += (_, _) =>
        {
            if (_dragEndedPress)
            {
                // The release that ended a drag - the page lands where it was
                // dropped, so do not also navigate to it.
                _dragEndedPress = false;
                return;
            }
            _vm.GoToPage(index);
        };
        column.AddController(click);

        AttachDrag(column, index);

        var hover = EventControllerMotion.New();
        hover.OnEnter += (_, _) => frame.AddCssClass("hover");
        hover.OnLeave += (_, _) => frame.RemoveCssClass("hover");
        column.AddController(hover);

        _list.Append(column);
        return new Cell { Index = index, Root = column, Frame = frame, Picture = picture, Number = number };
    }

    private (double Width, double Height) PageSizeFor(int index)
    {
        var (w, h) = _vm.PageSizePoints(index);
        // Same fallback as the slot in Rebuild, so a page with no usable size still gets a cell of
        // real dimensions.
        return (w > 0 ? w : 612, h > 0 ? h : 792);
    }

    /// <summary>
    /// Refresh counts, actions, and current highlight.
    /// </summary>
    public void Refresh()
    {
        // Cells built for another document, or a page count that no longer
        // matches, mean the list is not the document: rebuild it.
        if (_epoch != _vm.DocumentEpoch || _cells.Count != (_vm.HasDocument ? _vm.PageCount : 0))
        {
            // Rebuild ends by calling Refresh, and the epoch and count then match, so this runs at
            // most once per call.
            Rebuild();
            return;
        }
        var count = _vm.HasDocument ? _vm.PageCount : 0;
        _count.SetText(count > 0 ? PagesSidebarLayout.CountText(count) : string.Empty);

        var context = _vm.PageActionContext;
        foreach (var (action, pair) in _actions)
        {
            pair.Button.Sensitive = PageActions.IsAvailable(action, context);
            pair.Button.TooltipText = PageActions.Help(action, context);
        }

        _rotate.Sensitive = _vm.CanRotatePages;
        _rotate.TooltipText = RotateHelp(RotateDirection.Right);

        // The page index is clamped into the list, so a stale index past the end still highlights
        // the last cell; with no pages this stays -1 and nothing is marked.
        var current = count > 0 ? System.Math.Clamp(_vm.PageIndex, 0, count - 1) : -1;
        if (current != _current)
        {
            if (_current >= 0 && _current < _cells.Count) MarkCurrent(_cells[_current], false);
            _current = current;
            if (_current >= 0) MarkCurrent(_cells[_current], true);
            // Posted so the scroll runs after any pending layout of the newly marked cell.
            UiDispatcher.Post(KeepCurrentVisible);
        }
    }

    /// <summary>
    /// Mark or unmark the current page: the ring and the number badge take
    /// the current style, and the tooltip says so.
    /// </summary>
    private static void MarkCurrent(Cell cell, bool current)
    {
        if (current)
        {
            cell.Frame.AddCssClass("current");
            cell.Number.AddCssClass("current");
            cell.Root.TooltipText = PagesSidebarLayout.ThumbnailLabel(cell.Index) + " (Current page)";
        }
        else
        {
            cell.Frame.RemoveCssClass("current");
            cell.Number.RemoveCssClass("current");
            cell.Root.TooltipText = PagesSidebarLayout.ThumbnailLabel(cell.Index);
        }
    }

    /// <summary>
    /// Revisions moved: repaint the cells now on screen.
    /// </summary>
    public void Invalidate()
    {
        // Bumping the revision makes every drawn cell stale, but the redraw waits for the timer so
        // a burst of edits causes one repaint.
        _revision++;
        _redraw.Stop();
        // Stop then Start restarts the delay, so each new Invalidate pushes the repaint back.
        _redraw.Start();
    }

    /// <summary>
    /// Render the action glyphs in the theme's text colour.
    /// </summary>
    public void SyncGlyphs()
    {
        foreach (var (action, pair) in _actions)
        {
            var glyph = GlyphFor(action);
            var bytes = ToolbarGlyphs.RenderPng(glyph, GalvorixTheme.Palette.Text, 32);
            if (bytes is not null)
            {
                try { pair.Image.SetFromPaintable(Gdk.Texture.NewFromBytes(GLib.Bytes.New(bytes))); }
                catch { /* keep the previous glyph */ }
            }
        }

        var rotate = ToolbarGlyphs.RenderPng(ToolbarGlyph.RotateRight, GalvorixTheme.Palette.Text, 32);
        if (rotate is not null)
        {
            try { _rotateImage.SetFromPaintable(Gdk.Texture.NewFromBytes(GLib.Bytes.New(rotate))); }
            catch { /* keep the previous glyph */ }
        }
    }

    /// <summary>
    /// Why the rotate button cannot act, or which way it turns the current
    /// page.
    /// </summary>
    private string RotateHelp(RotateDirection direction)
    {
        if (_vm.RotateUnavailableReason is { } reason) return reason;
        // Clamped so an out-of-range index, or a document with no pages, still names a page: with
        // PageCount 0 this gives page 1.
        var page = System.Math.Clamp(_vm.PageIndex, 0, System.Math.Max(0, _vm.PageCount - 1)) + 1;
        return PdfViewerViewModel.RotateLabel(page, direction);
    }

    private void ShowRotateMenu(double x, double y)
    {
        var popover = Popover.New();
        popover.SetParent(_rotate);
        popover.SetHasArrow(false);
        popover.SetPointingTo(new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        popover.SetPosition(PositionType.Bottom);

        var column = GtkUi.Box(Orientation.Vertical, 2);
        column.MarginTop = column.MarginBottom = column.MarginStart = column.MarginEnd = 6;

        foreach (var direction in new[] { RotateDirection.Left, RotateDirection.Right })
        {
            var button = Button.NewWithLabel(PageRotate.Title(direction));
            button.AddCssClass("flat");
            button.SetHalign(Align.Fill);
            if (button.GetChild() is Label label) label.Xalign = 0;
            button.Sensitive = _vm.CanRotatePages;
            var chosen = direction;
            button.OnClicked += (_, _) =>
            {
                popover.Popdown();
                UiDispatcher.Post(() => _vm.RotatePageAsync(chosen, "sidebar", null));
            };
            column.Append(button);
        }

        popover.SetChild(column);
        // Posted for the same reason: unparenting inside the closed signal would remove the
        // popover while it is still handling it.
        popover.OnClosed += (_, _) => UiDispatcher.Post(() =>
        {
            try { popover.Unparent(); }
            catch { /* the button went first */ }
        });
        popover.Popup();
    }

    /// <summary>
    /// Right-click anywhere in the column and dispatch by kind: a page gets
    /// the thumbnail menu, blank space the blank-space menu.
    /// </summary>
    private void ShowColumnMenu(double x, double y)
    {
        if (!_vm.HasDocument || _cells.Count == 0) return;
        var hit = PagesSidebarHitTest.At(ColumnRows(), x, y);
        // A hit outside the list of cells opens no menu.
        if (hit.Index < 0 || hit.Index >= _cells.Count) return;

        switch (hit.Kind)
        {
            case PagesSidebarHitTest.Kind.Page:
                // Anchor the menu on the cell, at the pointer.
                var cell = _cells[hit.Index].Root;
                // The pointer is in content coordinates; the popover is parented on the cell, so
                // it must be moved into the cell's.
                if (!_content.TranslateCoordinates(cell, x, y, out var cx, out var cy)) return;
                ShowThumbnailMenu(hit.Index, cell, cx, cy);
                break;
            case PagesSidebarHitTest.Kind.Blank:
                ShowBlankMenu(hit.Index, x, y);
                break;
        }
    }

    /// <summary>
    /// The column's rows for <see cref="PagesSidebarHitTest"/>, in the
    /// content box's coordinates. A cell that cannot be placed takes the
    /// previous row's top.
    /// </summary>
    private List<PagesSidebarHitTest.Row> ColumnRows()
    {
        RectD Box(Widget w) => GtkBounds.BorderBox(w, _content);

        var rows = new List<PagesSidebarHitTest.Row>(_cells.Count);
        foreach (var cell in _cells)
        {
            // A cell that cannot be translated reuses the previous row's top, and the first such
            // cell uses 0, so the tops stay in order for the hit test.
            var top = cell.Root.TranslateCoordinates(_content, 0, 0, out _, out var y)
                ? y
                : (rows.Count > 0 ? rows[^1].Top : 0);
            rows.Add(new PagesSidebarHitTest.Row(top, Box(cell.Frame), Box(cell.Number)));
        }
        return rows;
    }

    /// <summary>
    /// Right-click menu for a page thumbnail.
    /// </summary>
    private void ShowThumbnailMenu(int index, Widget cell, double x, double y)
    {
        // The index is checked against the view model again, since the page count may have changed
        // since the hit test.
        if (!_vm.HasDocument || index < 0 || index >= _vm.PageCount) return;
        ShowPageMenu("thumbnail", _vm.PageMenuItems(index), index, cell, x, y);
    }

    /// <summary>
    /// Right-click menu for the blank space in the Pages column.
    /// </summary>
    private void ShowBlankMenu(int index, double x, double y)
    {
        if (!_vm.HasDocument || index < 0 || index >= _vm.PageCount) return;
        ShowPageMenu("blank", _vm.BlankSpaceMenuItems(index), index, _content, x, y);
    }

    private void ShowPageMenu(
        string name,
        IReadOnlyList<PdfViewerViewModel.PageMenuItem> items,
        int index,
        Widget parent,
        double x,
        double y)
    {
        var popover = Popover.New();
        popover.SetParent(parent);
        popover.SetHasArrow(false);
        popover.SetPointingTo(new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        popover.SetPosition(PositionType.Bottom);

        var column = GtkUi.Box(Orientation.Vertical, 2);
        column.MarginTop = column.MarginBottom = column.MarginStart = column.MarginEnd = 6;
        foreach (var item in items)
        {
            if (item.SeparatorBefore) column.Append(Separator.New(Orientation.Horizontal));
            var button = Button.NewWithLabel(item.Title);
            button.AddCssClass("flat");
            button.SetHalign(Align.Fill);
            if (button.GetChild() is Label lbl) lbl.Xalign = 0;
            button.Sensitive = item.Enabled;
            button.TooltipText = item.Tooltip;
            var command = item.Command;
            button.OnClicked += (_, _) =>
            {
                popover.Popdown();
                UiDispatcher.Post(() => _vm.RunPageMenuItemAsync(index, command));
            };
            column.Append(button);
        }
        popover.SetChild(column);
        // Unparent only once the close has finished, not inside the signal.
        popover.OnClosed += (_, _) => GLib.Functions.IdleAdd(200, () =>
        {
            try { popover.Unparent(); }
            catch { /* the pane or window went first */ }
            return false;
        });
        popover.Popup();
    }

    private static ToolbarGlyph GlyphFor(PageAction action) => action switch
    {
        PageAction.Organize => ToolbarGlyph.PageOrganize,
        PageAction.InsertBlank => ToolbarGlyph.PageInsert,
        PageAction.Merge => ToolbarGlyph.PageMerge,
        PageAction.Split => ToolbarGlyph.PageSplit,
        PageAction.Delete => ToolbarGlyph.PageDelete,
        PageAction.MoveUp => ToolbarGlyph.PageUp,
        _ => ToolbarGlyph.PageDown,
    };

    private (double Top, double Bottom)? RowSpan(Cell cell)
    {
        if (!cell.Root.TranslateCoordinates(_list, 0, 0, out _, out var y)) return null;
        return (y, y + cell.Root.GetHeight());
    }

    /// <summary>
    /// Centre the current page's cell vertically in the column.
    /// </summary>
    public void CentreCurrent()
    {
        if (_current < 0 || _current >= _cells.Count) return;
        if (RowSpan(_cells[_current]) is not { } row) return;
        var vadjustment = _scroller.GetVadjustment();
        // Example: a row at 300 to 450 in a viewport 400 high gives 375 - 200 = 175.
        var target = (row.Top + row.Bottom) / 2 - vadjustment.PageSize / 2;
        // The upper bound is Upper minus PageSize; Max keeps it at Lower when the content is
        // shorter than the viewport, so the clamp range is never inverted.
        vadjustment.Value = System.Math.Clamp(target, vadjustment.Lower, System.Math.Max(vadjustment.Lower, vadjustment.Upper - vadjustment.PageSize));
    }

    private void KeepCurrentVisible()
    {
        if (_current < 0 || _current >= _cells.Count) return;
        if (RowSpan(_cells[_current]) is not { } row) return;
        var vadjustment = _scroller.GetVadjustment();
        var (top, bottom) = row;
        // A cell already fully on screen stays put - no scroll on ordinary
        // page turns, only when the current page is about to be clipped.
        if (top < vadjustment.Value)
        {
            vadjustment.Value = top;
        }
        else if (bottom > vadjustment.Value + vadjustment.PageSize)
        {
            vadjustment.Value = bottom - vadjustment.PageSize;
        }
    }

    /// <summary>
    /// Whether a cell's row overlaps the viewport, plus one slot of margin
    /// either way so scrolling reaches a thumbnail before it enters.
    /// </summary>
    private bool IsInView(Cell cell)
    {
        if (RowSpan(cell) is not { } row) return false;
        var vadjustment = _scroller.GetVadjustment();
        // One slot of margin: a cell up to a slot's height outside the viewport still counts as in
        // view.
        var margin = _slot.Height;
        return row.Bottom >= vadjustment.Value - margin
            && row.Top <= vadjustment.Value + vadjustment.PageSize + margin;
    }

    /// <summary>
    /// Queue the cells in view that are not drawn for this revision, in
    /// reading order, and start drawing them.
    /// </summary>
    public void RequestVisible()
    {
        // An unmapped sidebar has no layout, so no row positions can be found and nothing would be
        // judged in view.
        if (!_root.GetMapped()) return;

        foreach (var cell in _cells)
        {
            // A thumbnail already drawn and on screen counts as used.
            var visible = IsInView(cell);
            // Only cells already drawn and on screen advance the clock, so eviction drops what has
            // been off screen longest.
            if (visible && cell.HasImage) cell.LastUsed = ++_clock;
            // _queued.Add returns false for an index already waiting, so repeated scroll events
            // never queue a cell twice.
            if (cell.DrawnRevision != _revision && visible && _queued.Add(cell.Index))
            {
                _queue.Enqueue(cell.Index);
            }
        }

        if (!_pumping)
        {
            // One pump at a time; a pump already running drains the cells queued here too.
            _ = PumpAsync();
        }
    }

    /// <summary>
    /// Keep at most 120 thumbnails drawn, dropping the least recently used
    /// off-screen ones first.
    /// </summary>
    private void EvictBeyondCapacity()
    {
        var drawn = 0;
        foreach (var cell in _cells)
        {
            if (cell.HasImage) drawn++;
        }
        // With 120 or fewer images drawn nothing is dropped.
        if (drawn <= 120) return;

        // Only off-screen cells are candidates, so when more than 120 are in view the count stays
        // above the cap. The list is copied before the loop changes HasImage.
        foreach (var cell in _cells.Where(c => c.HasImage && !IsInView(c)).OrderBy(c => c.LastUsed).ToList())
        {
            if (drawn <= 120) break;
            cell.Picture.SetPaintable(null);
            cell.HasImage = false;
            // -1 matches no revision, so the cell is drawn again when it scrolls back into view.
            cell.DrawnRevision = -1;
            drawn--;
        }
    }

    private async Task PumpAsync()
    {
        _pumping = true;
        try
        {
            while (_queue.Count > 0)
            {
                var index = _queue.Dequeue();
                // Removed from the set as it leaves the queue, so the same cell can be queued
                // again later.
                _queued.Remove(index);
                if (index < 0 || index >= _cells.Count) continue;
                var cell = _cells[index];
                // A cell scrolled away while waiting is skipped; it is queued again when it
                // returns.
                if (cell.DrawnRevision == _revision || !IsInView(cell)) continue;

                // Epoch and revision are taken before the await, since either may change while the
                // page renders.
                var epoch = _epoch;
                var revision = _revision;
                var (w, h) = PageSizeFor(index);
                // Drawn at twice the monitor's scale, so the thumbnail stays
                // crisp.
                var fitted = PageThumbnail.Fitted(new SizeD(w, h), _slot);
                var scale = 2;
                // Example: a scale factor of 1 gives 2, a factor of 2 gives 4; a fitted width of
                // 100 then renders 200 or 400 pixels wide. Any failure to read the factor keeps 2.
                try { scale = System.Math.Max(2, _root.GetScaleFactor() * 2); } catch { /* offscreen */ }
                var pixelWidth = (int)System.Math.Round(fitted.Width * scale);
                Gdk.Texture? texture = null;
                try
                {
                    texture = await _render(index, pixelWidth);
                }
                catch (System.Exception ex)
                {
                    // A page that would not draw leaves a trace rather than a
                    // grey thumbnail and silence.
                    DiagnosticLogBuffer.Shared.Warn("pages-sidebar", "A thumbnail failed to draw.", ex);
                }

                // After the await the document may have been reloaded or the list rebuilt; a
                // result for an old epoch or a replaced cell is dropped, not painted onto the new
                // list.
                if (epoch != _epoch || index >= _cells.Count || _cells[index] != cell) continue;
                if (texture is not null)
                {
                    cell.Picture.SetPaintable(texture);
                    // The revision stored is the one taken before rendering, so an Invalidate
                    // during the render leaves the cell stale and it is drawn again.
                    cell.DrawnRevision = revision;
                    cell.DrawnWidth = pixelWidth;
                    cell.HasImage = true;
                    cell.LastUsed = ++_clock;
                    // Eviction runs after each new image, so the count exceeds the cap by at most
                    // one before trimming.
                    EvictBeyondCapacity();
                }
                else
                {
                    // A page that would not draw is not redrawn every time it
                    // scrolls into view - within this revision it stays a grey
                    // cell.
                    cell.DrawnRevision = revision;
                }
                texture = null;
            }
        }
        finally
        {
            // Cleared in finally so a throw still lets the next RequestVisible start a new pump.
            _pumping = false;
        }
    }

    // === Page drag-reorder ===
    // Dragging a thumbnail past the drag threshold shows a drop line at the
    // gap under the pointer; releasing moves the page there, if the move
    // changes anything and the document allows it.

    /// <summary>
    /// True while a page drag owns the gesture.
    /// </summary>
    public bool IsDraggingPage => _dragging;

    private void AttachDrag(Widget root, int index)
    {
        var drag = GestureDrag.New();

        drag.OnDragBegin += (_, a) =>
        {
            _dragFrom = index;
            _dragging = false;
            _dragCell = root;
            _dragStartX = a.StartX;
            _dragStartY = a.StartY;
            _dragOffX = _dragOffY = 0;
        };
        drag.OnDragUpdate += (_, a) => DragUpdate(a.OffsetX, a.OffsetY);
        drag.OnDragEnd += (_, a) => DragEnd(a.OffsetX, a.OffsetY);
        drag.OnCancel += (_, _) => CancelDrag();

        root.AddController(drag);
    }

    /// <summary>
    /// Single-page documents and read-only ones have nothing to reorder.
    /// </summary>
    private bool CanReorder => _vm.HasDocument && !_vm.IsBusy && _vm.PageCount > 1 && (_vm.PageActionContext with { CurrentIndex = 0 }) is var context
                               && PageActions.IsAvailable(PageAction.MoveDown, context);

    /// <summary>
    /// Gtk's drag threshold - the distance a press may move before it is a
    /// drag, so a click's jitter stays a click.
    /// </summary>
    private static double DragThreshold()
    {
        try
        {
            var threshold = global::Gtk.Settings.GetDefault()?.GtkDndDragThreshold ?? 8;
            return threshold > 0 ? threshold : 8;
        }
        catch { return 8; }
    }

    private void DragUpdate(double offsetX, double offsetY)
    {
        if (_dragFrom < 0 || _dragCell is null) return;
        _dragOffX = offsetX;
        _dragOffY = offsetY;

        if (!_dragging)
        {
            // Until the pointer moves past the threshold a press stays a click and no drop line is
            // shown.
            if (System.Math.Sqrt(offsetX * offsetX + offsetY * offsetY) < DragThreshold()) return;
            // A document that cannot be reordered ends the gesture here: with _dragFrom at -1
            // later updates return at once and DragEnd does nothing.
            if (!CanReorder) { _dragFrom = -1; return; }
            _dragging = true;
            // The release that ends this drag must not also navigate.
            _dragEndedPress = true;
        }

        UpdateDrop();
        UpdateDragScroll();
    }

    /// <summary>
    /// Find the gap under the pointer from the cells' own rows, and show
    /// the drop line there.
    /// </summary>
    private void UpdateDrop()
    {
        if (_dragCell is null) return;

        double pointerY;
        try
        {
            // The pointer, in the dragged cell's coordinates, mapped into the
            // list's.
            if (!_dragCell.TranslateCoordinates(_list, _dragStartX + _dragOffX, _dragStartY + _dragOffY, out _, out pointerY))
                return;
        }
        catch { return; }

        // Above a cell is the gap before it; within it, its middle decides;
        // below every cell is the gap after the last.
        var gap = -1;
        // Cells whose row cannot be placed are skipped. A pointer below every placed row leaves
        // gap at one past the last, the end of the list.
        for (var i = 0; i < _cells.Count; i++)
        {
            if (RowSpan(_cells[i]) is not { } span) continue;
            if (pointerY < span.Top) { gap = i; break; }
            if (pointerY <= span.Bottom)
            {
                gap = PageReorder.Gap(i, PageReorder.IsPastMiddle(pointerY - span.Top, span.Bottom - span.Top));
                break;
            }
            gap = i + 1;
        }

        ShowDropLine(gap);
    }

    /// <summary>
    /// Mark the cell after the gap, or the last cell for the end of the
    /// list; a move that changes nothing draws no line at all.
    /// </summary>
    private void ShowDropLine(int gap)
    {
        ClearDropLine();
        _dropGap = gap;
        // _dropGap is kept even when no line shows, but DragEnd moves nothing then because
        // Destination returns null again.
        if (gap < 0 || _cells.Count == 0 || PageReorder.Destination(_dragFrom, gap, _cells.Count) is null) return;

        if (gap < _cells.Count)
        {
            _dropMarked = _cells[gap];
            _dropMarked.Root.AddCssClass("drop-before");
        }
        else
        {
            _dropMarked = _cells[^1];
            _dropMarked.Root.AddCssClass("drop-after");
        }
    }

    private void ClearDropLine()
    {
        var cell = _dropMarked;
        if (cell is null) return;
        cell.Root.RemoveCssClass("drop-before");
        cell.Root.RemoveCssClass("drop-after");
        _dropMarked = null;
    }

    private void DragEnd(double offsetX, double offsetY)
    {
        StopDragScroll();

        if (!_dragging)
        {
            // A press that never passed the threshold is a click; only the drag state is cleared
            // and the release navigates.
            _dragFrom = -1;
            return;
        }

        _dragOffX = offsetX;
        _dragOffY = offsetY;
        // The final offset can differ from the last update, so the gap is found again before it is
        // used.
        UpdateDrop();

        var from = _dragFrom;
        var gap = _dropGap;
        // Read before ResetDrag, which sets the start and gap back to -1.
        var count = _cells.Count;
        ResetDrag();

        // Destination returning null means the move changes nothing, so no move is posted.
        if (PageReorder.Destination(from, gap, count) is { } to)
        {
            UiDispatcher.Post(() => _vm.MovePageToAsync(from, to));
        }
    }

    /// <summary>
    /// Cancel an in-progress page drag. <see langword="true"/> when one was
    /// running.
    /// </summary>
    public bool CancelDrag()
    {
        // Read first, since ResetDrag clears it.
        var wasDragging = _dragging;
        StopDragScroll();
        ResetDrag();
        return wasDragging;
    }

    private void ResetDrag()
    {
        ClearDropLine();
        _dragging = false;
        _dragFrom = -1;
        _dropGap = -1;
        _dragCell = null;
    }

    /// <summary>
    /// Scroll the list while the pointer is within 28 points of its top or
    /// bottom edge, faster nearer the edge.
    /// </summary>
    private void UpdateDragScroll()
    {
        double speed = 0;
        if (_dragCell is not null)
        {
            try
            {
                if (_dragCell.TranslateCoordinates(_scroller, _dragStartX + _dragOffX, _dragStartY + _dragOffY, out _, out var y))
                {
                    double height = _scroller.GetHeight();
                    // Example: y 0 gives -(14 + 2) = -16 a tick; y 20 gives -(4 + 2) = -6. The 18
                    // cap is reached only once the pointer is 4 or more above the edge.
                    if (y < 28)
                    {
                        speed = -System.Math.Min(18, (28 - y) / 2 + 2);
                    }
                    else if (height > 0 && y > height - 28)
                    {
                        speed = System.Math.Min(18, (y - (height - 28)) / 2 + 2);
                    }
                }
            }
            catch { speed = 0; }
        }

        _dragScrollSpeed = speed;
        if (speed == 0)
        {
            StopDragScroll();
            return;
        }

        // The running timer reads _dragScrollSpeed each tick, so a new speed takes effect without
        // restarting it.
        if (_dragScroll != 0) return;  // already scrolling; speed updates live
        // Runs every 30 ms until the drag ends or the speed falls to 0, then removes itself.
        _dragScroll = GLib.Functions.TimeoutAdd(0, 30, () =>
        {
            if (!_dragging || _dragScrollSpeed == 0)
            {
                _dragScroll = 0;
                return false;
            }
            var vadjustment = _scroller.GetVadjustment();
            var before = vadjustment.Value;
            var target = System.Math.Clamp(vadjustment.Value + _dragScrollSpeed, vadjustment.Lower,
                System.Math.Max(vadjustment.Lower, vadjustment.Upper - vadjustment.PageSize));
            // Moves under half a pixel are not applied, which keeps the list still at the clamp
            // limits.
            if (System.Math.Abs(target - vadjustment.Value) >= 0.5) vadjustment.Value = target;
            // The grabbed cell has not moved: it is the list that scrolled
            // under it, so the offset must grow with the scroll.
            _dragOffY += vadjustment.Value - before;
            UpdateDrop();
            return true;
        });
    }

    private void StopDragScroll()
    {
        _dragScrollSpeed = 0;
        // 0 means no timer is running; the id is cleared after removal so it is never removed
        // twice.
        if (_dragScroll == 0) return;
        try { GLib.Functions.SourceRemove(_dragScroll); }
        catch { /* already finished */ }
        _dragScroll = 0;
    }

    private sealed class Cell
    {
        private int _drawnRevision = -1;
        public required int Index { get; init; }
        public required Box Root { get; init; }
        /// <summary>The ring drawn around the thumbnail.</summary>
        public required Box Frame { get; init; }
        public required Picture Picture { get; init; }
        /// <summary>The page-number badge.</summary>
        public required Label Number { get; init; }
        /// <summary>
        /// Width in pixels the drawn thumbnail was rendered at.
        /// </summary>
        public int DrawnWidth { get; set; }
        /// <summary>Sidebar clock at the last surfacing - least recent evicts first.</summary>
        public long LastUsed { get; set; }
        /// <summary>
        /// Whether a thumbnail is drawn.
        /// </summary>
        public bool HasImage { get; set; }

        public int DrawnRevision
        {
            get => _drawnRevision;
            set => _drawnRevision = value;
        }
    }
}
