using System;
using System.Collections.Generic;
using System.Linq;
using GALVORIX.Services;
using GALVORIX.Tabs;
using BravelyAccountGtk;
using GLib;
using Gdk;
using Gtk;
using Pango;
using AdjustmentSignalHandler=GObject.SignalHandler<Gtk.Adjustment>;
using BoxSignalHandler=GObject.SignalHandler<Gtk.Box>;
using EventControllerMotionEnterSignalHandler=GObject.SignalHandler<Gtk.EventControllerMotion,Gtk.EventControllerMotion.EnterSignalArgs>;
using EventControllerMotionSignalHandler=GObject.SignalHandler<Gtk.EventControllerMotion>;
using GestureClickPressedSignalHandler=GObject.SignalHandler<Gtk.GestureClick,Gtk.GestureClick.PressedSignalArgs>;
using GestureClickReleasedSignalHandler=GObject.SignalHandler<Gtk.GestureClick,Gtk.GestureClick.ReleasedSignalArgs>;
using WidgetSignalHandler=GObject.SignalHandler<Gtk.Widget>;

namespace GALVORIX.Gtk;

/// <summary>
/// The row of document tabs for one window: one face per document, a close ✕ on the active or
/// hovered face, a click to switch, and a right-click menu for closing. At a single document the
/// faces lose their tab look, and the + stays only while the window holds a document.
/// </summary>
internal sealed class DocumentTabStrip : Box
{
    private sealed class Cell
    {
        public Cell(Guid id, Overlay root, Box dot, Label? name, Button close, Image closeGlyph, Box underline)
        {
            Id = id;
            Root = root;
            Dot = dot;
            Name = name;
            Close = close;
            CloseGlyph = closeGlyph;
            Underline = underline;
        }

        public Guid Id { get; }
        public Overlay Root { get; }
        public Box Dot { get; }

        /// <summary>The label holding this cell's title, ellipsized in the middle. Null for the
        /// window's own face, which shows the window's title field instead.</summary>
        public Label? Name { get; }
        public Button Close { get; }
        public Image CloseGlyph { get; }
        public Box Underline { get; }
        public Popover? Menu { get; set; }
        public string Title { get; set; } = string.Empty;
        public bool Modified { get; set; }
        public bool Hovered { get; set; }

        /// <summary>
        /// The menu is detached from the cell before popdown, so a failure part way through still
        /// leaves Menu null.
        /// </summary>
        public void DropMenu()
        {
            var menu = Menu;
            if (menu == null) return;
            Menu = null;
            try
            {
                menu.Popdown();
                menu.Unparent();
            }
            catch
            {
                // The menu is already gone, which is the state it was meant to be left in.
            }
        }
    }

    private readonly Guid _ownId;
    private readonly Widget _ownName;
    private readonly IDocumentTabsChrome _chrome;
    private readonly Action<double?> _ownNameWidth;
    private readonly ScrolledWindow _scroller;
    private readonly Box _row;
    private readonly Box _tailGap;
    private readonly List<Cell> _cells = new();
    private readonly List<Box> _gaps = new(); // one between every two faces
    private readonly Button _newButton;
    private readonly Image _newGlyph;
    private Cell? _own;
    private double _tabWidth = 190;
    private double _tabsRoom;
    private bool _several;

    private const int FaceSpacing = 6;
    private const int CloseSize = 20;
    private const int DotSize = 6;

    public DocumentTabStrip(Guid ownId, Widget ownName, IDocumentTabsChrome chrome,
        Action<double?> ownNameWidth) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 0);
        _ownId = ownId;
        _ownName = ownName;
        _chrome = chrome;
        _ownNameWidth = ownNameWidth;

        Valign = Align.Center;
        Hexpand = false;

        _row = GtkUi.Box(Orientation.Horizontal, 0);
        _row.Valign = Align.Center;
        TrySetRole(_row, AccessibleRole.TabList);

        // The scroller clips the row to the room the tabs are given.
        _scroller = new ScrolledWindow
        {
            Hexpand = false, // the window owns the rest of the bar
            Valign = Align.Center,
        };
        _scroller.AddCssClass("doc-tabs-scroller");

        // A wheel or touchpad moves the row sideways while there are several tabs.
        _scroller.SetPolicy(PolicyType.Never, PolicyType.Never);
        _scroller.SetChild(_row);
        var wheel = EventControllerScroll.New(EventControllerScrollFlags.Vertical
            | EventControllerScrollFlags.Horizontal);
        wheel.OnScroll += (_, a) =>
        {
            // With one tab the event goes on to other handlers untouched.
            if (!_several) return false;
            var adjustment = _scroller.GetHadjustment();
            if (adjustment == null) return false;

            // Whichever axis moved more steers the row.
            var amount = Math.Abs(a.Dx) > Math.Abs(a.Dy) ? a.Dx : a.Dy;
            // Each scroll step moves 48 pixels. The value is kept between 0 and Upper − PageSize,
            // so with Upper 600 and PageSize 400 it stays within 0..200.
            adjustment.Value = Math.Clamp(adjustment.Value + amount * 48, 0,
                Math.Max(0, adjustment.Upper - adjustment.PageSize));
            // Returning true stops the scroll from also reaching the parent widgets.
            return true;
        };
        _scroller.AddController(wheel);

        try
        {
            var range = _scroller.GetHadjustment();
            if (range != null)
                // A range that changes after a rebuild or a resize brings the window's own tab
                // back into view.
                range.OnChanged += (_, _) =>
                {
                    if (_several) ScrollOwnIntoSightSoon();
                };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn("tabs",
                "The tab strip cannot follow its scroll range; it scrolls on the next change instead.", ex);
        }

        Append(_scroller);

        // The gap between the last face and the + button.
        _tailGap = Gap();
        Append(_tailGap);

        _newGlyph = new Image { Valign = Align.Center, Halign = Align.Center };
        _newGlyph.SetPixelSize(12);
        _newButton = Button.New();
        _newButton.SetChild(_newGlyph);
        _newButton.AddCssClass("flat");
        _newButton.AddCssClass("doc-tab-new");
        _newButton.Valign = Align.Center;
        _newButton.TooltipText = "New Tab";
        PlacedTextView.SetAccessibleLabel(_newButton, "New Tab");
        KeepKeyboardOut(_newButton);
        _newButton.OnClicked += (_, _) => _chrome.NewTab();
        Append(_newButton);

        // The theme toggle changes the glyph colour at run time, so the buttons repaint themselves
        // rather than wait for the next document-list change to rebuild the row. The handler is
        // detached again when the strip is unrealized, so the app-wide event does not keep a
        // closed window's strip reachable.
        OnRealize += (_, _) =>
        {
            // Removing before adding keeps a single subscription when the strip is realized more
            // than once.
            GalvorixTheme.Changed -= SyncGlyphs;
            GalvorixTheme.Changed += SyncGlyphs;
            SyncGlyphs();
        };
        OnUnrealize += (_, _) => GalvorixTheme.Changed -= SyncGlyphs;
        // Glyphs are drawn once before realization at the fallback scale, so the buttons are never
        // empty.
        SyncGlyphs();
    }

    /// <summary>The strip's + button.</summary>
    internal Widget NewTabButton => _newButton;

    public void Sync(double windowWidth, bool ownHasDocument)
    {
        var tabs = _chrome.Tabs;

        // Between the window closing and leaving the application there is no strip worth building.
        if (tabs.All(tab => tab.Id != _ownId)) return;

        // Rebuild runs only when the ids or their order differ; a title or modified change alone
        // keeps the existing widgets.
        if (!Matches(tabs)) Rebuild(tabs);

        _several = tabs.Count > 1;

        // Tab width and the room for the row follow this window's width.
        var limit = DocumentTabLayout.Limit(windowWidth);
        _tabWidth = DocumentTabLayout.TabWidth(tabs.Count, limit);
        _tabsRoom = DocumentTabLayout.TabsRoom(tabs.Count, limit);
        // The cells and the tabs are index-aligned here because Matches or Rebuild has just made
        // the ids line up one to one.
        for (var i = 0; i < _cells.Count; i++)
        {
            var cell = _cells[i];
            var tab = tabs[i];
            var own = cell == _own;

            cell.Modified = tab.IsModified;
            cell.Title = tab.Title;

            Toggle(cell.Root, "doc-tab-selected", own && _several);
            Toggle(cell.Root, "doc-tab-plain", !_several);
            // The width is rounded down to whole pixels; 190.7 becomes 190.
            cell.Root.WidthRequest = _several ? (int)_tabWidth : -1;
            cell.Underline.Visible = own && _several;
            cell.Dot.Visible = _several && tab.IsModified;
            cell.Close.Visible = _several;

            // The window's own face shows its title field, which is not set from here; a label
            // already showing the title is left as it is.
            if (!own && cell.Name is { } label)
            {
                // The text is compared first so a label showing the same title is not set again.
                if (label.GetText() != tab.Title) label.SetText(tab.Title);
                cell.Root.TooltipText = tab.Tooltip;
            }

            SyncClose(cell);
            PlacedTextView.SetAccessibleLabel(cell.Root,
                own ? tab.Title + ", tab, selected" : tab.Title + ", tab");
        }

        // The rule after each face draws the tabs apart, except after the window's own face.
        for (var i = 0; i < _gaps.Count; i++) Toggle(_gaps[i], "doc-tab-rule", _several && _cells[i] != _own);
        // The tail gap follows the last face, so it takes the same rule unless the last face is
        // the own one.
        Toggle(_tailGap, "doc-tab-rule", _several && _cells.Count > 0 && _cells[^1] != _own);
        // External lets the adjustment scroll without showing a scrollbar; with one tab the row is
        // never scrollable.
        _scroller.SetPolicy(_several ? PolicyType.External : PolicyType.Never, PolicyType.Never);
        // -1 clears the width request, so a single face takes its natural width.
        _scroller.WidthRequest = _several ? (int)_tabsRoom : -1;

        // Null hands the title field back to its natural width when there is only one tab.
        _ownNameWidth(_several ? NameWidth(_own?.Modified == true) : (double?)null);

        // Shown while there are several tabs, or while the window holds a document.
        _newButton.Visible = _several || ownHasDocument;
        _tailGap.Visible = _newButton.Visible;
        if (_several) ScrollOwnIntoSightSoon();
    }

    /// <summary>The width of the window's own title field at the current tab width.</summary>
    private double NameWidth(bool modified) =>
        DocumentTabLayout.NameWidth(_tabWidth, modified);

    private bool Matches(IReadOnlyList<DocumentTabInfo> tabs)
    {
        if (_cells.Count != tabs.Count) return false;
        for (var i = 0; i < tabs.Count; i++)
            if (_cells[i].Id != tabs[i].Id) return false;
        return true;
    }

    private void Rebuild(IReadOnlyList<DocumentTabInfo> tabs)
    {
        {
            // Menus are unparented before their faces leave the row, since a popover still
            // parented to a removed face would outlive it.
            foreach (var cell in _cells) cell.DropMenu();
            // The next sibling is read before removal; once a child is removed, its sibling link
            // no longer leads along the row.
            for (var child = _row.GetFirstChild(); child != null;)
            {
                var next = child.GetNextSibling();
                _row.Remove(child);
                child = next;
            }
        }

        _cells.Clear();
        _gaps.Clear();

        var own = _own;
        foreach (var tab in tabs)
        {
            if (_cells.Count > 0)
            {
                var gap = Gap();
                _gaps.Add(gap);
                _row.Append(gap);
            }

            // A rebuild drops every other face and builds it anew, so a cell's hover state and
            // menu never survive a change in order or count.
            var cell = tab.Id == _ownId ? own ?? BuildCell(tab, true) : BuildCell(tab, false);
            // The own face's cell is reused across rebuilds because its title field is the
            // window's single widget; building a second face would re-parent it. _own is replaced
            // only when the own id is present.
            if (tab.Id == _ownId) _own = cell;
            _cells.Add(cell);
            _row.Append(cell.Root);
        }
    }

    /// <summary>The divider between two neighbouring faces, which takes no pointer input.</summary>
    private static Box Gap()
    {
        var gap = GtkUi.Box(Orientation.Horizontal, 0);
        gap.AddCssClass("doc-tab-gap");
        gap.WidthRequest = 2;
        gap.Hexpand = false;
        gap.CanTarget = false;
        return gap;
    }

    private Cell BuildCell(DocumentTabInfo info, bool own)
    {
        var content = GtkUi.Box(Orientation.Horizontal, FaceSpacing);
        content.AddCssClass("doc-tab-face");
        content.Valign = Align.Center;

        // The unsaved-changes mark is a small styled box rather than a text dot.
        var dot = GtkUi.Box(Orientation.Horizontal, 0);
        dot.AddCssClass("doc-tab-dot");
        dot.Valign = Align.Center;
        dot.Halign = Align.Center;
        dot.WidthRequest = DotSize;
        dot.HeightRequest = DotSize;
        dot.Hexpand = false;
        dot.Visible = false;
        dot.TooltipText = "Unsaved changes";
        content.Append(dot);

        Label? name = null;
        if (own)
        {
            // The window's own face holds the window's title field.
            _ownName.Hexpand = true;
            content.Append(_ownName);
        }
        else
        {
            name = new Label
            {
                Xalign = 0,
                Hexpand = true,
                Ellipsize = EllipsizeMode.Middle,
                SingleLineMode = true,
                MaxWidthChars = 1
            };
            name.AddCssClass("doc-tab-name");
            name.SetText(info.Title);
            content.Append(name);
        }

        // The ✕ is a drawn glyph in a fixed-size flat button.
        var closeGlyph = new Image { Valign = Align.Center, Halign = Align.Center };
        closeGlyph.SetPixelSize(8);
        var close = Button.New();
        close.SetChild(closeGlyph);
        close.AddCssClass("flat");
        close.AddCssClass("doc-tab-close");
        close.Valign = Align.Center;
        close.Hexpand = false;
        close.WidthRequest = CloseSize;
        close.HeightRequest = CloseSize;
        close.TooltipText = "Close Tab";
        PlacedTextView.SetAccessibleLabel(close, "Close Tab");
        KeepKeyboardOut(close);
        content.Append(close);

        // The 2pt rule under the active face, 7 in from either end.
        var underline = GtkUi.Box(Orientation.Horizontal, 0);
        underline.AddCssClass("doc-tab-underline");
        underline.Valign = Align.End;
        underline.Halign = Align.Fill;
        underline.Hexpand = true;
        underline.HeightRequest = 2;
        underline.MarginStart = 7;
        underline.MarginEnd = 7;
        underline.CanTarget = false;
        underline.Visible = false;
        var root = Overlay.New();
        root.AddCssClass("doc-tab");
        root.Valign = Align.Center;
        root.Hexpand = false;
        root.SetChild(content);
        root.AddOverlay(underline);

        // Each face announces itself as a tab within the row's tab list.
        TrySetRole(root, AccessibleRole.Tab);

        var cell = new Cell(info.Id, root, dot, name, close, closeGlyph, underline)
            { Title = info.Title };

        close.OnClicked += (_, _) => _chrome.Close(cell.Id);
        var hover = EventControllerMotion.New();
        hover.OnEnter += (_, _) =>
        {
            cell.Hovered = true;
            SyncHover(cell);
        };
        hover.OnLeave += (_, _) =>
        {
            cell.Hovered = false;
            SyncHover(cell);
        };
        root.AddController(hover);

        // The window's own face has no switch to make.
        if (!own)
        {
            var select = GestureClick.New();
            select.SetButton(1);
            // Release is used rather than press, and a release over the ✕ is skipped so one click
            // does not both switch and close.
            select.OnReleased += (_, a) =>
            {
                // A release on the ✕ belongs to the close button alone.
                if (IsOn(root, close, a.X, a.Y)) return; // the close button handles its own click
                _chrome.Select(cell.Id);
            };
            root.AddController(select);
        }

        var menu = GestureClick.New();
        menu.SetButton(3);
        menu.OnPressed += (_, _) => ShowMenu(cell);
        root.AddController(menu);
        SyncGlyph(cell);
        return cell;
    }

    private void ShowMenu(Cell cell)
    {
        // With a single tab there is no tab to close from the menu, so no menu opens.
        if (!_several) return;
        // Any earlier menu on this face is unparented before a new one is attached.
        cell.DropMenu();

        var popover = Popover.New();
        var box = GtkUi.Box(Orientation.Vertical, 2);
        box.MarginTop = box.MarginBottom = box.MarginStart = box.MarginEnd = 6;
        var close = Button.NewWithLabel("Close Tab");
        close.AddCssClass("flat");
        close.SetHalign(Align.Fill);
        if (close.GetChild() is Label label) label.Xalign = 0; // GTK's own xalign is 0.5
        close.OnClicked += (_, _) =>
        {
            popover.Popdown();
            // The close waits for an idle pass so the popover can pop down before its face may be
            // removed.
            GLib.Functions.IdleAdd(200, () =>
            {
                _chrome.Close(cell.Id);
                return false;
            });
        };
        box.Append(close);

        popover.SetChild(box);
        popover.SetParent(cell.Root);
        popover.SetPosition(PositionType.Bottom);
        popover.SetHasArrow(false);

        // Kept on the cell so it is unparented before the next menu or a rebuild.
        cell.Menu = popover;
        popover.Popup();
    }

    private static bool IsOn(Widget root, Widget target, double x, double y)
    {
        // The walk goes from the picked widget up its parents and stops at the face, so only
        // widgets inside this face count.
        for (var hit = root.Pick(x, y, PickFlags.Default); hit != null; hit = hit.GetParent())
        {
            if (hit == target) return true;
            if (hit == root) break;
        }

        return false;
    }

    private void SyncHover(Cell cell)
    {
        Toggle(cell.Root, "doc-tab-hovered", cell.Hovered && _several);
        SyncClose(cell);
    }

    private void SyncClose(Cell cell)
    {
        // The ✕ shows on the own face or the hovered face only while there are several tabs.
        var shown = _several && (cell == _own || cell.Hovered);
        cell.Close.Opacity = shown ? 1 : 0;
        // A hidden ✕ also stops taking clicks, so a click on its empty spot falls through to the
        // face.
        cell.Close.CanTarget = shown;
    }

    private void SyncGlyphs()
    {
        SetGlyph(_newGlyph, ToolbarGlyph.NewTab, 12);
        foreach (var cell in _cells) SyncGlyph(cell);
        // The own cell can be held while it is outside _cells, so it is redrawn as well.
        if (_own is { } own && !_cells.Contains(own)) SyncGlyph(own);
    }

    private static void SyncGlyph(Cell cell)
    {
        SetGlyph(cell.CloseGlyph, ToolbarGlyph.CloseTab, 8);
    }

    /// <summary>
    /// Renders the shared glyph at twice the widget's own scale at least, so it stays sharp on a
    /// scaled display.
    /// </summary>
    private static void SetGlyph(Image image, ToolbarGlyph glyph, int size)
    {
        try
        {
            // The scale factor is read off the widget itself.
            var scale = 2;
            // With a scale factor of 1 or 2 this renders at 2× or 4×; an 8px close glyph at factor
            // 2 is drawn at 32px.
            try { scale = Math.Max(2, image.GetScaleFactor() * 2); } catch { /* before realisation the default holds */ }

            var png = ToolbarGlyphs.RenderPng(glyph, GalvorixTheme.Palette.Muted, size * scale);
            // With no image returned, the previous glyph stays in place.
            if (png == null || png.Length <= 0) return;

            image.SetFromPaintable(Texture.NewFromBytes(Bytes.New(png.AsSpan())));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn("tabs", "A tab strip glyph could not be drawn.", ex);
        }
    }

    /// <summary>
    /// The scroll follows once the allocation and the range have been settled.
    /// </summary>
    private void ScrollOwnIntoSightSoon()
    {
        // This waits for an idle pass, since the adjustment's page and upper bound settle only
        // after layout.
        GLib.Functions.IdleAdd(200, () =>
        {
            ScrollOwnIntoSightNow();
            return false;
        });
    }

    /// <summary>
    /// Brings the window's own tab in from off either end of the clipped row; a tab already shown
    /// stays where it is.
    /// </summary>
    private void ScrollOwnIntoSightNow()
    {
        try
        {
            if (!_several || _own == null) return;
            var range = _scroller.GetHadjustment();
            if (range == null) return;

            var position = _cells.IndexOf(_own);

            // The room the tabs were laid out for, or the visible page when that is smaller.
            var viewport = range.PageSize > 0 ? Math.Min(range.PageSize, _tabsRoom) : _tabsRoom;
            var ceiling = DocumentTabLayout.ScrollOffsetShowing(position, _tabWidth, viewport, range.Value);
            // The offset stays within 0..Upper − PageSize, whatever the layout asks for.
            ceiling = Math.Clamp(ceiling, 0, Math.Max(0, range.Upper - range.PageSize));
            // A change below half a pixel is skipped; setting the value fires Changed again, which
            // would schedule another scroll.
            if (Math.Abs(ceiling - range.Value) > 0.5) range.Value = ceiling;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn("tabs", "The tab in view could not be scrolled into sight.", ex);
        }
    }

    /// <summary>
    /// Keeps a control out of the keyboard focus chain. Pointing still works: a click does not
    /// take the keyboard from the view.
    /// </summary>
    private static void KeepKeyboardOut(Widget widget)
    {
        widget.CanFocus = false;
        // FocusOnClick false keeps the keyboard focus where it was when the button is clicked.
        widget.FocusOnClick = false;
    }

    private static void Toggle(Widget widget, string cssClass, bool on)
    {
        if (on) widget.AddCssClass(cssClass);
        else widget.RemoveCssClass(cssClass);
    }

    /// <summary>
    /// Sets the accessible role, leaving the widget as it was where that fails.
    /// </summary>
    private static void TrySetRole(Widget widget, AccessibleRole role)
    {
        try { widget.AccessibleRole = role; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* the widget keeps its default role */ }
    }

    /// <summary>Every rectangle is in the coordinates of the widget the probe was opened on.</summary>
    internal object Probe(Widget root)
    {
        var scroll = _scroller.GetHadjustment();

        double[]? Rect(Widget widget)
        {
            if (!widget.GetMapped()) return null;
            // A widget that cannot be placed relative to root is reported as null, the same as an
            // unmapped one.
            if (!widget.TranslateCoordinates(root, 0, 0, out var x, out var y)) return null;
            return [x, y, widget.GetWidth(), widget.GetHeight()];
        }

        return new
        {
            several = _several,
            tabWidth = _tabWidth,
            tabsRoom = _tabsRoom,
            scroll = scroll?.Value ?? 0,
            scrollEnd = scroll == null ? 0 : Math.Max(0, scroll.Upper - scroll.PageSize),
            strip = Rect(this),
            row = Rect(_scroller),
            @new = _newButton.Visible ? Rect(_newButton) : null,
            newTip = _newButton.TooltipText,
            faces = _cells.Select(cell => new
            {
                id = cell.Id.ToString(),
                title = cell.Title,
                own = cell == _own,
                selected = cell.Root.HasCssClass("doc-tab-selected"),
                modified = cell.Dot.Visible,
                hovered = cell.Hovered,
                face = Rect(cell.Root),
                close = cell.Close.Visible && cell.Close.Opacity > 0.5 ? Rect(cell.Close) : null,
                closeTip = cell.Close.TooltipText,
                underline = cell.Underline.Visible ? Rect(cell.Underline) : null
            }).ToArray()
        };
    }
}
