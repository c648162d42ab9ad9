/*
 * Lets the user move and resize the selected stamp, note or signature-field box on a page grid,
 * and commits the result when the mouse is released. It also draws the selection chrome, edits or
 * deletes the selected note, stages signature-field boxes for sending, and hit-tests clicks
 * against a page's extracted words for text editing. During a drag, _selRect is kept in grid
 * pixels, starting from _selDragStartRect and _selDragStartPos. _selRect is converted to fractions
 * of the grid size only on mouse-up or staging. The drag state (_selDrag and the start rect and
 * position) must be set before mouse moves have any effect. _selHostGrid, _selRect and the live
 * note fields are shared by the move, commit and visual-update paths.
 */
using System.Windows;
using System.Windows.Input;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Signing;
using GALVORIX.Views;

namespace GALVORIX;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes the selection rectangle on each mouse move. A Move drag shifts the start rect by
    /// the cursor's offset from the drag start. A corner drag on a note is sized by font through
    /// NoteResizeRect, and every other corner drag goes through ResizeRect. Nothing happens without
    /// a host grid, an active drag or a laid-out size.
    /// </summary>
    private void SelectionMouseMove(WpfMouseEventArgs e)
    {
        Grid? grid = _selHostGrid;
        if (grid is null || _selDrag == SelDrag.None) return;
        double gw = grid.ActualWidth;
        double gh = grid.ActualHeight;
        if (gw <= 0 || gh <= 0) return;

        Point cursor = e.GetPosition(grid);
        Rect newRect = _selDrag == SelDrag.Move
            ? MoveRect(_selDragStartRect, cursor - _selDragStartPos, gw, gh)
            : _selTarget == SelTarget.Note
                ? NoteResizeRect(cursor, gw, gh)
                : ResizeRect(_selDragStartRect, _selDrag, cursor, gw, gh);
        // Changes under 0.01 px on every edge are ignored, so jitter neither re-lays out the
        // chrome nor sets _selDragChanged. That flag is what lets mouse-up commit and record undo.
        if (Math.Abs(newRect.X - _selRect.X) > 0.01 ||
            Math.Abs(newRect.Y - _selRect.Y) > 0.01 ||
            Math.Abs(newRect.Width - _selRect.Width) > 0.01 ||
            Math.Abs(newRect.Height - _selRect.Height) > 0.01)
        {
            _selRect = newRect;
            _selDragChanged = true;
            UpdateSelectionVisuals();
        }
    }

    /// <summary>
    /// A note's size follows its font, not the dragged rectangle. The cursor's distance from the
    /// fixed opposite corner is compared with the start rect's diagonal to derive a new font
    /// fraction. The text is then re-measured at that font, and the measured box is placed against
    /// the anchor corner.
    /// </summary>
    private Rect NoteResizeRect(Point cursor, double gw, double gh)
    {
        PdfAnnotationItem? note = _selectedNote;
        // With no selected note the current rect comes back unchanged, so SelectionMouseMove sees
        // no change.
        if (note is null) return _selRect;

        // The anchor is the start-rect corner opposite the grabbed handle; the default arm is the
        // BottomRight handle.
        Point opposite = _selDrag switch
        {
            SelDrag.TopLeft => _selDragStartRect.BottomRight,
            SelDrag.TopRight => _selDragStartRect.BottomLeft,
            SelDrag.BottomLeft => _selDragStartRect.TopRight,
            _ => _selDragStartRect.TopLeft,
        };
        // Despite its name, originalWidth is the start rect's diagonal; for example, a 300 by 400
        // px rect gives 500.
        double originalWidth = Math.Sqrt(_selDragStartRect.Width * _selDragStartRect.Width +
                                        _selDragStartRect.Height * _selDragStartRect.Height);
        // Clamping the cursor into the grid first stops a drag past the page edge from inflating
        // the distance.
        double cx = Math.Clamp(cursor.X, 0, gw);
        double cy = Math.Clamp(cursor.Y, 0, gh);
        double newWidth = Math.Sqrt((cx - opposite.X) * (cx - opposite.X) +
                                    (cy - opposite.Y) * (cy - opposite.Y));

        (double pw, double ph) = PageDisplaySizePt(note.PageIndex);
        double newFrac = TextEditGeometry.NoteResizeFraction(_noteDragStartFraction, originalWidth, newWidth, ph);
        NoteMetrics.NoteBox box = NoteLayout.Measure(note.Text, newFrac, pw, ph);
        // The live fraction and box are kept so UpdateSelectionVisuals can repaint the text, and
        // mouse-up can commit exactly this measured box.
        _noteDragLiveFraction = box.FontFraction;
        _noteDragLiveBox = box;

        // The box fractions are scaled to grid pixels, with a floor of 1 px.
        double w = Math.Max(1, box.WidthFraction * gw);
        double h = Math.Max(1, box.HeightFraction * gh);

        // Left handles extend the box leftward from the anchor and top handles extend it upward,
        // so the anchor corner stays put.
        double x = _selDrag is SelDrag.TopLeft or SelDrag.BottomLeft
            ? opposite.X - w
            : opposite.X;
        double y = _selDrag is SelDrag.TopLeft or SelDrag.TopRight
            ? opposite.Y - h
            : opposite.Y;

        // This final clamp shifts the box back inside the grid rather than shrinking it; a box
        // wider than the grid is pinned at 0.
        x = Math.Clamp(x, 0, Math.Max(0, gw - w));
        y = Math.Clamp(y, 0, Math.Max(0, gh - h));
        return new Rect(x, y, w, h);
    }

    /// <summary>
    /// Always releases capture and ends the drag. It commits only when a drag was active, the
    /// target is not a signature field, something changed, and the grid has a size. Field boxes
    /// stay in _selRect until they are staged.
    /// </summary>
    private void SelectionMouseUp()
    {
        Grid? grid = _selHostGrid;
        grid?.ReleaseMouseCapture();
        // The drag kind is captured before the reset so the note branch can tell a move from a
        // resize.
        SelDrag ended = _selDrag;
        _selDrag = SelDrag.None;
        if (ended == SelDrag.None) return;
        if (_selTarget == SelTarget.Field) return;
        if (!_selDragChanged || grid is null) return;
        double gw = grid.ActualWidth;
        double gh = grid.ActualHeight;
        if (gw <= 0 || gh <= 0) return;
        // The pre-drag snapshot enters undo history only when a real change is committed, and is
        // cleared so it can't be recorded twice.
        if (_selPreSnapshot is not null) _history.Record(_selPreSnapshot);
        _selPreSnapshot = null;

        // Persist the final rect into the in-memory placement/annotation.
        if (_selTarget == SelTarget.Stamp && _selectedStamp is not null)
        {
            // Pixels become fractions of the grid; for example, X 120 on a 600 px grid gives NormX
            // 0.2. The new object takes the old one's index, and the selection is repointed to it
            // so later Contains checks still find it.
            var updated = new StampPlacement
            {
                PageIndex = _selectedStamp.PageIndex,
                PngBytes = _selectedStamp.PngBytes,
                BasePngBytes = _selectedStamp.BasePngBytes,
                Color = _selectedStamp.Color,
                NormX = _selRect.X / gw,
                NormY = _selRect.Y / gh,
                NormWidth = _selRect.Width / gw,
                NormHeight = _selRect.Height / gh,
            };
            int idx = _placements.IndexOf(_selectedStamp);
            if (idx >= 0) _placements[idx] = updated;
            _selectedStamp = updated;
        }
        else if (_selTarget == SelTarget.Note && _selectedNote is not null)
        {
            // A move keeps the note's stored size, font and display text and changes only its
            // position. A resize takes width, height, font fraction and wrapped text from the box
            // measured during the drag.
            PdfAnnotationItem updated;
            if (ended == SelDrag.Move)
                updated = new PdfAnnotationItem
                {
                    Kind = AnnotationKind.Note,
                    PageIndex = _selectedNote.PageIndex,
                    NormX = _selRect.X / gw,
                    NormY = _selRect.Y / gh,
                    NormWidth = _selectedNote.NormWidth,
                    NormHeight = _selectedNote.NormHeight,
                    Color = _selectedNote.Color,
                    Text = _selectedNote.Text,
                    NoteFontFraction = _selectedNote.NoteFontFraction,
                    NoteDisplayText = _selectedNote.NoteDisplayText,
                };
            else
            {
                NoteMetrics.NoteBox? dragBox = _noteDragLiveBox;
                // With no live box, the note is re-measured at the live fraction if that is
                // positive, otherwise at its existing font fraction.
                updated = dragBox is { } lb
                    ? new PdfAnnotationItem
                    {
                        Kind = AnnotationKind.Note,
                        PageIndex = _selectedNote.PageIndex,
                        NormX = _selRect.X / gw,
                        NormY = _selRect.Y / gh,
                        NormWidth = lb.WidthFraction,
                        NormHeight = lb.HeightFraction,
                        Color = _selectedNote.Color,
                        Text = _selectedNote.Text,
                        NoteFontFraction = lb.FontFraction,
                        NoteDisplayText = lb.DisplayText,
                    }
                    : BuildMeasuredNote(
                        _selectedNote.PageIndex,
                        _selRect.X / gw,
                        _selRect.Y / gh,
                        _selectedNote.Text,
                        _noteDragLiveFraction > 0
                            ? _noteDragLiveFraction
                            : _selectedNote.NoteFontFraction,
                        _selectedNote.Color);
            }
            int idx = _annotations.IndexOf(_selectedNote);
            if (idx >= 0) _annotations[idx] = updated;
            _selectedNote = updated;
        }
        // Cleared so the next corner drag's text repaint in UpdateSelectionVisuals can't use this
        // box before a new one is measured.
        _noteDragLiveBox = null; // committed to model fields above
        RedrawAllMarkers();
        UpdateToolbarEnabled();
        MarkEdited();
    }

    // ============================================================
    // Geometry helpers
    // ============================================================

    private static Rect MoveRect(Rect start, Vector delta, double gw, double gh)
    {
        double x = Math.Clamp(start.X + delta.X, 0, Math.Max(0, gw - start.Width));
        double y = Math.Clamp(start.Y + delta.Y, 0, Math.Max(0, gh - start.Height));
        return new Rect(x, y, start.Width, start.Height);
    }

    /// <summary>
    /// Resizes from the corner opposite the handle, with minimum sizes per target. Stamps use 36 by
    /// 1, fields use FieldMinWidthPx by 36, and any other target uses the note minimums.
    /// </summary>
    private Rect ResizeRect(Rect start, SelDrag handle, Point cursor, double gw, double gh)
    {
        var opposite = handle switch
        {
            SelDrag.TopLeft => start.BottomRight,
            SelDrag.TopRight => start.BottomLeft,
            SelDrag.BottomLeft => start.TopRight,
            _ => start.TopLeft,
        };
        double cx = Math.Clamp(cursor.X, 0, gw);
        double cy = Math.Clamp(cursor.Y, 0, gh);
        (double minW, double minH) = _selTarget == SelTarget.Stamp
            ? (36d, 1d)
            : _selTarget == SelTarget.Field ? (FieldMinWidthPx, 36d)
            : (NoteMinWidthPx, NoteMinHeightPx);
        double w = Math.Max(minW, Math.Abs(cx - opposite.X));
        double h = Math.Max(minH, Math.Abs(cy - opposite.Y));
        if (_selTarget == SelTarget.Stamp)
        {
            // Keep a locked aspect ratio for stamps so the artwork stays
            // proportional during the drag.
            double aspect = start.Height > 0 ? start.Width / start.Height : 3.0;
            if (aspect <= 0) aspect = 3.0;
            h = w / aspect;
            double maxH = cy >= opposite.Y ? gh - opposite.Y : opposite.Y;
            if (h > maxH && maxH > 0)
            {
                h = maxH;
                w = h * aspect;
            }
        }
        // The rect sits on whichever side of the anchor the cursor is, so dragging past the anchor
        // flips direction instead of producing a negative size.
        double x = cx >= opposite.X ? opposite.X : opposite.X - w;
        double y = cy >= opposite.Y ? opposite.Y : opposite.Y - h;
        // Clamp so the rect stays inside the grid.
        if (x < 0) { w += x; x = 0; }
        if (y < 0) { h += y; y = 0; }
        if (x + w > gw) w = gw - x;
        if (y + h > gh) h = gh - y;
        // Minimums are reapplied after trimming; a stamp's height floor is only 1 because its
        // height is derived again below.
        w = Math.Max(minW, w);
        h = Math.Max(_selTarget == SelTarget.Stamp ? 1 : minH, h);
        if (_selTarget == SelTarget.Stamp)
        {
            // Re-enforce aspect after clamping.
            double aspect = start.Height > 0 ? start.Width / start.Height : 3.0;
            // Height is re-derived from the clamped width, with aspect floored at 0.2. For
            // example, w 100 at aspect 0.1 gives h 500, not 1000.
            h = w / Math.Max(0.2, aspect);
        }
        return new Rect(x, y, w, h);
    }

    // ============================================================
    // Selection visuals
    // ============================================================

    /// <summary>Renders the selection chrome on the page that hosts the
    /// current selection (if any).</summary>
    private void AddSelectionOverlayIfAny(Grid grid, int pageIndex)
    {
        // In field-adjust mode, the adjusted page hosts the chrome using _selRect as it stands,
        // since a field box has no backing item to resync from.
        if (_fieldAdjustActive && pageIndex == _fieldAdjustPage)
        {
            _selHostGrid = grid;
            DrawSelectionChrome(grid);
            return;
        }
        if (!HasSelection || pageIndex != _selPage) return;
        // Sanity-check: if the underlying item was removed (e.g. by Undo),
        // drop the stale selection rather than drawing chrome that points at
        // a dead reference.
        if (_selTarget == SelTarget.Stamp && (_selectedStamp is null || !_placements.Contains(_selectedStamp)))
        {
            _selTarget = SelTarget.None;
            _selectedStamp = null;
            ClearSelectionVisualRefs();
            UpdateSignatureColorBar();
            return;
        }
        if (_selTarget == SelTarget.Note && (_selectedNote is null || !_annotations.Contains(_selectedNote)))
        {
            _selTarget = SelTarget.None;
            _selectedNote = null;
            ClearSelectionVisualRefs();
            UpdateSignatureColorBar();
            return;
        }
        // Sizes here come from the grid's assigned Width and Height rather than ActualWidth and
        // ActualHeight.
        double gw = grid.Width;
        double gh = grid.Height;
        if (gw <= 0 || gh <= 0) return;

        // Sync rect to underlying item in case the grid was freshly re-laid-out
        // (e.g. after an undo) and the cached overlay rect is stale. Skip when
        // the user is actively dragging — their drag rect is already tracking
        // the cursor.
        if (_selDrag == SelDrag.None)
        {
            // A selection that is not a stamp is treated as a note here; the checks above have
            // already dropped one whose note is gone.
            _selRect = _selTarget == SelTarget.Stamp && _selectedStamp is not null
                ? new Rect(_selectedStamp.NormX * gw, _selectedStamp.NormY * gh,
                           _selectedStamp.NormWidth * gw, _selectedStamp.NormHeight * gh)
                : new Rect(_selectedNote!.NormX * gw, _selectedNote.NormY * gh,
                           _selectedNote.NormWidth * gw, _selectedNote.NormHeight * gh);
        }
        _selHostGrid = grid;
        DrawSelectionChrome(grid);
    }

    /// <summary>
    /// Adds a dashed outline and four corner ellipses tagged "selection". None are hit-test
    /// visible, so clicks reach the grid's own handlers. The references are kept so
    /// UpdateSelectionVisuals can move them in place.
    /// </summary>
    private void DrawSelectionChrome(Grid grid)
    {
        var accentBrush = new SolidColorBrush(SelectionAccent);
        _selRectVisual = new Rectangle
        {
            Stroke = accentBrush,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            Fill = Brushes.Transparent,
            IsHitTestVisible = false,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Tag = "selection",
        };
        grid.Children.Add(_selRectVisual);

        for (int i = 0; i < 4; i++)
        {
            var handle = new Ellipse
            {
                Width = HandleVisualSize,
                Height = HandleVisualSize,
                Fill = accentBrush,
                Stroke = Brushes.White,
                StrokeThickness = 1.25,
                IsHitTestVisible = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Tag = "selection",
            };
            // Handle slots fill in the order TopLeft, TopRight, BottomLeft, BottomRight, matching
            // the corners array in UpdateSelectionVisuals.
            _selHandleVisuals[i] = handle;
            grid.Children.Add(handle);
        }

        UpdateSelectionVisuals();
    }

    /// <summary>
    /// Elements aligned Left/Top use the Margin's left and top as pixel offsets within the grid, so
    /// updating the margins repositions the chrome without rebuilding it.
    /// </summary>
    private void UpdateSelectionVisuals()
    {
        if (_selRectVisual is not null)
        {
            _selRectVisual.Width = Math.Max(1, _selRect.Width);
            _selRectVisual.Height = Math.Max(1, _selRect.Height);
            _selRectVisual.Margin = new Thickness(_selRect.X, _selRect.Y, 0, 0);
        }
        Point[] corners =
        [
            _selRect.TopLeft,
            _selRect.TopRight,
            _selRect.BottomLeft,
            _selRect.BottomRight,
        ];
        for (int i = 0; i < 4; i++)
        {
            Ellipse? h = _selHandleVisuals[i];
            if (h is null) continue;
            // Each handle is offset 5.5 px up and left from its corner.
            h.Margin = new Thickness(
                corners[i].X - 5.5,
                corners[i].Y - 5.5,
                0, 0);
        }
        // The item's own drawn visual follows the rect, so a drag shows the mark itself moving.
        if (_selMarkVisual is not null)
        {
            _selMarkVisual.Width = Math.Max(1, _selRect.Width);
            _selMarkVisual.Height = Math.Max(1, _selRect.Height);
            _selMarkVisual.Margin = new Thickness(_selRect.X, _selRect.Y, 0, 0);
            // Live resize: paint only the inner TextBlock (not the whole note Border)
            // while dragging corners. Moves keep rect == final geometry, so redraw stays correct.
            if (_selMarkVisual is Border { Child: TextBlock noteTb } &&
                _selTarget == SelTarget.Note && _selectedNote is not null &&
                _selDrag is not (SelDrag.None or SelDrag.Move) &&
                _noteDragLiveBox is { } nb)
            {
                double pageH = _selHostGrid?.ActualHeight ?? 0;
                // Item2 is the page height in points, the same value as ph in NoteResizeRect.
                double pagePt = PageDisplaySizePt(_selectedNote.PageIndex).Item2;
                if (pageH > 0 && pagePt > 0)
                {
                    // Points are converted to screen pixels. For example, a 792 pt page shown 1188
                    // px tall gives a scale of 1.5, and fraction 0.0125 gives FontSize 14.85.
                    // NoWrap keeps the lines exactly as broken in the measured DisplayText.
                    double fontScale = pageH / pagePt;
                    double lhPt = NotoText.SansLineMetricsPt(_noteDragLiveFraction * pagePt).Item3;
                    noteTb.FontSize = Math.Max(1, _noteDragLiveFraction * pageH);
                    noteTb.LineHeight = Math.Max(1, lhPt * fontScale);
                    noteTb.LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight;
                    noteTb.TextWrapping = System.Windows.TextWrapping.NoWrap;
                    noteTb.TextTrimming = TextTrimming.None;
                    noteTb.Text = nb.DisplayText;
                }
            }
        }
    }

    // ============================================================
    // Selection actions
    // ============================================================

    private async void EditSelectedNote()
    {
        if (_selectedNote is null) return;
        var note = _selectedNote;
        var dialog = new TextNoteView(note.Text);
        SheetResult<string> r = await ModalHost.ShowSheetAsync(dialog, () => dialog.NoteText, true, 440);
        if (!r.Confirmed || string.IsNullOrWhiteSpace(r.Value)) return;
        string newText = r.Value.Trim();
        if (string.Equals(newText, note.Text, StringComparison.Ordinal)) return;

        // Keep the original corner position and font size; re-measure for the new text.
        RecordUndoState();
        // This default fraction is used when the note has no positive font fraction stored.
        double fontFraction = note.NoteFontFraction > 0
            ? note.NoteFontFraction
            : 0.011363636363636364;
        // Position and font are kept; the box size and wrapped text are re-measured for the new
        // text.
        PdfAnnotationItem updated = BuildMeasuredNote(
            note.PageIndex, note.NormX, note.NormY, newText, fontFraction, note.Color);
        int idx = _annotations.IndexOf(note);
        if (idx >= 0) _annotations[idx] = updated;
        _selectedNote = updated;
        RedrawAllMarkers();
        UpdateToolbarEnabled();
        MarkEdited();
        StatusText.Text = $"Note updated.";
    }

    /// <summary>
    /// Returns false when nothing is selected. Otherwise undo is recorded before the removal, and
    /// all selection state and chrome are cleared.
    /// </summary>
    private bool DeleteSelectedMark()
    {
        if (!HasSelection) return false;
        RecordUndoState();
        if (_selTarget == SelTarget.Stamp && _selectedStamp is not null)
            _placements.Remove(_selectedStamp);
        else if (_selTarget == SelTarget.Note && _selectedNote is not null)
            _annotations.Remove(_selectedNote);
        _selTarget = SelTarget.None;
        _selectedStamp = null;
        _selectedNote = null;
        ClearSelectionVisualRefs();
        RedrawAllMarkers();
        UpdateToolbarEnabled();
        MarkEdited();
        UpdateSignatureColorBar();
        StatusText.Text = "Removed.";
        return true;
    }

    // ============================================================
    // Signature-field placement (Send for signature)
    // ============================================================

    private void EnterFieldAdjust(Grid grid, int pageIndex, Rect rectPx)
    {
        _fieldPlacementMode = false;
        RemoveFieldPreview();
        Mouse.OverrideCursor = null;
        _fieldAdjustActive = true;
        _fieldAdjustPage = pageIndex;
        _selTarget = SelTarget.Field;
        _selectedStamp = null;
        _selectedNote = null;
        _selPage = pageIndex;
        _selHostGrid = grid;
        _selRect = rectPx;
        UpdateSignatureColorBar();
        int count = _stagedSignFields.Count;
        int boxNum = count + 1;
        FieldBannerText.Text = count == 0
            ? "Drag the box or its corners, then press Continue."
            : $"Adjust box {boxNum}, then press Continue.";
        // With 48 boxes staged this is box 49, and Add another stays enabled. With 49 staged, box
        // 50 can only be continued, so at most 50 boxes are sent.
        FieldAddAnotherButton.IsEnabled = boxNum < 50;
        FieldAddAnotherButton.Visibility = Visibility.Visible;
        FieldContinueButton.Visibility = Visibility.Visible;
        FieldPlacementBanner.Visibility = Visibility.Visible;
        StatusText.Text = count == 0
            ? "Size the signature box, then press Continue (Esc cancels)."
            : $"Size signature box {boxNum}, then press Continue (Esc cancels).";
        RedrawAllMarkers();
    }

    /// <summary>
    /// Stages the current box and leaves adjust mode while keeping the staged list, then returns to
    /// placement. If staging fails for lack of a layout size, nothing changes.
    /// </summary>
    private void FieldAddAnother_Click(object sender, RoutedEventArgs e)
    {
        Grid? grid = _selHostGrid;
        if (!_fieldAdjustActive || grid is null) return;
        if (!StageCurrentFieldBox(grid)) return;

        _fieldAdjustActive = false;
        _fieldAdjustPage = -1;
        if (_selTarget == SelTarget.Field) _selTarget = SelTarget.None;
        _selDrag = SelDrag.None;
        ClearSelectionVisualRefs();
        ResumeFieldPlacement();
        RedrawAllMarkers();
    }

    /// <summary>
    /// Stores the box as fractions of the grid rounded to 5 places, with a 1-based page number; for
    /// example, 150 px on a 600 px grid gives 0.25.
    /// </summary>
    private bool StageCurrentFieldBox(Grid grid)
    {
        double pw = grid.ActualWidth, ph = grid.ActualHeight;
        if (pw <= 0 || ph <= 0) return false;
        _stagedSignFields.Add(new SignField
        {
            Page = _fieldAdjustPage + 1,
            X = Math.Round(_selRect.X / pw, 5),
            Y = Math.Round(_selRect.Y / ph, 5),
            W = Math.Round(_selRect.Width / pw, 5),
            H = Math.Round(_selRect.Height / ph, 5),
        });
        return true;
    }

    /// <summary>
    /// In adjust mode every mouse-down is consumed, including those on other pages. Handles are
    /// tested before the box interior, so a corner grab resizes even though corners lie inside the
    /// rect.
    /// </summary>
    private bool FieldAdjustMouseDown(Grid grid, int pageIndex, WpfMouseButtonEventArgs e)
    {
        if (pageIndex != _fieldAdjustPage) return true;
        Point pos = e.GetPosition(grid);
        SelDrag handle = HandleAt(pos);
        if (handle != SelDrag.None)
        {
            BeginSelectionDrag(grid, handle, pos);
            return true;
        }
        if (_selRect.Contains(pos))
        {
            BeginSelectionDrag(grid, SelDrag.Move, pos);
            return true;
        }
        // Clicks outside the box and its handles are swallowed.
        return true;
    }

    private void FieldContinue_Click(object sender, RoutedEventArgs e)
    {
        Grid? grid = _selHostGrid;
        if (!_fieldAdjustActive || grid is null) return;
        if (!StageCurrentFieldBox(grid)) return;
        // The staged list is copied because CancelFieldAdjust clears it before the fields are
        // handed on.
        var fields = new List<SignField>(_stagedSignFields);
        foreach (SignField f in fields) f.Label = "Signature";
        CancelFieldAdjust();
        OpenSendForSignature(fields);
    }

    /// <summary>
    /// Clears the staged boxes and the adjust state, hides the banner and buttons, and restores the
    /// placement prompt.
    /// </summary>
    private void CancelFieldAdjust()
    {
        _fieldAdjustActive = false;
        _fieldAdjustPage = -1;
        if (_selTarget == SelTarget.Field) _selTarget = SelTarget.None;
        _selDrag = SelDrag.None;
        ClearSelectionVisualRefs();
        _stagedSignFields.Clear();
        FieldPlacementBanner.Visibility = Visibility.Collapsed;
        FieldContinueButton.Visibility = Visibility.Collapsed;
        FieldAddAnotherButton.Visibility = Visibility.Collapsed;
        FieldBannerText.Text = "Click where the signature should go. Press Esc to cancel.";
        RedrawAllMarkers();
    }

    // ============================================================
    // Text editing
    // Hit-test a click to a word (or line) from the page's text layer
    // and offer to edit or delete it.
    // ============================================================

    private async void TextEditClickAt(Grid grid, int pageIndex, Point pos)
    {
        // The busy flag keeps clicks from starting overlapping extractions, which run on the
        // thread pool.
        if (_textEditBusy) return;
        string path = _renderer.FilePath;
        if (string.IsNullOrEmpty(path)) return;
        double gw = grid.ActualWidth, gh = grid.ActualHeight;
        if (gw <= 0 || gh <= 0) return;

        _textEditBusy = true;
        PdfPageWords words;
        // The flag is reset in finally, so a failed extraction does not block later clicks; the
        // failure is reported in the status bar.
        try { words = await Task.Run(() => PdfWordExtractor.GetWords(path, pageIndex)); }
        catch (Exception) { StatusText.Text = "Could not read the text on this page."; return; }
        finally { _textEditBusy = false; }

        if (words.Words.Count == 0)
        {
            StatusText.Text = "No selectable text here — run Make text searchable first.";
            return;
        }
        // The click is converted to page fractions to match the word rects. Of the boxes
        // containing the click, the one with the smallest area wins, so overlapping boxes resolve
        // to the tightest word.
        double px = pos.X / gw, py = pos.Y / gh;
        PdfWordBox? hit = null;
        double best = double.MaxValue;
        foreach (PdfWordBox w in words.Words)
        {
            if (px < w.Rect.X || px > w.Rect.X + w.Rect.W ||
                py < w.Rect.Y || py > w.Rect.Y + w.Rect.H) continue;
            double area = w.Rect.W * w.Rect.H;
            if (area < best) { hit = w; best = area; }
        }
        if (hit is null)
        {
            StatusText.Text = "Click directly on a word to edit or remove it.";
            return;
        }
        ShowTextEditPopover(grid, pageIndex, words, hit, hit.Rect, hit.Text, isLine: false);
    }

    /// <summary>
    /// Replaces any earlier highlight with a semi-transparent yellow one over the rect, then opens
    /// a menu at the mouse point whose actions commit against this rect and text.
    /// </summary>
    private void ShowTextEditPopover(Grid grid, int pageIndex, PdfPageWords pageWords,
        PdfWordBox word, NormRect rect, string text, bool isLine)
    {
        double gw = grid.ActualWidth, gh = grid.ActualHeight;

        RemoveTextEditHighlight();
        _textEditHighlight = new Rectangle
        {
            Fill = new SolidColorBrush(Color.FromArgb(77, 0xFF, 0xD6, 0x0A)),
            Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xD6, 0x0A)),
            StrokeThickness = 1,
            IsHitTestVisible = false,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Tag = "textedit-sel",
            Width = Math.Max(1, rect.W * gw),
            Height = Math.Max(1, rect.H * gh),
            Margin = new Thickness(rect.X * gw, rect.Y * gh, 0, 0),
        };
        _textEditHighlightGrid = grid;
        grid.Children.Add(_textEditHighlight);

        // Context menu anchored at the mouse point on the page grid.
        var menu = new ContextMenu
        {
            PlacementTarget = grid,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
        };
        var editItem = new MenuItem { Header = "Edit" };
        editItem.Click += (_, _) => CommitTextEdit(grid, pageIndex, pageWords, rect, text, deleted: false);
        menu.Items.Add(editItem);
        var deleteItem = new MenuItem { Header = "Delete" };
        deleteItem.Click += (_, _) => CommitTextEdit(grid, pageIndex, pageWords, rect, text, deleted: true);
        menu.Items.Add(deleteItem);
        if (!isLine)
        {
            var selectLine = new MenuItem { Header = "Select line" };
            // The line popover is queued on the dispatcher, so it is built after this click
            // handler returns.
            selectLine.Click += (_, _) =>
            {
                (NormRect lineRect, string lineText) = PdfWordExtractor.ExpandToLine(pageWords, word);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowTextEditPopover(grid, pageIndex, pageWords, word, lineRect, lineText, isLine: true);
                }));
            };
            menu.Items.Add(selectLine);
        }
        // The highlight is removed when the menu closes, unless a commit is in flight.
        menu.Closed += (_, _) =>
        {
            if (!_textEditCommitInFlight) RemoveTextEditHighlight();
        };
        menu.IsOpen = true;   // anchored to the click point
    }
}
