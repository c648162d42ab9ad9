/*
 * Turns pointer gestures on the PDF page column into view-model actions and keeps the GTK widgets
 * in step with the view model. A release goes through SettleGesture, which finishes whichever
 * browse drag the press latched (placed text, crop, picture, shape, overlay move or resize, delete
 * badge, deselect, text selection or edit). When no browse drag is latched, it commits a freehand
 * stroke, a signature field or a highlight from the drag, in page-normalised coordinates. The
 * edit-text popovers share _editTextPopover, _editTextEditor, _editTextCommitted and
 * _editTextSwitching, so how a popover closes decides whether the view model's text edit selection
 * survives. View-model property changes are posted to the UI dispatcher and fanned out to
 * refreshes, repaints and scrolls.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using SkiaSharp;

namespace GALVORIX.Gtk;

using Gtk = global::Gtk;

internal sealed partial class GalvorixPdfView : Gtk.Box
{
    /// <summary>
    /// Offsets are the pointer movement since the press. The _gestureSettled latch turns a second
    /// call for the same gesture into a no-op. Every browse-drag case returns from the switch, so
    /// the tool-drag path below runs only when none of them matched.
    /// </summary>
    private void SettleGesture(double offsetX, double offsetY)
    {
        if (_gestureSettled)
        {
            return;
        }
        _gestureSettled = true;
        // Runs before any case, so the gesture page is re-pinned or unpinned according to the
        // placed-text view whichever kind of drag ends.
        _continuousView.PinPage(_gesturePage, _ptView.WantsPinned(_gesturePage));
        switch (_browseDrag)
        {
            case BrowseDrag.PlacedText:
                _browseDrag = BrowseDrag.None;
                _ptView.Settle();
                return;

            case BrowseDrag.CropHandle:
            case BrowseDrag.Consumed:
                _browseDrag = BrowseDrag.None;
                _cropEscaped = false;
                return;

            case BrowseDrag.PictureBadge:
                _browseDrag = BrowseDrag.None;
                SettlePictureBadge(offsetX, offsetY);
                return;

            case BrowseDrag.ShapeDraw:
            case BrowseDrag.ShapeEdit:
                // Unlike the other cases, _browseDrag is not reset here before the call.
                SettleShapeGesture(offsetX, offsetY);
                return;

            case BrowseDrag.ShapeBadge:
                _browseDrag = BrowseDrag.None;
                SettleShapeBadge(offsetX, offsetY);
                return;

            // The guides come down at the final pointer up.
            case BrowseDrag.MoveOverlay:
            case BrowseDrag.ResizeOverlay:
                // Captured before the reset, because both overlay cases read as None afterwards.
                bool wasMove = _browseDrag == BrowseDrag.MoveOverlay;
                _browseDrag = BrowseDrag.None;
                if (wasMove && PictureMoveBelowThreshold(offsetX, offsetY))
                {
                    // Below the drag threshold the press selects — the picture does not jump.
                    EndGuides();
                }
                else
                {
                    ReleaseMoveGuides(_dragStartX + offsetX, _dragStartY + offsetY);
                }
                // Runs for both move and resize, whether or not the move crossed the threshold.
                _vm.EndSelectedOverlayMutation();
                return;

            // No threshold cross: release the guides at the pointer.
            case BrowseDrag.MovePending:
            case BrowseDrag.ResizePending:
                _browseDrag = BrowseDrag.None;
                ReleaseMoveGuides(_dragStartX + offsetX, _dragStartY + offsetY);
                return;

            case BrowseDrag.MaybeDeselect:
                _browseDrag = BrowseDrag.None;
                // Under 4 pixels on both axes counts as a click. An offset of (3, -2) deselects
                // and follows a link, while (5, 0) leaves everything as it was.
                if (Math.Abs(offsetX) < 4 && Math.Abs(offsetY) < 4)
                {
                    _vm.SelectOverlay(null);
                    _vm.ClearPageTextSelection();
                    // Uses the press point, not the release point, to look for a link.
                    FollowLinkAt(_gesturePage, _dragStartX, _dragStartY);
                }
                return;

            case BrowseDrag.SelectText:
                // The drag selected text live; the selection stays on release.
                _browseDrag = BrowseDrag.None;
                return;

            case BrowseDrag.EditTextPress:
                // A click opens the selected text's editor.
                _browseDrag = BrowseDrag.None;
                SettleEditTextClick();
                return;

            case BrowseDrag.EditTextBlock:
                _browseDrag = BrowseDrag.None;
                SettleEditTextBlock();
                return;

            case BrowseDrag.DeleteBadge:
                // Only a release ON the badge commits: a drag across it deletes nothing. The release
                // is matched against the press-time rect.
                _browseDrag = BrowseDrag.None;
                // Read and cleared together, so the next gesture starts without a stale wander
                // even when this one returns early.
                bool wandered = _badgeWandered;
                _badgeWandered = false;
                double slop = DragSlop();
                // A wander recorded during the drag, or movement past DragSlop on either axis,
                // cancels the delete.
                if (wandered || Math.Abs(offsetX) > slop || Math.Abs(offsetY) > slop)
                {
                    return;
                }
                if (!MarkDeleteBadge.ReleaseOnBadge(_gestureStartRectPx, _dragStartX + offsetX, _dragStartY + offsetY))
                {
                    return;
                }
                // Still the same mark the press latched: a selection change during the gesture
                // must not delete a different overlay.
                if (!_vm.IsBusy && _vm.SelectedOverlay is { } selected && selected.Id == _badgeOverlayId)
                {
                    _vm.RemoveSelectedOverlay();
                }
                return;
        }

        (double w, double h) = PageSizeFor(_gesturePage);
        // This is the tool-drag path. With no drag in progress, or a page that is not laid out
        // (zero width), it only resets field placing and drops any ink.
        if (!_dragging || w <= 0)
        {
            _dragging = false;
            _placingField = false;
            _inkPoints.Clear();
            return;
        }

        _dragging = false;
        // Collected ink points take priority: the drag rectangle is ignored and the stroke is
        // committed instead.
        if (_inkPoints.Count > 0)
        {
            CommitFreehand(w, h);
            _inkPoints.Clear();
            _placingField = false;
            RepaintPage(_gesturePage);
            return;
        }

        // Normalises the drag to a top-left rectangle whatever its direction. Dragging from
        // (300,200) to (100,50) on a 600x800 page gives x=100, y=50, dw=200, dh=150, which is
        // NormRect(0.1667, 0.0625, 0.3333, 0.1875).
        double x = Math.Min(_dragStartX, _dragCurX), y = Math.Min(_dragStartY, _dragCurY);
        double dw = Math.Abs(_dragCurX - _dragStartX), dh = Math.Abs(_dragCurY - _dragStartY);
        var placing = _placingField;
        // Cleared before staging, so the next gesture does not place a field unless placing is
        // armed again.
        _placingField = false;
        var rect = new PdfViewerViewModel.NormRect(x / w, y / h, dw / w, dh / h);

        if (placing)
        {
            // Either side at 8 pixels or less makes a tap, so a long thin drag of 200x5 is a tap
            // as well.
            bool tap = dw <= 8 || dh <= 8; // click (no real drag): default-size box
            if (tap)
            {
                rect = new PdfViewerViewModel.NormRect(_dragStartX / w, _dragStartY / h, 0, 0);
            }
            _vm.StageSignatureField(rect, tap);
        }
        else
        {
            // Text highlighter: snap to the PDF's own text lines under the drag; ink a plain
            // rect only where the page carries no text (scan / image page).
            var runs = _vm.HighlightRunsFor(
                _gesturePage,
                _dragStartX / w, _dragStartY / h, _dragCurX / w, _dragCurY / h);
            // With text runs, more than 4 pixels on either axis is enough, so a flat sweep along a
            // line highlights it. The plain rectangle below needs more than 4 pixels on both axes.
            if (runs.Count > 0)
            {
                if (dw > 4 || dh > 4)
                {
                    _vm.PlaceHighlightRuns(runs);
                }
            }
            else if (dw > 4 && dh > 4)
            {
                _vm.PlaceHighlight(rect);
            }
        }
        // The page is repainted even when nothing was placed, so the live drag preview is cleared.
        RepaintPage(_gesturePage);
    }

    private void OnPointerReleased(int pageIndex, double x, double y)
    {
        // The gesture is settled first, from the release position minus the press position, before
        // any tool click is handled.
        SettleGesture(x - _pressX, y - _pressY);
        (double w, double h) = PageSizeFor(pageIndex);
        // _dragging is read after SettleGesture, which clears it on the tool-drag path. It can
        // still be set here only if SettleGesture returned before reaching that path.
        if (w <= 0 || _dragging || !_continuousView.IsPageLoaded(pageIndex))
        {
            return; // a drag belongs to its gesture-page, not to the release page
        }

        SetActivePageFromColumn(pageIndex);
        // Only the TextNote and Signature tools act on a plain click here. Coordinates are
        // normalised to 0..1 of the page.
        switch (_vm.Tool)
        {
            case ViewerTool.TextNote:
                _vm.AddTextNoteAtAsync(pageIndex, x / w, y / h);
                break;
            case ViewerTool.Signature:
                _vm.PlaceSignatureAt(x / w, y / h);
                break;
        }
    }

    // Edit tool click: open the actions popover on the text hit here.
    private async Task HandleEditTextClickAsync(int pageIndex, double px, double py)
    {
        (double w, double h) = PageSizeFor(pageIndex);
        // A page with no size yet has nothing to hit.
        if (w <= 0)
        {
            return;
        }
        // The click is passed normalised. When no word is hit, any open edit popover is closed
        // instead.
        PdfViewerViewModel.TextEditSelection? sel = await _vm.SelectWordAtAsync(pageIndex, px / w, py / h);
        if (sel is null)
        {
            CloseEditTextPopover();
            return;
        }
        ShowEditTextPopover(sel);
    }

    private void CloseEditTextPopover()
    {
        Gtk.Popover? open = _editTextPopover;
        if (open is null)
        {
            return;
        }
        // The field is cleared before Popdown, so a closed handler running from it finds the slot
        // already empty. That handler still clears the edit selection unless a commit was flagged.
        _editTextPopover = null;
        // Each teardown step is guarded on its own, so a failing Popdown still lets Unparent run.
        try { open.Popdown(); } catch { }
        try { open.Unparent(); } catch { }
    }

    // Actions popup: Edit opens the inline editor, Delete commits an empty edit,
    // Line expands the selection to its text line.
    private void ShowEditTextPopover(PdfViewerViewModel.TextEditSelection sel)
    {
        // Tears down any tracked popover first, so only one is registered at a time.
        CloseEditTextPopover();
        var pop = Gtk.Popover.New();
        Gtk.Widget? parent = _continuousView.PageWidget(sel.PageIndex);
        // Without a page widget the new popover is dropped unparented, and no popover is tracked.
        if (parent is null)
        {
            return;
        }
        pop.SetParent(parent);
        PointPopoverAt(pop, sel);
        // Reset for each popover, so a commit made from an earlier popover cannot stop this one
        // from clearing the selection.
        _editTextCommitted = false;
        pop.OnClosed += (_, _) =>
        {
            // Switching Edit -> editor: the actions popover closing must not clear the
            // selection that the editor is about to use.
            if (_editTextSwitching)
            {
                // The switching flag is used up by the first close that sees it.
                _editTextSwitching = false;
                // The slot is cleared only if it still holds this popover, so a newer popover
                // registered in the meantime keeps its slot.
                if (ReferenceEquals(_editTextPopover, pop))
                {
                    _editTextPopover = null;
                }
                try { pop.Unparent(); } catch { }
                return;
            }
            if (ReferenceEquals(_editTextPopover, pop))
            {
                _editTextPopover = null;
            }
            // A close without Save, Enter or Delete drops the view model's edit selection.
            if (!_editTextCommitted)
            {
                _vm.ClearTextEditSelection();
            }
            try { pop.Unparent(); } catch { }
        };
        pop.SetChild(BuildEditTextActions(pop, sel));
        // Registered before Popup, so the close handler and ExpandToLineAsync can recognise it.
        _editTextPopover = pop;
        pop.Popup();
    }

    // The inline editor: dismissal without a commit clears the edit selection.
    private void ShowEditTextEditorPopover(PdfViewerViewModel.TextEditSelection sel)
    {
        // Does not close a previous popover itself. The Edit button pops the actions popover down
        // before calling this.
        var pop = Gtk.Popover.New();
        Gtk.Widget? parent = _continuousView.PageWidget(sel.PageIndex);
        if (parent is null)
        {
            return;
        }
        pop.SetParent(parent);
        // If any setup step throws, the slot is released and the popover unparented before the
        // exception is rethrown.
        try
        {
            PointPopoverAt(pop, sel);
            _editTextCommitted = false;
            pop.OnClosed += (_, _) =>
            {
                if (ReferenceEquals(_editTextPopover, pop))
                {
                    _editTextPopover = null;
                }
                // The editor is tracked in its own field as well, and cleared only if it still
                // holds this popover.
                if (ReferenceEquals(_editTextEditor, pop))
                {
                    _editTextEditor = null;
                }
                if (!_editTextCommitted)
                {
                    _vm.ClearTextEditSelection();
                }
                try { pop.Unparent(); } catch { }
            };
            (Gtk.Box editRoot, Gtk.Entry entry) = BuildEditTextEntry(pop, sel);
            pop.SetChild(editRoot);
            // The entry grabs focus only once the popover maps.
            entry.OnMap += (_, _) =>
            {
                if (ReferenceEquals(_editTextPopover, pop))
                {
                    entry.GrabFocus();
                }
            };
            _editTextPopover = pop;
            // The same popover fills both slots, so CloseEditTextPopover can dismiss the editor
            // too.
            _editTextEditor = pop;
            pop.Popup();
        }
        catch
        {
            if (ReferenceEquals(_editTextPopover, pop))
            {
                _editTextPopover = null;
            }
            try { pop.Unparent(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Converts the normalised bounding box to page pixels, with truncating casts. On a 600x800
    /// page, bbox (0.1, 0.2, 0.3, 0.001) gives X 60, Y 160, W 180, and H 1, because 0.8 truncates
    /// to 0 and is raised to the 1-pixel minimum.
    /// </summary>
    private void PointPopoverAt(Gtk.Popover pop, PdfViewerViewModel.TextEditSelection sel)
    {
        (double w, double h) = PageSizeFor(sel.PageIndex);
        if (w <= 0)
        {
            return;
        }
        var anchor = new Gdk.Rectangle
        {
            X = (int)(sel.Bbox.X * w),
            Y = (int)(sel.Bbox.Y * h),
            Width = Math.Max(1, (int)(sel.Bbox.Width * w)),
            Height = Math.Max(1, (int)(sel.Bbox.Height * h))
        };
        pop.SetPointingTo(anchor);
    }

    private Gtk.Box BuildEditTextActions(Gtk.Popover pop, PdfViewerViewModel.TextEditSelection sel)
    {
        var box = BravelyAccountGtk.GtkUi.Box(Gtk.Orientation.Horizontal, 6);
        box.MarginStart = 6; box.MarginEnd = 6; box.MarginTop = 6; box.MarginBottom = 6;
        var edit = Gtk.Button.NewWithLabel("Edit");
        edit.AddCssClass("flat");
        edit.OnClicked += (_, _) =>
        {
            // Hand over to the editor with the click that opened it.
            _editTextSwitching = true;
            pop.Popdown();
            ShowEditTextEditorPopover(sel);
        };
        box.Append(edit);
        var del = Gtk.Button.NewWithLabel("Delete");
        del.AddCssClass("flat");
        del.OnClicked += (b, _) =>
        {
            // Flagged before Popdown so the close handler keeps the selection that the delete
            // commit acts on.
            _editTextCommitted = true;
            pop.Popdown();
            // An empty replacement removes the selected text.
            _vm.CommitTextEdit(null);
        };
        box.Append(del);
        // When the glyph selection is a fragment, Line grows it to the whole text line.
        if (!sel.IsLine)
        {
            var line = Gtk.Button.NewWithLabel("Line");
            line.AddCssClass("flat");
            // The returned task is not awaited; ExpandToLineAsync applies its own result when it
            // finishes.
            line.OnClicked += (_, _) => ExpandToLineAsync(pop);
            box.Append(line);
        }
        return box;
    }

    private async Task ExpandToLineAsync(Gtk.Popover pop)
    {
        // The view model widens its current selection; the view only re-aims and rebuilds the
        // popover.
        PdfViewerViewModel.TextEditSelection? expanded = await _vm.ExpandTextEditSelectionToLineAsync();
        // Bail on no line, or on a popover that was dismissed or replaced meanwhile.
        if (expanded is null || !ReferenceEquals(_editTextPopover, pop))
        {
            return;
        }
        // Re-aims at the wider box. The rebuilt row drops the Line button once the expanded
        // selection is a whole line.
        PointPopoverAt(pop, expanded);
        pop.SetChild(BuildEditTextActions(pop, expanded));
    }

    // The actual editor, shared by ShowEditTextEditorPopover: the text, the size
    // spin, and a Cancel/Save row.
    private (Gtk.Box Root, Gtk.Entry Entry) BuildEditTextEntry(Gtk.Popover pop, PdfViewerViewModel.TextEditSelection sel)
    {
        var box = BravelyAccountGtk.GtkUi.Box(Gtk.Orientation.Vertical, 8);
        box.MarginStart = 8; box.MarginEnd = 8; box.MarginTop = 8; box.MarginBottom = 8;

        // Prefers the view model's current selection, which a Line expansion may have widened,
        // over the passed snapshot.
        PdfViewerViewModel.TextEditSelection current = _vm.EditTextSelection ?? sel;
        // The width follows the text length plus 6, clamped to 16..48: 5 characters give 16, 30
        // give 36 and 60 give 48.
        var entry = new Gtk.Entry
        {
            Hexpand = true,
            WidthChars = Math.Clamp(current.Text.Length + 6, 16, 48)
        };
        entry.SetText(current.Text);
        box.Append(entry);

        // Size: the selection's font size, else estimated from its box height.
        double sizePts = current.FontPts > 0 ? current.FontPts : Math.Max(4, current.Bbox.Height * _vm.PageHeightPoints * 0.92);
        // Rounded to the nearest half point and clamped to the spin range. With FontPts 0, a box
        // height of 0.015 and a 792-point page, the estimate is 10.93, which rounds to 11.
        sizePts = Math.Clamp(Math.Round(sizePts * 2) / 2, 4, 200);
        var actionRow = BravelyAccountGtk.GtkUi.Box(Gtk.Orientation.Horizontal, 6);
        var sizeLabel = Gtk.Label.New("Size");
        sizeLabel.AddCssClass("muted");
        actionRow.Append(sizeLabel);
        var sizeSpin = Gtk.SpinButton.NewWithRange(4, 200, 0.5);
        sizeSpin.SetValue(sizePts);
        sizeSpin.Digits = 1;
        actionRow.Append(sizeSpin);
        box.Append(actionRow);

        // Enter commits like Save. Empty text is ignored here, so removing text goes through the
        // Delete action.
        entry.OnActivate += (_, _) =>
        {
            if (entry.GetText().Length == 0)
            {
                return;
            }
            // Set before Popdown, so closing the editor does not clear the selection the commit needs.
            _editTextCommitted = true;
            pop.Popdown();
            // The size is stored before CommitTextEdit so the commit uses the spin's value.
            _vm.TextEditFontSizePts = sizeSpin.GetValue();
            _vm.CommitTextEdit(entry.GetText());
        };
        var bottomRow = BravelyAccountGtk.GtkUi.Box(Gtk.Orientation.Horizontal, 6);
        bottomRow.Halign = Gtk.Align.End;
        var cancel = Gtk.Button.NewWithLabel("Cancel");
        cancel.AddCssClass("flat");
        // Cancel leaves _editTextCommitted false, so the close handler clears the selection.
        cancel.OnClicked += (_, _) => pop.Popdown();
        bottomRow.Append(cancel);
        var save = Gtk.Button.NewWithLabel("Save");
        save.AddCssClass("cta-loud");
        // Save runs the same steps as Enter, in the same order.
        save.OnClicked += (_, _) =>
        {
            if (entry.GetText().Length == 0)
            {
                return;
            }
            _editTextCommitted = true;
            pop.Popdown();
            _vm.TextEditFontSizePts = sizeSpin.GetValue();
            _vm.CommitTextEdit(entry.GetText());
        };
        bottomRow.Append(save);
        box.Append(bottomRow);
        return (box, entry);
    }

    private void OnDoubleClick(int pageIndex, double x, double y)
    {
        (double w, double h) = PageSizeFor(pageIndex);
        // Acts only with no tool armed, on a loaded page that has a size.
        if (w <= 0 || _vm.Tool != ViewerTool.None || !_continuousView.IsPageLoaded(pageIndex))
        {
            return;
        }
        SetActivePageFromColumn(pageIndex);
        // Only text-note and text-edit overlays open the editor; a double click anywhere else does
        // nothing.
        if (_vm.HitTestOverlay(x / w, y / h) is { Kind: OverlayKind.TextNote or OverlayKind.TextEdit } note)
        {
            _vm.SelectOverlay(note);
            _vm.EditTextNoteAsync(note);
        }
    }

    private void CommitFreehand(double w, double h)
    {
        // A stroke of fewer than 2 points is dropped.
        if (_inkPoints.Count < 2 || w <= 0 || h <= 0)
        {
            return;
        }
        // Each point is normalised and clamped to 0..1, so ink dragged past the edge stays on the
        // page. A point at x = -12 on a 600-wide page is stored as 0.
        _vm.PlaceInkStroke(_inkPoints.Select(p => (Math.Clamp(p.X / w, 0.0, 1.0), Math.Clamp(p.Y / h, 0.0, 1.0))).ToList());
    }

    /// <summary>
    /// Unpacks 0xAARRGGBB into SKColor's (red, green, blue, alpha) order. For example, 0x80FF0000
    /// gives red 255, green 0, blue 0 and alpha 128.
    /// </summary>
    private static SKColor ArgbToSk(uint argb)
    {
        return new SKColor(
            (byte)((argb >> 16) & 0xFF),
            (byte)((argb >> 8) & 0xFF),
            (byte)(argb & 0xFF),
            (byte)(argb >> 24));
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The sidebar gets every property name in its own post, queued ahead of the view switch
        // below. Names the switch does not list cause no change there.
        BravelyAccountGtk.UiDispatcher.Post(() => SidebarOnModelChanged(e.PropertyName));
        BravelyAccountGtk.UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                // New page pixels repaint all pages. Open image and shape bars are re-placed so
                // they stay on their pages.
                case nameof(PdfViewerViewModel.PagePng):
                    RepaintAllPages();
                    if (!_vm.HasDocument)
                    {
                        _bodyStack.SetVisibleChildName("empty");
                    }
                    if (_imageBar is { } pagePlacedBar && pagePlacedBar.Visible)
                    {
                        PlaceImageBar();
                    }
                    if (_shapeBar is { } pageShapeBar && pageShapeBar.Visible)
                    {
                        PlaceShapeBar();
                    }
                    break;
                case nameof(PdfViewerViewModel.PictureBar):
                case nameof(PdfViewerViewModel.SelectedPicture):
                    RefreshImageBar();
                    RepaintAllPages();
                    break;
                case nameof(PdfViewerViewModel.ShapeBar):
                case nameof(PdfViewerViewModel.SelectedShape):
                    RefreshShapeBar();
                    RepaintAllPages();
                    break;
                case nameof(PdfViewerViewModel.ArmedShape):
                case nameof(PdfViewerViewModel.ShapeHint):
                    // Only the chrome changes, so no pages are repainted.
                    RefreshToolChrome();                 // button pressed state + the hint strip
                    break;
                case nameof(PdfViewerViewModel.HasDocument):
                    ApplySurface();
                    SyncToolbarState();
                    RefreshImageBar();
                    RefreshShapeBar();
                    _pageLabel.SetText(_vm.HasDocument ? _vm.PageLabel : string.Empty);
                    SyncTeamControls();
                    break;
                case nameof(PdfViewerViewModel.OpenedFromDesktop):
                    SyncDefaultAppBar();
                    break;
                case nameof(PdfViewerViewModel.Tool):
                    RefreshToolChrome();
                    // Leaving the EditText tool dismisses any edit popover.
                    if (_vm.Tool != ViewerTool.EditText)
                    {
                        CloseEditTextPopover();
                    }
                    RefreshImageBar();
                    RefreshShapeBar();
                    break;
                case nameof(PdfViewerViewModel.SelectedOverlay):
                    RefreshSelectionActions();
                    RepaintAllPages(); // selection outline
                    break;
                case nameof(PdfViewerViewModel.IsBusy):
                    RefreshSelectionActions();
                    SyncToolbarState();
                    break;
                case nameof(PdfViewerViewModel.AnnotationColorIndex):
                    RefreshSwatchRings();
                    break;
                case nameof(PdfViewerViewModel.SelectedSignatureColor):
                    RefreshSignatureColorRings();
                    break;
                case nameof(PdfViewerViewModel.SelectedMarkColorIndex):
                    RefreshToolChrome();
                    break;
                case nameof(PdfViewerViewModel.SelectedNoteBackgroundIndex):
                    RefreshNoteBackgroundRings();
                    break;
                case nameof(PdfViewerViewModel.DocumentEpoch):
                    // The edit popover is closed on every epoch change, even when the document is
                    // gone.
                    CloseEditTextPopover();
                    if (!_vm.HasDocument)
                    {
                        break;
                    }
                    _continuousView.EnsureLaidOut();
                    break;
                case nameof(PdfViewerViewModel.PageImagesVersion):
                    if (!_vm.HasDocument)
                    {
                        break;
                    }
                    _continuousView.RefreshPixels();
                    break;
                case nameof(PdfViewerViewModel.Library):
                    ReloadSignMenu();
                    break;
                case nameof(PdfViewerViewModel.StatusText):
                    _statusLabel.SetText(_vm.StatusText);
                    break;
                case nameof(PdfViewerViewModel.BackgroundTextStatus):
                    SyncBackgroundTextLabel();
                    break;
                case nameof(PdfViewerViewModel.Notice):
                    if (_vm.Notice is { } msg)
                    {
                        _statusLabel.SetText(msg);
                    }
                    break;
                case nameof(PdfViewerViewModel.PageIndex):
                    // Skipped while a page change that came from the column is marked, so the
                    // canvas is not scrolled back.
                    if (!_vm.HasDocument || _syncingPageFromColumn)
                    {
                        break;
                    }
                    _continuousView.ScrollToPage(_vm.PageIndex);
                    break;
                case nameof(PdfViewerViewModel.PageLabel):
                    _pageLabel.SetText(_vm.HasDocument ? _vm.PageLabel : string.Empty);
                    break;
                case nameof(PdfViewerViewModel.DocumentName):
                    // An open rename is dropped before the title shows the new name.
                    if (_renaming)
                    {
                        CancelRename();
                    }
                    SyncDocumentTitle();
                    break;
                case nameof(PdfViewerViewModel.IsOcrRunning):
                    SyncFindControls();
                    SyncToolbarState();
                    break;
                case nameof(PdfViewerViewModel.ZoomLabel):
                    _zoomLabel.SetText(_vm.ZoomLabel);
                    SyncFitLabel();
                    if (!_vm.HasDocument)
                    {
                        break; // a zoom committed in home still labels
                    }
                    _continuousView.EnsureLaidOut();
                    break;
                case nameof(PdfViewerViewModel.SaveStateLabel):
                    _saveStateLabel.SetText(_vm.SaveStateLabel);
                    break;
                case nameof(PdfViewerViewModel.IsFindOpen):
                    _ptView.RefreshStyleBar(); // the style bar is mutually exclusive with the find bar
                    RefreshImageBar();
                    RefreshShapeBar();
                    SyncToolbarState();
                    _findBar.Visible = _vm.IsFindOpen;
                    if (_vm.IsFindOpen)
                    {
                        FocusFindEntry();
                    }
                    SyncFindControls();
                    // Open/close repaints so hit highlights never linger past the find session.
                    RepaintAllPages();
                    break;
                case nameof(PdfViewerViewModel.FindNoTextLayer):
                case nameof(PdfViewerViewModel.FindWholeWord):
                case nameof(PdfViewerViewModel.OcrProgress):
                case nameof(PdfViewerViewModel.FindCaseSensitive):
                case nameof(PdfViewerViewModel.SearchTotalCount):
                    SyncFindControls();
                    break;
                case nameof(PdfViewerViewModel.FindText):
                    // Writes only when the text differs, so echoing the user's own typing back
                    // does not replace the entry's contents.
                    if (_findEntry.GetText() != _vm.FindText)
                    {
                        _findEntry.SetText(_vm.FindText);
                    }
                    SyncFindControls();
                    break;
                case nameof(PdfViewerViewModel.FindNoResultsNotice):
                    ShowFindNoResultsNotice();
                    break;
                case nameof(PdfViewerViewModel.IsSyncingSignatures):
                case nameof(PdfViewerViewModel.SignatureSyncError):
                    SyncSignSyncStatus();
                    break;
                case nameof(PdfViewerViewModel.FindFieldFocusRequest):
                    if (!_vm.IsFindOpen)
                    {
                        break;
                    }
                    FocusFindEntry();
                    break;
                case nameof(PdfViewerViewModel.SearchCountLabel):
                    _findCountLabel.SetText(_vm.SearchCountLabel);
                    ScrollToCurrentSearchHit();
                    RepaintAllPages(); // current-hit ring follows the counter
                    break;
                case nameof(PdfViewerViewModel.HasPendingSignatureField):
                    SyncToolbarState();
                    RefreshFieldBar();
                    RepaintAllPages();
                    break;
                case nameof(PdfViewerViewModel.ActiveField):
                case nameof(PdfViewerViewModel.PendingFieldType):
                case nameof(PdfViewerViewModel.IsPlacingSignatureField):
                    RefreshFieldBar();
                    RepaintAllPages();
                    break;
                case nameof(PdfViewerViewModel.HasUnsavedMarks):
                    RepaintAllPages();
                    break;
            }
        });
    }

    // A column-driven page update must not scroll the canvas back.
    private void SetActivePageFromColumn(int pageIndex)
    {
        // The flag is set only while SetActivePage runs and is reset in finally, even if that call
        // throws.
        _syncingPageFromColumn = true;
        try { _vm.SetActivePage(pageIndex); }
        finally { _syncingPageFromColumn = false; }
    }

    // Repaint one page's canvas; a negative index repaints all pages.
    private void RepaintPage(int pageIndex)
    {
        // With a negative index every page is repainted.
        if (pageIndex < 0)
        {
            RepaintAllPages();
            return;
        }
        // Only a page that currently has a Skia canvas widget is queued; other pages are skipped.
        if (_continuousView.PageWidget(pageIndex) is BravelyAccountGtk.SkiaCanvas pageCell)
        {
            pageCell.QueueRender();
        }
    }

    private void RepaintAllPages()
    {
        _continuousView.QueueRenderAll();
    }

    // Keep the current match in view as Previous/Next moves between hits on other pages.
    private void ScrollToCurrentSearchHit()
    {
        // Scrolls only with find open, a document loaded, and the model asking to follow hits.
        if (!_vm.IsFindOpen || !_vm.HasDocument || !_vm.SearchFollowsHit)
        {
            return;
        }
        // Without a current hit location there is nothing to scroll to.
        if (_vm.CurrentSearchHitLocation() is not var (page, nx, ny))
        {
            return;
        }

        _continuousView.ScrollToRect(page, nx, ny);
    }

    private void SyncBackgroundTextLabel()
    {
        string? text = _vm.BackgroundTextStatus;
        _backgroundTextLabel.SetText(text ?? string.Empty);
        // The label is hidden when the status is null or empty.
        _backgroundTextLabel.Visible = text is not null && text.Length > 0;
    }

    internal string ProbeBackgroundText()
    {
        // A hidden label reads as empty, whatever text it still holds.
        return _backgroundTextLabel.GetVisible() ? _backgroundTextLabel.GetText() : string.Empty;
    }

    /// <summary>
    /// Pushes the model's full current state into the widgets in one pass, without waiting for
    /// property-change events.
    /// </summary>
    private void RefreshAll()
    {
        ApplySurface();
        _statusLabel.SetText(_vm.StatusText);
        SyncBackgroundTextLabel();
        _pageLabel.SetText(_vm.HasDocument ? _vm.PageLabel : string.Empty);
        _zoomLabel.SetText(_vm.ZoomLabel);
        _saveStateLabel.SetText(_vm.SaveStateLabel);
        RefreshFieldBar();
        SyncToolbarState();
        RefreshToolChrome();
        RefreshSelectionActions();
    }

    // Swatch rows swap on selection.
    private void RefreshSelectionActions()
    {
        // Hidden while a picture is selected, and disabled while the model is busy.
        _selectionActions.Visible = _vm.HasSelectedOverlay && _vm.SelectedPicture == null;
        _selectionActions.Sensitive = !_vm.IsBusy;
        _replaceSignatureButton.Visible = _vm.IsSignatureSelected;
        _noteBackgroundRow.Visible = _vm.IsNoteSelected;
        _noteBackgroundRow.Sensitive = !_vm.IsBusy;
        _signatureColorRow.Visible = _vm.IsSignatureSelected;
        _signatureColorRow.Sensitive = !_vm.IsBusy;
        // The general swatch row shows only when neither a note nor a signature is selected, so
        // exactly one colour row is offered.
        _swatchRow.Visible = !_vm.IsNoteSelected && !_vm.IsSignatureSelected;
        RefreshNoteBackgroundRings();
        RefreshSignatureColorRings();
    }

    // The surface follows the model: home without a document, the page column with one.
    private void ApplySurface()
    {
        // With no document, the home surface is shown and the column is still laid out.
        if (!_vm.HasDocument)
        {
            SessionTrail.Mark("surface", "home");
            _bodyStack.SetVisibleChildName("empty");
            RefreshHome();
            _continuousView.EnsureLaidOut();
            return;
        }

        SyncDefaultAppBar();
        if (_vm.OpenedFromDesktop)
        {
            // The default-app refresh is started without being awaited.
            _ = _vm.DefaultPdfApp.RefreshAsync();
        }
        // Lay out, then scroll the fresh layout to the restored page (never page 1),
        // then show the column.
        _continuousView.EnsureLaidOut();
        _continuousView.ScrollToPage(_vm.PageIndex);
        _bodyStack.SetVisibleChildName("continuous");
    }

    private void OnThemeChanged()
    {
        SyncThemeToggle();
        SyncIcons();
        _sidebar?.SyncGlyphs();
        SyncSignGlyph();
        _ptView.SyncAlignGlyphs();
        RepaintAllPages();
    }

    // A sun in dark mode (offers light), a moon in light mode (offers dark).
    private void SyncThemeToggle()
    {
        if (_themeToggleButton is null || _themeIcon is null)
        {
            return;
        }
        bool light = GalvorixTheme.IsLight; // a light surface offers dark, and vice versa
        _themeIcon.Set(light ? ToolbarGlyph.Moon : ToolbarGlyph.Sun);
        _themeToggleButton.TooltipText = light ? "Switch to dark mode (Ctrl+Shift+L)" : "Switch to light mode (Ctrl+Shift+L)";
    }

    private void GoPrevPage()
    {
        if (!_vm.HasDocument)
        {
            return;
        }

        // Clamped at the first page; a press on page 0 stays there.
        int next = Math.Max(0, _vm.PageIndex - 1);
        _vm.SetActivePage(next);
        _continuousView.ScrollToPage(next);
    }

    private void GoNextPage()
    {
        if (!_vm.HasDocument)
        {
            return;
        }

        // No upper clamp here. The scroll reads PageIndex back after SetActivePage, so it follows
        // whatever index the model settled on.
        _vm.SetActivePage(_vm.PageIndex + 1);
        _continuousView.ScrollToPage(_vm.PageIndex);
    }

    // Toggle-off when the same armed tool is re-clicked.
    private void UseTool(RelayCommand toolCommand, ViewerTool arms)
    {
        // Re-clicking the armed tool disarms it. A command whose arms value is None always runs.
        if (arms != ViewerTool.None && _vm.Tool == arms)
        {
            _vm.SetToolNoneCommand.Execute(null);
        }
        else
        {
            toolCommand.Execute(null);
        }
    }

    private Gtk.Window Win() => _window();

    private static Gdk.Texture? DecodeTexture(byte[] png)
    {
        // A null or empty buffer gives no texture.
        if (png is not { Length: > 0 })
        {
            return null;
        }
        // Bytes that fail to decode give null instead of throwing.
        try { return Gdk.Texture.NewFromBytes(GLib.Bytes.New(png)); }
        catch { return null; }
    }
}
