using Galvorix.Core;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;

using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;

namespace GALVORIX.Gtk;

/// <summary>
/// Gesture handling for placed text. A single click selects an item, and the selection can then be
/// dragged. A double click starts editing at the clicked spot. A press on the live editor's controls
/// or on the selection's controls starts that control's own drag.
/// </summary>
internal sealed partial class PlacedTextView
{
    public bool Press(int pageIndex, double px, double py, int nPress, bool shift)
    {
        if (!_vm.HasDocument || _vm.IsBusy || !_vm.PlacedTextModelValid) return false;
        (px, py) = ToFrame(pageIndex, px, py);            // the drawing's frame (rotation)
        var mapN = MapFor(pageIndex);
        var canEdit = _vm.CanEditPlacedTextOn(pageIndex);
        var ed = _vm.Editor;

        if (ed is not null)
        {
            if (ed.IsField)                               // a field creation — its OWN controls
            {
                if (FieldEditorPress(ed, pageIndex, px, py, nPress, shift)) return true;
            }
            else if (ed.PageIndex == pageIndex && mapN is { } mEdit)
            {
                var layout = ed.Layout();
                var geo = EditorGeometry(pageIndex, mEdit, ed, layout, out _, out _);
                if (geo.Hit(px, -py) is { } hit && EditorControlPress(pageIndex, geo, hit, px, py))
                    return true;                          // a press on one of the editor's controls
                if (geo.TypingArea.Contains(px, -py))     // a press inside the typed text
                {
                    // The input method is reset before the caret moves, so pending preedit text is
                    // not placed at the new caret.
                    _im.Reset(); var pp = mEdit.ToPage(px, py);
                    var index = ed.LayoutOf(ed.Text).IndexAt(pp.X, pp.Y);
                    if (nPress >= 2) ed.SelectWordAt(index);  // double-click — a word
                    else
                    {
                        ed.SetCaret(index, extend: shift);    // the caret, then a drag extends the selection
                        // The anchor is the existing selection anchor when shift extends,
                        // otherwise the clicked index, so dragging grows the selection from the
                        // right end.
                        BeginDrag(new PtDrag { Kind = DragKind.SelectWords, Page = pageIndex,
                            StartX = px, StartY = py, WordAnchor = shift ? ed.Anchor : index });
                    }
                    FocusEditor(); return true;
                }
            }
            // The press fell outside the editor's controls and its typed text (or the field editor
            // declined it), so the edit is committed before the press is treated as a plain click
            // on the page.
            _vm.CommitLiveEdit();                         // a click OUTSIDE the box ends the edit
        }

        if (!(canEdit && mapN is { } m2)) return false;
        var selected = _vm.SelectedPlacedText;
        if (selected is { } pick && pick.PageIndex == pageIndex
                && _vm.PlacedTexts.Contains(pick))        // the selection is still on the page
        {
            var geo = SelectionGeometry(pageIndex, m2, pick);
            if (geo.Hit(px, -py) is { } hit && SelectionControlPress(pageIndex, geo, hit, px, py, pick))
                return true;
            var pTape = m2.ToPage(px, py);
            // The hit test on the selected item uses a fixed tolerance of 2 page units, while the
            // general hit test below uses 3 view pixels.
            if (geo.FrameRect.Contains(px, -py) || ReferenceEquals(_vm.PlacedTextAtOrFraming(pageIndex, pTape.X, pTape.Y, 2), pick))  // frame OR the item itself
            {
                if (nPress >= 2)                            // double-click the selected item: editing at that
                {                                           // spot — focus only if editing began
                    if (_vm.BeginEditingPlacedText(pick, pTape)) FocusEditor();
                    return true;
                }
                BeginDrag(new PtDrag { Kind = DragKind.MoveBody, Page = pageIndex, StartX = px, StartY = py,
                    Original = pick, FrameStartView = geo.FrameRect });   // moves the whole group
                return true;
            }
        }

        if (FieldPressEarly(pageIndex, m2, px, py, nPress)) return true;  // a field's surface, its own way
        var p = m2.ToPage(px, py);
        // The 3 pixels are divided by the scale, so the tolerance in page units shrinks as zoom
        // grows.
        var found = _vm.PlacedTextAtOrFraming(pageIndex, p.X, p.Y, 3.0 / m2.Scale);   // 3px at ANY zoom
        if (found is not null)                            // a double-click edits — focus only if editing began
        {
            if (nPress >= 2) { if (_vm.BeginEditingPlacedText(found, p)) FocusEditor(); return true; }
            _vm.SelectPlacedText(found);                      // a single click only SELECTS
            BeginDrag(new PtDrag { Kind = DragKind.MoveBody, Page = pageIndex, StartX = px, StartY = py,
                Original = found, FrameStartView = SelectionGeometry(pageIndex, m2, found).FrameRect });
            return true;
        }
        // Deselection runs only after no item was hit, so a click on another item replaces the
        // selection rather than clearing it first.
        if (_vm.SelectedPlacedText is not null) _vm.SelectPlacedText(null);   // a click outside = deselect

        // An AddText click on empty page space starts a new empty item at the press point.
        if (_vm.Tool == ViewerTool.AddText)               // a fresh item — no text in it: invites typing
        { if (_vm.BeginNewPlacedText(pageIndex, p.X, p.Y)) FocusEditor(); return true; }
        return false;
    }

    /// <summary>A press on the live editor's controls: the line-break badge, the favourite star, and
    /// the move, width, lane, line-grip and corner handles.</summary>
    private bool EditorControlPress(int page, TextFrameGeometry geometry, FrameHit hit,
                                    double px, double py)
    {
        var ed = _vm.Editor!;
        switch (hit)
        {
            case FrameHit.ReturnBadge:                    // the ↵ badge inserts a line break
                _vm.InsertLineBreak("badge");
                FocusEditor();
                return true;
            case FrameHit.Star:                           // the favourite star — a tap toggles it
                ToggleFavorite(ed.Text);
                FocusEditor();
                return true;
            case FrameHit.MoveTab:
                BeginDrag(Box(DragKind.MoveTab)); return true;
            case FrameHit.WidthStart:
                BeginDrag(Box(DragKind.WidthStart)); return true;
            case FrameHit.WidthEnd:
                BeginDrag(Box(DragKind.WidthEnd)); return true;
            case FrameHit.LaneStart l:
                BeginDrag(Box(DragKind.LaneStart, l.Line)); return true;
            case FrameHit.LaneEnd l:
                BeginDrag(Box(DragKind.LaneEnd, l.Line)); return true;
            case FrameHit.LineGrip g:
                BeginDrag(Box(DragKind.Grip, g.Line)); return true;
            case FrameHit.Corner c:
                BeginDrag(Box(DragKind.Corner, which: c.Which)); return true;
            default:
                return false;
        }

        // The editor state is captured when the press happens, so every drag update measures from
        // this snapshot and not from the live, already-changed editor.
        PtDrag Box(DragKind kind, int line = 0, FrameCorner which = FrameCorner.BottomRight) => new()
        { Kind = kind, Page = page, StartX = px, StartY = py, Line = line, Corner = which,
          FrameStartView = geometry.FrameRect, EditorStart = ed.BeginGesture() };
    }

    /// <summary>A press on the selected item's own controls: the delete ✕, the favourite star, and
    /// the move, width, line-grip and corner handles.</summary>
    private bool SelectionControlPress(int page, TextFrameGeometry geometry, FrameHit hit,
                                       double px, double py, PlacedTextGroup group)
    {
        switch (hit)
        {
            case FrameHit.Delete:
                _vm.DeletePlacedText(group);                      // the ✕ deletes it: no menu,
                return true;                                      // no confirm
            case FrameHit.Star:                                   // the star's own tap
                ToggleFavorite(group.Text);
                return true;
            case FrameHit.MoveTab or FrameHit.FrameBorder:        // the tab or the border moves it
                BeginDrag(SelDrag(DragKind.MoveBody)); return true;
            case FrameHit.WidthStart: BeginDrag(SelDrag(DragKind.WidthStart)); return true;
            case FrameHit.WidthEnd: BeginDrag(SelDrag(DragKind.WidthEnd)); return true;
            case FrameHit.LineGrip gr: BeginDrag(SelDrag(DragKind.Grip, gr.Line)); return true;
            case FrameHit.Corner c: BeginDrag(SelDrag(DragKind.Corner, which: c.Which)); return true;
            default: return false;
        }

        PtDrag SelDrag(DragKind kind, int line = 0, FrameCorner which = FrameCorner.BottomRight) => new()
        { Kind = kind, Page = page, StartX = px, StartY = py, Line = line, Corner = which,
          Original = group, FrameStartView = geometry.FrameRect };
    }

    /// <summary>Toggles the text as a favourite; a beep when there is nothing to toggle.</summary>
    private void ToggleFavorite(string text)
    {
        if (_vm.ToggleFavorite(text) is not null) return;
        // The bell is best effort; an error raised by it is ignored so that the tap does not fail.
        try { _imCanvas?.ErrorBell(); } catch { }
    }

    private void BeginDrag(PtDrag drag)
    {
        // ApplyDrag is skipped until the threshold is passed, so LastX and LastY must already hold
        // the press point for BroughtHome and the watchdog settle to see zero motion.
        drag.LastX = drag.StartX;                             // a settle before any motion must not move to 0,0
        drag.LastY = drag.StartY;
        _drag = drag;
        // Moving a selected item snaps to the page's guides; moving the live editor by its tab carries
        // its own guides.
        if (drag.Kind == DragKind.MoveBody && drag.EditorStart is null && drag.Original is { } o)
            StartWordsMoveGuides(drag, o);
        if (drag.Kind == DragKind.MoveTab && drag.EditorStart is { } ms && _vm.Editor is { } me)
            StartCarryGuides(drag, me, ms);
        _column.PinPage(drag.Page, true);
        _watchdog.Start();
    }

    /// <summary>Backstop for a drag whose release never arrives: it is settled after 4s without input
    /// or 30s in all; the timer stops once no drag is active.</summary>
    private void WatchdogTick()
    {
        var now = DateTime.UtcNow;
        if (_fieldDrag is { } fd)
        {
            // A field drag is checked before the text drag, and the timer keeps running while
            // either one is active.
            if ((now - fd.LastInput).TotalSeconds > 4 || (now - fd.Started).TotalSeconds > 30)
                EndFieldDrag(false);
        }
        else if (_drag is not { } d) _watchdog.Stop();
        else if ((now - d.LastInput).TotalSeconds > 4 || (now - d.Started).TotalSeconds > 30)
            EndDrag(false);
    }


    /// <summary>Returns true while a text drag owns the gesture.</summary>
    public bool DragUpdate(double offsetX, double offsetY)
    {
        if (_fieldDrag is not null) return FieldDragUpdate(offsetX, offsetY);
        if (_drag is not { } d) return false;
        (offsetX, offsetY) = ToFrameVector(d.Page, offsetX, offsetY);
        var x = d.StartX + offsetX;
        var y = d.StartY + offsetY;
        d.LastX = x; d.LastY = y; d.LastInput = DateTime.UtcNow;
        if (!d.Moved)
        {                                           // a DRAG threshold, not a single pixel
            // The end-edge, body and word-selection drags stay inert inside 4 units of motion, so
            // a plain click neither moves the item nor resizes it; start edges, grips and corners
            // respond to their first pixel.
            var withinDeadZone = Math.Sqrt(offsetX * offsetX + offsetY * offsetY) < 4
                        && d.Kind is DragKind.MoveBody or DragKind.WidthEnd or DragKind.LaneEnd or DragKind.SelectWords;
            if (withinDeadZone) return true;
            d.Moved = true;
        }
        ApplyDrag(d, x, y);
        return true;
    }

    /// <summary>Applies the drag at the given point: live to the editor while editing, otherwise as a
    /// preview of the selected item.</summary>
    private void ApplyDrag(PtDrag d, double px, double py)
    {
        if (MapFor(d.Page) is not { } m) return;
        // The view's y axis points down and the page's points up, so the vertical motion is
        // negated while it is scaled into page units.
        var delta = (W: (px - d.StartX) / m.Scale, H: -(py - d.StartY) / m.Scale);   // page-space motion
        var crop = _vm.PlacedTextPageBox(d.Page).Item1;                               // ALL drags honour the page box

        if (d.Kind == DragKind.SelectWords)             // EXTENDS the anchored selection as it moves
        {
            if (_vm.Editor is { } selEd)
            {
                var p = m.ToPage(px, py);
                // A field editor lays out its text with the field's box and format, so index
                // lookup has to use that layout rather than the free-text one.
                var index = selEd.Field is { } sf
                    ? new FieldEditorLayout(sf.Box, sf.Format, selEd.Text, PdfViewerViewModel.PlacedTextCatalog)
                        .IndexAt(p.X, p.Y)
                    : selEd.LayoutOf(selEd.Text).IndexAt(p.X, p.Y);
                selEd.Select(d.WordAnchor, index);
                return;
            }
        }

        if (d.EditorStart is { } es && _vm.Editor is { } ed)   // LIVE editing: the editor follows the drag
        {
            var font = new TextFont(PdfViewerViewModel.PlacedTextCatalog.ResolveOrSystem(es.Style.Face),
                                    es.Style.Size);
            switch (d.Kind)
            {
                case DragKind.MoveTab:
                    if (d.TextGuides is { } mtg)               // snapped to the guides
                    {
                        var mp = m.ToPage(px, py);
                        ed.SetLanesLive(mtg.Sample(mp.X, mp.Y, DragModifiers).Value);
                    }
                    else if (d.BoxGuides is { } mbg)
                        SampleTurnedCarry(d, es, ed, mbg, m, px, py);
                    else ed.SetLanesLive(es.Lanes.Shift(delta.W, delta.H).ClampForMove(crop, font.MinBoxWidth, es.WidthIsSet));
                    ed.MovedWhileTyping = true;
                    break;
                case DragKind.WidthStart:                      // the box's start edge
                    ed.SetLanesLive(es.Lanes.MoveEdge(LaneEdge.Start, 0, delta.W, null, crop));
                    break;
                case DragKind.WidthEnd:                        // the box's end edge, from where the
                {                                              // first line's box is shown
                    var layoutW = new TextEditorLayout(es.Text, font, es.Lanes, crop,
                                                       es.Alignment, widthSet: es.WidthIsSet);
                    var boxes = layoutW.LineBoxes(es.Caret, GapPage(ed));
                    // With no line boxes, the first lane's end is used as the shown edge.
                    var shown = boxes.Count > 0 ? boxes[0].BoxEndX : es.Lanes.Lane(0).EndX;
                    ed.SetLanesLive(es.Lanes.MoveEdge(LaneEdge.End, 0, delta.W, shown, crop),
                                    widthIsSet: true);
                    break;
                }
                case DragKind.LaneStart:                       // a LINE's start edge
                    ed.SetLanesLive(es.Lanes.MoveEdge(LaneEdge.Start, d.Line, delta.W, null, crop));
                    break;
                case DragKind.LaneEnd:                         // a LINE's end edge
                    ed.SetLanesLive(es.Lanes.MoveEdge(LaneEdge.End, d.Line, delta.W, null, crop),
                                    widthIsSet: true);
                    break;
                case DragKind.Grip:
                    // A grip drag changes the line pitch, measured from the pitch resolved for the
                    // starting font.
                    ed.SetLanesLive(es.Lanes.MoveLine(d.Line, 0, delta.H, es.Lanes.ResolvedPitch(font)));    // the line's grip — PITCH
                    break;
                case DragKind.Corner:
                    ed.SetStyleLive(es.Style.WithSize(CornerSize(d, es.Style.Size, px, py)));   // uniform size
                    break;
            }
            return;
        }

        if (d.Original is not { } g) return;
        var lanes = g.Lanes;
        var gfont = PdfViewerViewModel.GroupFont(g);
        switch (d.Kind)
        {
            case DragKind.MoveBody:                            // the whole group, as a preview
            {
                if (d.BoxGuides is { } bg)
                    d.Preview = SampleWordsMove(d, bg, g, m, px, py, DragModifiers);
                else
                {
                    var bounds = PdfViewerViewModel.MoveBounds(g);
                    // The clamp keeps the group's move bounds inside the page box: the smallest
                    // motion allowed puts MinX on crop.MinX and the largest puts MaxX on
                    // crop.MaxX.
                    var gx = Math.Clamp(delta.W, crop.MinX - bounds.MinX, crop.MaxX - bounds.MaxX);
                    var gy = Math.Clamp(delta.H, crop.MinY - bounds.MinY, crop.MaxY - bounds.MaxY);
                    // A clamped motion of zero leaves no preview, so EndDrag then only repaints
                    // and replaces nothing.
                    d.Preview = Math.Abs(gx) < 1e-9 && Math.Abs(gy) < 1e-9 ? null : g.Translated(gx, gy);   // whole group
                }
                break;
            }
            case DragKind.WidthStart:
                d.Preview = _vm.Relayout(g, lanes.MoveEdge(LaneEdge.Start, 0, delta.W, null, crop), g.Style);
                break;
            case DragKind.WidthEnd:                              // the end edge, from the widest
            {                                                    // shown line box when the drag started
                // The shown end is measured once, on the first update, and cached in the drag, so
                // later previews measure from the line boxes as they were when the drag began and
                // not from the box being resized.
                var shown = d.ShownEnd ?? SelectionLineBoxes(m.Scale, g).Max(b => b.MaxX);
                d.ShownEnd = shown;
                d.Preview = _vm.Relayout(g, lanes.MoveEdge(LaneEdge.End, 0, delta.W, shown, crop),
                                         g.Style, widthSet: true);
                break;
            }
            case DragKind.Grip:
                d.Preview = _vm.Relayout(g, lanes.MoveLine(d.Line, 0, delta.H, lanes.ResolvedPitch(gfont)), g.Style);
                break;
            case DragKind.Corner:
            {
                var size = CornerSize(d, g.Style.Size, px, py);
                // A corner drag that lands on the same quantized size as the start has no preview,
                // so no replacement is committed.
                d.Preview = TextFont.Quantize(size) == TextFont.Quantize(g.Style.Size) ? null
                    : _vm.Relayout(g, lanes, g.Style.WithSize(size));
                break;
            }
        }
        Repaint(d.Page);
    }

    /// <summary>The size a corner drag settles on: the opposite side is the anchor, the dragged corner
    /// sets the new width and height, and the size scales by the square root of the area change. The
    /// rectangle is the frame as this drag STARTED.</summary>
    private static double CornerSize(PtDrag d, double size0, double px, double py)
    {
        var rect = d.FrameStartView;
        if (rect.IsNull || rect.Width <= 0 || rect.Height <= 0) return size0;
        // The frame rectangle is held in page axes with y pointing up, so the view y is negated
        // before it is compared with MinY and MaxY.
        var x = px; var y = -py;                              // PAGE axes (view y is flipped)
        var newW = d.Corner is FrameCorner.TopRight or FrameCorner.BottomRight
                   ? x - rect.MinX : rect.MaxX - x;           // the anchor is the opposite side
        var newH = d.Corner is FrameCorner.TopLeft or FrameCorner.TopRight
                   ? y - rect.MinY : rect.MaxY - y;
        // A corner dragged onto or past the anchored side would give a zero or negative width or
        // height, which has no square root, so the smallest size, 4, is returned instead.
        if (newW <= 1 || newH <= 1) return 4;
        // Scales the font by the geometric mean of the width and height ratios, so the area grows
        // by the square of the factor. Example: a 200×50 frame dragged to 400×100 gives factor
        // √(2·2) = 2, and a 12pt font becomes 24pt before quantizing and clamping to 4–400.
        var factor = Math.Sqrt((newW / rect.Width) * (newH / rect.Height));
        return TextFont.Quantize(Math.Clamp(size0 * factor, 4, 400));
    }

    /// <summary>Settle a drag: commit the preview (in memory, undoable), or cancel.</summary>
    public void EndDrag(bool cancel)
    {
        if (_fieldDrag is not null) { EndFieldDrag(cancel); return; }  // a field's own gesture, OWN settle
        if (_drag is not { } d) return;
        // The drag is cleared and the watchdog stopped before anything is settled, so a re-entrant
        // EndDrag or watchdog tick finds no drag and returns.
        _drag = null; _watchdog.Stop();
        if (cancel) { d.BoxGuides?.Cancel(); d.TextGuides?.Cancel(); }
        else { d.BoxGuides?.Release(); d.TextGuides?.Release(); }
        // The page is unpinned unless something else still wants it pinned; BeginDrag pinned it
        // for the length of the drag.
        _column.PinPage(d.Page, WantsPinned(d.Page));

        // An end-edge resize released within 4 units of its start is settled as a cancel, so a
        // click on the handle never commits a width.
        var brought = !cancel && d.Moved && BroughtHome(d);   // a resize brought back to its start
                                                               // counts as a cancel
        // LIVE editing: the editor settles its own gesture
        if (d.EditorStart is { } es && _vm.Editor is { } ed)
        {
            var moved = ed.EndGesture(es, cancel || brought, d.Moved);
            // The resize is tracked only when the editor reports that something moved, or when the
            // gesture was cancelled.
            if (d.Kind is DragKind.WidthEnd or DragKind.WidthStart or DragKind.LaneEnd or DragKind.LaneStart
                && (moved || cancel))
                _vm.TrackTextBoxResized(d.Kind is DragKind.WidthStart or DragKind.LaneStart ? "start" : "end",
                                        moved, cancel);
            FocusEditor();
            return;
        }

        // a width drag brought back home, or one that is no width step, drops its preview
        if (d.Kind == DragKind.WidthEnd && d.Original is { } og && d.Preview is { } p
            && (brought || !PdfViewerViewModel.IsWidthDragStep(og, p))) d.Preview = null;

        // The original must still be in the list before it is replaced; if it was deleted while
        // the drag ran, the preview is discarded and the page is only repainted.
        if (d.Original is { } o2 && d.Preview is { } p2 && !cancel && _vm.PlacedTexts.Contains(o2))
        {
            _vm.ReplacePlacedText(o2, _vm.FinishMove(o2, p2), true, true);
            if (d.Kind is DragKind.WidthEnd or DragKind.WidthStart)
                _vm.TrackTextBoxResized(d.Kind == DragKind.WidthStart ? "start" : "end", true, false);
        }
        else Repaint(d.Page);
    }

    /// <summary>An end-edge resize whose pointer is back within 4 units of where it started.</summary>
    private static bool BroughtHome(PtDrag d) =>
        d.Kind is DragKind.WidthEnd or DragKind.LaneEnd
        && Math.Sqrt((d.LastX - d.StartX) * (d.LastX - d.StartX)
                     + (d.LastY - d.StartY) * (d.LastY - d.StartY)) < 4;

    /// <summary>Settle an active drag — true when there was one.</summary>
    public bool Settle()
    {
        if (_drag is null && _fieldDrag is null) return false;
        EndDrag(cancel: false);
        return true;
    }

    /// <summary>Cursor by zone: the text's own cursor, otherwise the browse cursor.</summary>
    public void Motion(int pageIndex, double px, double py, global::Gtk.Widget canvas)
    {
        // The browse provider gets the untransformed point, while the text hit tests use the
        // rotated frame point.
        var (rawX, rawY) = (px, py);                      // the document point, before the frame
        (px, py) = ToFrame(pageIndex, px, py);
        _lastPointer = (pageIndex, px, py);
        var cursor = CursorFor(pageIndex, px, py, rawX, rawY)
                   ?? BrowseCursorProvider?.Invoke(pageIndex, rawX, rawY);
        // A cursor name that the widget cannot set is ignored, so pointer motion does not fail.
        try { canvas.SetCursorFromName(cursor); } catch { }
    }

    /// <summary>The owner's cursor for shapes at a point; null = none.</summary>
    public Func<int, double, double, string?>? ShapeCursorProvider { get; set; }

    /// <summary>The owner's cursor for browsing at a point; null = none.</summary>
    public Func<int, double, double, string?>? BrowseCursorProvider { get; set; }
}
