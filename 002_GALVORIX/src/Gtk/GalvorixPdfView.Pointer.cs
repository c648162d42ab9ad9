/*
 * Turns mouse presses, drags and key presses on the PDF surface into edits made through the
 * view-model. A press resets shared gesture fields (press point, gesture page, start rect, grabbed
 * corner) and stores in _browseDrag which consumer took it. Consumers are tried in order:
 * pictures, shapes, delete badges, placed text, field corners, placed fields, and then the active
 * tool. OnDragUpdate routes each drag offset by that stored state, and ApplyBrowseDrag turns the
 * offsets into moved or resized rects given as page fractions. Keys are caught in the capture
 * phase and pass through a priority chain, where the first handler to claim a key stops it.
 */
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using Galvorix.Core.Marks;
using GALVORIX.ViewModels;
using Gtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

/// <summary>Main PDF surface. Viewer logic lives in the view-model.</summary>
internal sealed partial class GalvorixPdfView : Box
{
    // Press on an existing typed-text mark: hand the gesture to the placed-text view.
    private bool TryPlacedTextPress(int pageIndex, double x, double y, int nPress, bool shift)
    {
        var (w, h) = PageSizeFor(pageIndex);
        // A page that is not loaded yet takes no presses.
        if (w <= 0 || h <= 0 || !_continuousView.IsPageLoaded(pageIndex)) return false;
        // Only browsing with no tool, or the add-text tool, lets an existing typed-text mark take
        // the press. Any other tool returns false before any gesture state is touched.
        if (_vm.Tool is not (ViewerTool.None or ViewerTool.AddText)) return false;
        // Reset the shared gesture state the same way OnPointerPressed does, so later drag updates
        // and the release start from this press point with nothing left over from an earlier
        // gesture.
        _browseDrag = BrowseDrag.None;
        _gesturePage = pageIndex;
        _pressX = x; _pressY = y;
        _gestureSettled = false;
        // The page stays pinned for the whole gesture. If the press is refused, the pin is relaxed
        // to whatever the placed-text view still needs.
        _continuousView.PinPage(pageIndex, true);
        SetActivePageFromColumn(pageIndex);
        // The placed-text view reads the current drag modifiers, so they are handed over before
        // Press.
        _ptView.DragModifiers = _dragMods;
        if (_ptView.Press(pageIndex, x, y, nPress, shift: shift))
        {
            // Setting PlacedText sends every later OnDragUpdate call to the placed-text view.
            _browseDrag = BrowseDrag.PlacedText;
            return true;
        }
        _gestureSettled = true; // No consumer took the press
        _continuousView.PinPage(pageIndex, _ptView.WantsPinned(pageIndex));
        return false;
    }

    /// <summary>Pressing outside the placed-text mark commits the in-place edit. Presses on the
    /// undo/redo buttons or on widgets owned by the placed-text view are left alone.</summary>
    private void WireCommitOnOutsidePress()
    {
        var g = GestureClick.New();
        // Button 0 listens to every mouse button. The capture phase runs this handler before child
        // widgets see the press, so the commit still happens when a child consumes the click.
        g.SetButton(0);
        g.SetPropagationPhase(PropagationPhase.Capture);
        g.OnPressed += (_, a) =>
        {
            if (!_vm.IsEditingText)
            {
                return;
            }
            // Walk from the widget under the pointer up through its parents. If any ancestor is
            // the undo or redo button or belongs to the placed-text view, the edit stays open.
            for (Widget? w = Pick(a.X, a.Y, PickFlags.Default); w is not null; w = w.GetParent())
            {
                if (ReferenceEquals(w, _undoButton) || ReferenceEquals(w, _redoButton) || _ptView.OwnsWidget(w))
                {
                    return;
                }
            }
            // Reaching here means the press landed outside all of those widgets.
            _vm.CommitLiveEdit();
        };
        AddController(g);
    }

    private void WireViewKeys()
    {
        var keys = EventControllerKey.New();
        // The capture phase lets the view see keys before a focused child does; returning true
        // from OnKeyPressed stops them here.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, a) => OnKeyPressed(a.Keyval, a.State);
        // Releases only feed the guide modifier tracking, passing false where the press path
        // passes true.
        keys.OnKeyReleased += (_, a) => GuideModifierKey(a.Keyval, a.State, false);
        AddController(keys);
    }

    // Key handler: return true to stop propagation.
    private bool OnKeyPressed(uint keyval, Gdk.ModifierType state)
    {
        // A rename entry owns every key.
        if (_renaming)
        {
            // Returning false lets the rename entry receive the key untouched.
            return false;
        }

        // Page-list Esc: cancel the in-flight drag.
        if (keyval == Gdk.Constants.KEY_Escape && (_sidebar?.CancelDrag() ?? false))
        {
            return true;
        }

        // Keys travel to another open popover so its buttons/entry receive them.
        if (FocusInPopoverOtherThan(_editTextPopover))
        {
            return false;
        }
        // The order of the checks below is the priority. Each handler that claims the key ends the
        // chain, so in-place text editing sees keys before guides, shapes and pictures, and the
        // global shortcuts come last.
        if (EditTextKey(keyval, state))
        {
            return true;
        }
        if (GuideModifierKey(keyval, state, true))
        {
            return true;
        }
        if (ShapeKey(keyval, state))
        {
            return true;
        }
        // Escape during a field or overlay move cancels the snapping guides. Only an overlay move
        // began a view-model mutation, so only that case ends one here.
        if (keyval == Gdk.Constants.KEY_Escape && _browseDrag is BrowseDrag.MoveOverlay or BrowseDrag.MovePending
            && CancelMoveGuides())
        {
            if (_browseDrag == BrowseDrag.MoveOverlay)
            {
                _vm.EndSelectedOverlayMutation();
            }
            _browseDrag = BrowseDrag.None;
            _gestureSettled = true;
            // The gesture is over, so the page keeps its pin only if the placed-text view still
            // wants it.
            _continuousView.PinPage(_gesturePage, _ptView.WantsPinned(_gesturePage));
            return true;
        }
        if (PictureKey(keyval, state))
        {
            return true;
        }
        // The placed-text view is told whether a text entry is focused, so it can leave typing
        // keys to that entry.
        if (_ptView.ViewKey(keyval, state, IsTextEntryFocused()))
        {
            return true;
        }

        // While text is being edited, the copy, page-list, Escape, arrow, delete and Ctrl
        // shortcuts below are all skipped, and the key goes on to the focused widget.
        if (_vm.IsEditingText)
        {
            return false;
        }
        if (CopyPageTextKey(keyval, state))
        {
            return true;
        }

        // Page-list toggle.
        if (keyval == Gdk.Constants.KEY_F9
            && (state & (Gdk.ModifierType.ShiftMask | Gdk.ModifierType.ControlMask | Gdk.ModifierType.AltMask)) == 0)
        {
            ToggleSidebar();
            return true;
        }
        // Escape steps back one level at a time: first a selection or pending field, then the
        // active tool. With neither, the key goes on.
        if (keyval == Gdk.Constants.KEY_Escape)
        {
            if (_vm.DismissSelectionOrPendingField())
            {
                return true;
            }
            if (_vm.Tool != ViewerTool.None)
            {
                _vm.SetToolNoneCommand.Execute(null);
                return true;
            }
            return false;
        }

        if (keyval is Gdk.Constants.KEY_Left or Gdk.Constants.KEY_KP_Left
            or Gdk.Constants.KEY_Right or Gdk.Constants.KEY_KP_Right
            or Gdk.Constants.KEY_Up or Gdk.Constants.KEY_KP_Up
            or Gdk.Constants.KEY_Down or Gdk.Constants.KEY_KP_Down)
        {
            // Arrows inside an entry move its cursor instead.
            if (IsTextEntryFocused())
            {
                return false;
            }
            // With no active field, arrows nudge the selection or turn pages. With one, they move
            // that field.
            var signature = _vm.ActiveField;
            if (signature == null)
            {
                // Arrows with Ctrl or Alt held are left for other handlers.
                if ((state & (Gdk.ModifierType.ControlMask | Gdk.ModifierType.AltMask)) != 0)
                {
                    return false;
                }
                // Map each key and its keypad twin to one NudgeArrow. Anything that is not Left,
                // Right or Up falls through to Down, which holds because only the eight arrow
                // keyvals reach this point.
                var arrow = keyval is (Gdk.Constants.KEY_Left or Gdk.Constants.KEY_KP_Left)
                    ? NudgeArrow.Left
                    : keyval is (Gdk.Constants.KEY_Right or Gdk.Constants.KEY_KP_Right)
                        ? NudgeArrow.Right
                        : keyval is (Gdk.Constants.KEY_Up or Gdk.Constants.KEY_KP_Up)
                            ? NudgeArrow.Up
                            : NudgeArrow.Down;
                // Shift is passed along so the view-model can pick the larger step.
                if (_vm.NudgeSelection(arrow, state.HasFlag(Gdk.ModifierType.ShiftMask)))
                {
                    return true;
                }
                // Nothing took the nudge: Up/Down turn pages.
                if ((arrow is NudgeArrow.Up or NudgeArrow.Down)
                    && (state & (Gdk.ModifierType.ShiftMask | Gdk.ModifierType.ControlMask | Gdk.ModifierType.AltMask)) == 0
                    && _vm.HasDocument)
                {
                    // PageIndex is zero-based. Example: on index 4 of 10 pages, Down goes to 5. On
                    // index 9, the target 10 equals PageCount, so the key is passed on.
                    var target = _vm.PageIndex + (arrow == NudgeArrow.Down ? 1 : -1);
                    if (target < 0 || target >= _vm.PageCount)
                    {
                        return false; // Edge: let GTK navigate focus
                    }
                    _vm.GoToPage(target);
                    return true;
                }
                return false; // No target: let GTK navigate focus
            }
            // ActiveField.Page is one-based, while PageSizeFor takes a zero-based index.
            var (pageW, pageH) = PageSizeFor(signature.Page - 1);
            if (pageW <= 0 || pageH <= 0)
            {
                return false;
            }
            // The step is in pixels of the page as drawn: one, or ten with Shift. It is turned
            // into a page fraction below.
            var step = state.HasFlag(Gdk.ModifierType.ShiftMask) ? 10.0 : 1.0;
            var dx = (keyval is (Gdk.Constants.KEY_Left or Gdk.Constants.KEY_KP_Left)
                ? -step
                : keyval is (Gdk.Constants.KEY_Right or Gdk.Constants.KEY_KP_Right)
                    ? step
                    : 0);
            var dy = (keyval is (Gdk.Constants.KEY_Up or Gdk.Constants.KEY_KP_Up)
                ? -step
                : keyval is (Gdk.Constants.KEY_Down or Gdk.Constants.KEY_KP_Down)
                    ? step
                    : 0);
            // Dividing by the page size makes the move a fraction. Example: Shift+Right on a
            // 600-pixel-wide page gives dx = 10/600, about 0.0167, and dy = 0.
            _vm.NudgeActiveField(dx / pageW, dy / pageH);
            return true;
        }

        // Delete removes the active field first, then a selected overlay; a focused text entry keeps the key.
        if (keyval is Gdk.Constants.KEY_Delete or Gdk.Constants.KEY_BackSpace or Gdk.Constants.KEY_KP_Delete)
        {
            if (IsTextEntryFocused())
            {
                return false;
            }
            if (_vm.ActiveField != null)
            {
                _vm.RemoveActiveField();
                return true;
            }
            // With no active field, the selected overlay is deleted only if neither the find bar
            // nor the edit popover is open, since those take the key.
            if (_vm.SelectedOverlay == null || _vm.IsFindOpen || _editTextPopover is not null)
            {
                return false;
            }
            _vm.RemoveSelectedOverlay();
            return true;
        }

        // Everything past this point is a Ctrl shortcut.
        if (!state.HasFlag(Gdk.ModifierType.ControlMask))
        {
            return false;
        }

        var shift = state.HasFlag(Gdk.ModifierType.ShiftMask);
        // Lowercasing the keyval lets Ctrl+Shift+S and Ctrl+Shift+Z match the s and z cases; Shift
        // is read from the state instead.
        var lower = Gdk.Functions.KeyvalToLower(keyval);
        switch (lower)
        {
            case Gdk.Constants.KEY_o:
                _vm.OpenCommand.Execute(null);
                return true;
            case Gdk.Constants.KEY_s:
                if (shift)
                {
                    _vm.SaveAsCommand.Execute(null);
                }
                else
                {
                    _vm.SaveCommand.Execute(null);
                }

                return true;
            case Gdk.Constants.KEY_f:
                _vm.OpenFindCommand.Execute(null);
                return true;
            case Gdk.Constants.KEY_z:
                if (shift)
                {
                    _vm.RedoCommand.Execute(null);
                }
                else
                {
                    _vm.UndoCommand.Execute(null);
                }

                return true;
            // Redo answers both Ctrl+Shift+Z and Ctrl+Y.
            case Gdk.Constants.KEY_y:
                _vm.RedoCommand.Execute(null);
                return true;
            default:
                return false;
        }
    }

    // Focus is in a text entry (find bar, edit popover, or any Entry / TextView / SearchEntry).
    private bool IsTextEntryFocused()
    {
        // An open find bar or edit popover counts as text input even before focus lands in it.
        if (_vm.IsFindOpen || _editTextPopover is not null)
        {
            return true;
        }

        // Focus can sit on an inner child of an entry, so the walk goes up through the parents of
        // the focused widget.
        for (var w = Root?.GetFocus(); w is not null; w = w.GetParent())
        {
            if (w is Entry or TextView or SearchEntry)
            {
                return true;
            }
        }
        return false;
    }

    // Focus sits inside a visible popover other than the edit popover.
    private bool FocusInPopoverOtherThan(Popover? own)
    {
        // The walk stops at this view, so only popovers between the focused widget and this view
        // count. A hidden popover or the edit popover itself does not count.
        for (var w = Root?.GetFocus(); w is not null && !ReferenceEquals(w, this); w = w.GetParent())
        {
            if (w is Popover p && !ReferenceEquals(p, own) && p.GetVisible())
            {
                return true;
            }
        }
        return false;
    }

    // The desktop's own drag threshold.
    private double DragSlop()
    {
        try
        {
            // Use the GTK drag threshold in pixels. Fall back to 8 when the settings are missing,
            // the value is zero or negative, or reading it throws.
            var threshold = Settings.GetDefault()?.GtkDndDragThreshold ?? 8;
            return threshold > 0 ? threshold : 8;
        }
        catch
        {
            return 8;
        }
    }

    // Mouse press in page coords. Browse decides its gesture here: reposition the pressed field,
    // or remember the spot for a tap-to-deselect.
    private void OnPointerPressed(int pageIndex, double x, double y, bool shift = false)
    {
        var (w, h) = PageSizeFor(pageIndex);
        // Only a loaded page takes presses.
        if (w <= 0 || h <= 0 || !_continuousView.IsPageLoaded(pageIndex)) return;
        // Clear every piece of gesture state a previous press could have left, so the drag and
        // release handlers see only this press.
        _browseDrag = BrowseDrag.None;
        _resizeCorner = -1;
        _gesturePage = pageIndex;
        _badgeWandered = false;
        _pressX = x; _pressY = y;
        _gestureSettled = false;
        _continuousView.PinPage(pageIndex, true);
        SetActivePageFromColumn(pageIndex);
        _pictureMoveStarted = false;
        // Handlers are tried in priority order, pictures and shapes first; the first one that
        // claims the press ends it.
        if (PicturePress(pageIndex, x, y))
        {
            return;
        }
        if (ShapePress(pageIndex, x, y))
        {
            return;
        }
        // Delete badge of a selected non-picture overlay.
        if (!_vm.IsBusy && _vm.SelectedOverlay is { } selected && !selected.IsPicture)
        {
            if (SelectedOverlayRectPx(pageIndex) is { } overlayRect)
            {
                var badgeRectPx = DeleteBadgeRect(overlayRect, pageIndex);
                // A badge hit only arms the delete. The overlay id and badge rect are kept so the
                // release can act on them, unless the drag wanders past the slop.
                var badgeHit = MarkDeleteBadge.Press(overlayRect, badgeRectPx, x, y);
                if (badgeHit.Badge)
                {
                    _browseDrag = BrowseDrag.DeleteBadge;
                    _badgeOverlayId = selected.Id;
                    _gestureStartRectPx = badgeRectPx;
                    _dragStartX = x;
                    _dragStartY = y;
                    return;
                }
            }
        }
        // In review mode only the placed-text view can take the press. Otherwise the gesture
        // settles at once and nothing else is tried.
        if (_vm.Tool == ViewerTool.ReviewFields)
        {
            if (_ptView.ReviewPress(pageIndex, x, y))
            {
                _browseDrag = BrowseDrag.PlacedText;
            }
            else
            {
                _gestureSettled = true;
            }
            return;
        }

        _ptView.DragModifiers = _dragMods;
        // Edit existing placed text.
        if (_vm.Tool is ViewerTool.None or ViewerTool.AddText && _ptView.Press(pageIndex, x, y, 1, shift))
        {
            _browseDrag = BrowseDrag.PlacedText;
            return;
        }

        // Corner of the active field: resize.
        if (ActiveFieldRectPx(pageIndex) is { } activeRect)
        {
            // FieldCornerSlop sizes the grab area from the field's rect. HitCorner returns -1 when
            // no corner is near.
            var corner = HitCorner(activeRect, x, y, FieldCornerSlop(activeRect));
            if (corner >= 0)
            {
                _browseDrag = BrowseDrag.ResizePending;
                _resizeCorner = corner;
                _gestureStartRectPx = activeRect;
                _dragStartX = x;
                _dragStartY = y;
                return;
            }
        }

        // Topmost placed field under the pointer: select it and arm a move.
        var fields = _vm.PlacedFieldsForPage(pageIndex).ToList();
        // Scanning from the end means that where fields overlap, the last one in the list wins.
        for (var i = fields.Count - 1; i >= 0; i--)
        {
            var (fieldIdx, field) = fields[i];
            // FieldRectPx turns the field's stored placement into pixels for this page size.
            var rect = FieldRectPx(field, w, h);
            if (ContainsPoint(rect, x, y))
            {
                _vm.SelectPlacedField(fieldIdx);
                _browseDrag = BrowseDrag.MovePending;
                _gestureStartRectPx = rect;
                _dragStartX = x;
                _dragStartY = y;
                // The move stays pending until the drag runs. ApplyBrowseDrag then sends each new
                // rect to the view-model as the pending signature field.
                StartFieldMoveGuides(pageIndex, fieldIdx, x, y);
                return;
            }
        }

        // With nothing else under the pointer, the tool decides.
        switch (_vm.Tool)
        {
            case ViewerTool.Highlight:
            case ViewerTool.SignatureField:
                _dragging = true;
                // Highlight and signature-field share the rectangle between the drag start and
                // current points; _placingField tells them apart.
                _placingField = _vm.Tool == ViewerTool.SignatureField;
                _dragStartX = _dragCurX = x;
                _dragStartY = _dragCurY = y;
                _inkPoints.Clear();
                if (!_placingField)
                {
                    // Snapping data for the highlight is requested at press time, before the drag
                    // draws the rectangle.
                    _vm.PrepareHighlightSnapAsync(pageIndex);
                }

                RepaintPage(pageIndex);
                return;
            case ViewerTool.Freehand:
                _dragging = true;
                _placingField = false;
                _dragStartXInk = x;
                _dragStartYInk = y;
                _inkPoints.Clear();
                // Freehand seeds the stroke with the press point. A non-empty _inkPoints is what
                // makes OnDragUpdate append points instead of moving the rectangle.
                _inkPoints.Add(new SKPoint((float)x, (float)y));
                RepaintPage(pageIndex);
                return;
            case ViewerTool.None:
                BeginBrowseDrag(pageIndex, x, y, w, h);
                return;
            case ViewerTool.EditText:
                BeginEditTextPress(pageIndex, x, y, shift);
                break;
        }
    }

    private void BeginBrowseDrag(int pageIndex, double x, double y, double w, double h)
    {
        // A selected overlay: a corner grip resizes it, a press inside moves it.
        if (SelectedOverlayRectPx(pageIndex) is { } selOverlay)
        {
            // Pictures get no corner grips here. Only non-picture overlays are tested against the
            // grips by MarkDeleteBadge.Press, where -1 means no grip was hit.
            var corner = _vm.SelectedOverlay is { IsPicture: true }
                ? -1
                : MarkDeleteBadge.Press(selOverlay, DeleteBadgeRect(selOverlay, pageIndex), x, y).Corner;
            if (corner >= 0)
            {
                _browseDrag = BrowseDrag.ResizeOverlay;
                _resizeCorner = corner;
                _gestureStartRectPx = selOverlay;
                _dragStartX = x;
                _dragStartY = y;
                // The note font fraction at press time is kept and passed to ResizeSelectedNote on
                // each drag update.
                _noteDragStartFraction = _vm.SelectedNoteFontFraction;
                // This pairs with EndSelectedOverlayMutation, which the Escape path in
                // OnKeyPressed calls for a cancelled move.
                _vm.BeginSelectedOverlayMutation();
                return;
            }
            if (ContainsPoint(selOverlay, x, y))
            {
                _browseDrag = BrowseDrag.MoveOverlay;
                _gestureStartRectPx = selOverlay;
                _dragStartX = x;
                _dragStartY = y;
                _vm.BeginSelectedOverlayMutation();
                StartOverlayMoveGuides(pageIndex, x, y);
                return;
            }
        }

        // Hit testing uses page fractions, so the pixel point is divided by the page size. For
        // example, (300, 400) on a 600x800 page becomes (0.5, 0.5).
        var overlay = _vm.HitTestOverlay(x / w, y / h);
        // Shape bodies get the first say even when an overlay was hit; the hit overlay is passed
        // along.
        if (ShapeBodyPress(pageIndex, x, y, overlay))
        {
            return;
        }
        if (overlay is not null)
        {
            // Select the pressed overlay and arm a move.
            _vm.SelectOverlay(overlay);
            // The rect is read again after selecting, since it comes from the selected overlay. If
            // none is found, the overlay stays selected but no move is armed.
            if (SelectedOverlayRectPx(pageIndex) is { } freshRect)
            {
                _browseDrag = BrowseDrag.MoveOverlay;
                _gestureStartRectPx = freshRect;
                _dragStartX = x;
                _dragStartY = y;
                _vm.BeginSelectedOverlayMutation();
                StartOverlayMoveGuides(pageIndex, x, y);
            }
            return;
        }
        if (_ptView.FieldPressUnderSelect(pageIndex, x, y, 1))
        {
            _browseDrag = BrowseDrag.PlacedText;
            return;
        }
        if (PageWidgetPress(pageIndex, x, y, w, h))
        {
            _browseDrag = BrowseDrag.Consumed;
            return;
        }
        // Nothing took the press. It may become a tap that deselects or a text-selection drag,
        // depending on how the drag unfolds.
        _browseDrag = BrowseDrag.MaybeDeselect;
        _dragStartX = x;
        _dragStartY = y;
        _vm.TextLayerAsync(pageIndex); // Text-selection drag needs the text layer
    }

    // GestureDrag update: offsets are relative to the press point.
    private void OnDragUpdate(double offsetX, double offsetY)
    {
        // Dispatch on the gesture chosen at press time. Each branch returns, so only one consumer
        // handles a given update.
        if (_browseDrag is BrowseDrag.EditTextPress or BrowseDrag.EditTextBlock)
        {
            EditTextDragUpdate(offsetX, offsetY);
            return;
        }

        // A text drag that BrowseTextDragUpdate declines falls through to the remaining checks.
        if (_browseDrag is BrowseDrag.MaybeDeselect or BrowseDrag.SelectText && BrowseTextDragUpdate(offsetX, offsetY))
        {
            return;
        }
        if (_browseDrag is BrowseDrag.ShapeDraw or BrowseDrag.ShapeEdit)
        {
            ShapeDragUpdate(offsetX, offsetY);
            return;
        }
        if (_browseDrag == BrowseDrag.ShapeBadge)
        {
            // Badge gestures only record whether the pointer moved past the desktop slop in either
            // axis; the badge itself never moves.
            var slop = DragSlop();
            if (!_badgeWandered && (Math.Abs(offsetX) > slop || Math.Abs(offsetY) > slop))
            {
                _badgeWandered = true;
            }
            return;
        }
        if (_browseDrag == BrowseDrag.PlacedText)
        {
            _ptView.DragModifiers = _dragMods;
            _ptView.DragUpdate(offsetX, offsetY);
            return;
        }
        if (_browseDrag == BrowseDrag.CropHandle)
        {
            ApplyCropDrag(offsetX, offsetY);
            return;
        }
        if (_browseDrag == BrowseDrag.Consumed)
        {
            return;
        }
        if (_browseDrag == BrowseDrag.PictureBadge)
        {
            var slop = DragSlop();
            if (!_badgeWandered && (Math.Abs(offsetX) > slop || Math.Abs(offsetY) > slop))
            {
                _badgeWandered = true;
            }
            return;
        }
        if (_browseDrag == BrowseDrag.DeleteBadge)
        {
            // Past the slop the release no longer deletes.
            var slop = DragSlop();
            if (!_badgeWandered && (Math.Abs(offsetX) > slop || Math.Abs(offsetY) > slop))
            {
                _badgeWandered = true;
            }
            return;
        }
        if (_browseDrag is BrowseDrag.MoveOverlay or BrowseDrag.ResizeOverlay or BrowseDrag.MovePending or BrowseDrag.ResizePending)
        {
            ApplyBrowseDrag(offsetX, offsetY);
            return;
        }

        // What remains is the gesture the tool started in OnPointerPressed: freehand ink, or a
        // highlight or signature-field rectangle.
        if (!_dragging)
        {
            return;
        }

        if (_inkPoints.Count > 0)
        {
            // Ink points are absolute: the press point plus the offset.
            _inkPoints.Add(new SKPoint((float)(_dragStartXInk + offsetX), (float)(_dragStartYInk + offsetY)));
        }
        else
        {
            _dragCurX = _dragStartX + offsetX;
            _dragCurY = _dragStartY + offsetY;
        }
        RepaintPage(_gesturePage);
    }

    private void ApplyBrowseDrag(double offsetX, double offsetY)
    {
        var (w, h) = PageSizeFor(_gesturePage);
        if (w <= 0 || h <= 0)
        {
            return;
        }

        // The pending states belong to a placed signature field; the others belong to the selected
        // overlay.
        var pendingField = _browseDrag is BrowseDrag.MovePending or BrowseDrag.ResizePending;
        if (_browseDrag is BrowseDrag.MoveOverlay or BrowseDrag.MovePending)
        {
            // Only overlay moves wait for the picture threshold; field moves follow the pointer at
            // once.
            if (!pendingField && PictureMoveBelowThreshold(offsetX, offsetY))
            {
                return;
            }
            // When the guides take the sample, this update ends without moving anything.
            if (SampleMoveGuides(_dragStartX + offsetX, _dragStartY + offsetY))
            {
                return;
            }

            // The start rect shifts by the offset and keeps its size, in page fractions. Example:
            // a 120x60 rect at (100, 200) on a 600x800 page, dragged by (30, -40), gives x 0.2167,
            // y 0.2, w 0.2, h 0.075.
            var nx = (_gestureStartRectPx.Left + offsetX) / w;
            var ny = (_gestureStartRectPx.Top + offsetY) / h;
            var nw = _gestureStartRectPx.Width / w;
            var nh = _gestureStartRectPx.Height / h;
            if (pendingField)
            {
                _vm.UpdatePendingSignatureField(nx, ny, nw, nh);
            }
            else
            {
                _vm.UpdateSelectedOverlayRect(nx, ny, nw, nh);
            }
            return;
        }

        // A selected picture resizes through its own path.
        if (!pendingField && _vm.SelectedOverlay is { IsPicture: true })
        {
            ApplyPictureResize(offsetX, offsetY);
            return;
        }

        // The corner opposite the grabbed one stays put.
        var anchor = Corners(_gestureStartRectPx)[3 - _resizeCorner];
        // The dragged point is clamped to the page, and the new size is its distance from the
        // fixed anchor.
        var x = Math.Clamp(_dragStartX + offsetX, 0, w);
        var y = Math.Clamp(_dragStartY + offsetY, 0, h);
        var width = Math.Abs(x - anchor.X);
        var height = Math.Abs(y - anchor.Y);
        double minW;
        double minH;
        // Minimum sizes come from the view-model as page fractions and are scaled to pixels.
        if (pendingField)
        {
            var (minWn, minHn) = _vm.MinSignatureFieldSizeNorm();
            minW = minWn * w;
            minH = minHn * h;
        }
        else if (_vm.SelectedOverlay is { } resizedOverlay)
        {
            var (minOwn, minOhn) = _vm.MinOverlaySizeNorm(resizedOverlay);
            minW = minOwn * w;
            minH = minOhn * h;
        }
        else
        {
            // With no pending field and no selected overlay, there is nothing to resize.
            return;
        }

        // A signature overlay keeps its aspect ratio.
        var keepAspect = !pendingField && _vm.SelectedOverlay?.Kind == OverlayKind.Signature;
        if (keepAspect && _gestureStartRectPx.Height > 0 && _gestureStartRectPx.Width > 0)
        {
            double startW = _gestureStartRectPx.Width;
            double startH = _gestureStartRectPx.Height;
            // Scale by the geometric mean of the two stretch ratios, each floored at 0.01 so a
            // collapsed side cannot zero the result. Example: a 100x50 start dragged to 200x50
            // gives ratios 2 and 1, a scale of about 1.414, and a size of about 141x71.
            var scale = Math.Sqrt(Math.Max(width / startW, 0.01) * Math.Max(height / startH, 0.01));
            width = startW * scale;
            height = startH * scale;
            // Raising a side to its minimum scales the other side by the same factor, which keeps
            // the ratio.
            if (width < minW)
            {
                height *= minW / width;
                width = minW;
            }
            if (height < minH)
            {
                width *= minH / height;
                height = minH;
            }
        }
        else
        {
            width = Math.Max(width, minW);
            height = Math.Max(height, minH);
        }

        // Never grow past the page edge.
        var roomW = x >= anchor.X ? w - anchor.X : anchor.X;
        var roomH = y >= anchor.Y ? h - anchor.Y : anchor.Y;
        width = Math.Min(width, roomW);
        height = Math.Min(height, roomH);
        // Capping a side to the page can break the ratio, so the side that is too long for it is
        // shrunk. Example: aspect 2, width 150, height 100 gives 150/2 = 75, which is under 100,
        // so the height becomes 75.
        if (keepAspect)
        {
            // The start height is floored at 1 in the ratio.
            var aspect = _gestureStartRectPx.Width / Math.Max(1f, _gestureStartRectPx.Height);
            if (width / aspect > height)
            {
                width = height * aspect;
            }
            else
            {
                height = width / aspect;
            }
        }

        // The rect is rebuilt from the anchor, so it grows away from the fixed corner in whichever
        // direction the pointer went.
        var left = x >= anchor.X ? anchor.X : anchor.X - width;
        var top = y >= anchor.Y ? anchor.Y : anchor.Y - height;
        if (pendingField)
        {
            _vm.UpdatePendingSignatureField(left / w, top / h, width / w, height / h);
            return;
        }

        // A laid-out note gets its start and new rects and its starting font fraction. It also
        // gets two flags from the grabbed corner index: one set for corners 0 and 2, the other for
        // corners 0 and 1.
        if (_vm.IsSelectedNoteLaidOut)
        {
            _vm.ResizeSelectedNote(
                _noteDragStartFraction,
                _gestureStartRectPx.Width / w, _gestureStartRectPx.Height / h,
                left / w, top / h, width / w, height / h,
                _resizeCorner is 0 or 2, _resizeCorner is 0 or 1);
            return;
        }

        // Any other overlay just takes the new rect in page fractions.
        _vm.UpdateSelectedOverlayRect(left / w, top / h, width / w, height / h);
    }
}
