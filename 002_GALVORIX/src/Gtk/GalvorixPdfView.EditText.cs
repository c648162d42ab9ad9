using GALVORIX.ViewModels;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using SkiaSharp;
using NormRect = GALVORIX.ViewModels.PdfViewerViewModel.NormRect;

namespace GALVORIX.Gtk;

// The Edit Text tool's block editing: a press holds a text block, dragging grows
// it across pages (scrolling near the view's edges), and a popover offers Edit and
// Delete for the held block. Also browse-mode text selection and link following.
internal sealed partial class GalvorixPdfView
{
  // The inline text editor is the open popover.
  private bool EditTextEditorOpen
      => _editTextEditor != null && _editTextEditor == _editTextPopover;

  // The Edit Text press: a click settles at release only when the drag never
  // left the press's tolerance; a drag grows the held block.
  private void BeginEditTextPress(int pageIndex, double x, double y, bool shift)
  {
    _browseDrag = BrowseDrag.EditTextPress;
    // Each press gets a new number, so an async settle started by an earlier gesture can tell that
    // it is out of date.
    _editTextGesture++;
    _dragStartX = x;
    _dragStartY = y;
    _editTextDragX = _editTextDragY = 0;
    _editTextEndPage = pageIndex;
    // Shift counts only when the model has a held edit that can be extended; otherwise the press
    // acts as a plain one.
    _editTextShiftPress = shift && _vm.CanExtendHeldTextEdit;
    // Starts loading the page's text layer early and does not wait for it; SettleEditTextBlock
    // checks whether it has arrived.
    _vm.TextLayerAsync(pageIndex);
  }

  private void EditTextDragUpdate(double offsetX, double offsetY)
  {
    _editTextDragX = offsetX;
    _editTextDragY = offsetY;
    if (_editTextShiftPress)
    {
      // A Shift press extends the held edit at release; it never drags a block.
      return;
    }

    if (_browseDrag == BrowseDrag.EditTextPress)
    {
      // A drag must move 4 pixels from the press before it turns into a block drag; below that it
      // still settles as a click.
      if (Math.Sqrt((offsetX * offsetX) + (offsetY * offsetY)) < 4)
      {
        return;
      }

      _browseDrag = BrowseDrag.EditTextBlock;
      CloseEditTextPopover();
      _vm.BeginTextBlockDrag();
    }

    UpdateEditTextBlock();
    UpdateEditTextAutoscroll();
  }

  // Resize the held block from the drag start to the pointer. Past the press
  // page's bounds the end moves to the page under the pointer.
  private void UpdateEditTextBlock()
  {
    var start = _gesturePage;
    var (startW, startH) = PageSizeFor(start);
    if (startW <= 0 || startH <= 0)
    {
      return;
    }

    var dragX = _dragStartX + _editTextDragX;
    var dragY = _dragStartY + _editTextDragY;
    var targetPage = start;
    double endX = dragX, endY = dragY, endW = startW, endH = startH;

    // Inside the press page the end stays on that page. The page under the pointer is looked up
    // only when the drag leaves those bounds, and a page with no size keeps the press page.
    if (dragX < 0 || dragY < 0 || dragX > startW || dragY > startH)
    {
      var under = PointerPageFrom(start, dragX, dragY);
      if (under is { } hit && hit.Page != start)
      {
        var (pageW, pageH) = PageSizeFor(hit.Page);
        if (pageW > 0 && pageH > 0)
        {
          targetPage = hit.Page;
          endX = hit.X;
          endY = hit.Y;
          endW = pageW;
          endH = pageH;
        }
      }
    }

    _editTextEndPage = targetPage;
    // Both ends are normalized by the size of their own page before conversion, because the start
    // and end can be on pages of different sizes.
    var startUser = _vm.PageUserPoint(start, _dragStartX / startW, _dragStartY / startH);
    var endUser = _vm.PageUserPoint(targetPage, endX / endW, endY / endH);

    _vm.DragTextBlock(
      start, startUser, targetPage, endUser,
      toDragSpace: (page, box) => BoxInPage(page, box, start),
      pressInDragSpace: new PointD(_dragStartX, _dragStartY),
      pointerInDragSpace: new PointD(dragX, dragY),
      slack: 2
    );
  }

  // The page under a point given in a page's own coordinates, with the point in
  // that page's coordinates, found through the continuous view.
  private (int Page, double X, double Y)? PointerPageFrom(int page, double x, double y)
  {
    var pageWidget = _continuousView.PageWidget(page);
    if (pageWidget == null)
    {
      return null;
    }

    try
    {
      if (!pageWidget.TranslateCoordinates(_continuousView.Widget, x, y, out var vx, out var vy))
      {
        return null;
      }

      // The view takes the point from the view's coordinates to the nearest page and gives it back
      // in that page's coordinates.
      return _continuousView.NearestPageAt(vx, vy);
    }
    catch
    {
      return null;
    }
  }

  // A page-normalized box in the target page's pixels: scaled on its own page,
  // then translated across when the pages differ.
  private RectD? BoxInPage(int page, NormRect box, int target)
  {
    var (w, h) = PageSizeFor(page);
    if (w <= 0 || h <= 0)
    {
      return null;
    }

    double left = box.X * w, top = box.Y * h;
    double right = (box.X + box.Width) * w, bottom = (box.Y + box.Height) * h;
    if (page == target)
    {
      return RectD.FromEdges(left, top, right, bottom);
    }

    var pageWidget = _continuousView.PageWidget(page);
    var targetWidget = _continuousView.PageWidget(target);
    if (pageWidget == null || targetWidget == null)
    {
      return null;
    }

    try
    {
      // Both corners are translated, so the box keeps its size and only moves into the target
      // page's frame.
      if (!pageWidget.TranslateCoordinates(targetWidget, left, top, out var x1, out var y1)
        || !pageWidget.TranslateCoordinates(targetWidget, right, bottom, out var x2, out var y2))
      {
        return null;
      }

      return RectD.FromEdges(x1, y1, x2, y2);
    }
    catch
    {
      return null;
    }
  }

  // Scroll while the held block's drag is past the view's top or bottom edge,
  // faster the further out the pointer is.
  private void UpdateEditTextAutoscroll()
  {
    double speed = 0;
    var pageWidget = _continuousView.PageWidget(_gesturePage);
    if (pageWidget != null)
    {
      try
      {
        if (pageWidget.TranslateCoordinates(
          _continuousView.Widget,
          _dragStartX + _editTextDragX,
          _dragStartY + _editTextDragY,
          out _,
          out var viewY))
        {
          var viewportH = _continuousView.ViewportSize.Item2;
          if (viewY < 0)
          {
            // Above the top edge the speed is negative and grows by half the distance plus 4,
            // capped at 40; 20 pixels out gives -14.
            speed = Math.Max(-40, viewY / 2 - 4);
          }
          else if (viewportH > 0 && viewY > viewportH)
          {
            // Below the bottom edge it is the mirror case: 20 pixels past the viewport gives +14,
            // and it never goes over 40.
            speed = Math.Min(40, (viewY - viewportH) / 2 + 4);
          }
        }
      }
      catch
      {
        speed = 0;
      }
    }

    _editTextAutoscrollSpeed = speed;
    if (speed == 0)
    {
      StopEditTextAutoscroll();
      return;
    }

    // Only one timer runs at a time; later drag updates only change the speed the running timer
    // reads.
    if (_editTextAutoscroll != 0)
    {
      return;
    }

    // Every 40 ms the view scrolls, and the drag offset moves by the distance scrolled, so the
    // block's end follows the content under a pointer that stays still.
    _editTextAutoscroll = GLib.Functions.TimeoutAdd(0, 40, () =>
    {
      // The timer stops by itself once the block drag ends or the speed drops to 0, and clears its
      // id.
      if (_browseDrag != BrowseDrag.EditTextBlock || _editTextAutoscrollSpeed == 0)
      {
        _editTextAutoscroll = 0;
        return false;
      }

      var step = _continuousView.ScrollBy(_editTextAutoscrollSpeed);
      if (step == 0)
      {
        // At a scroll limit nothing moves, but the timer stays alive in case the speed changes.
        return true;
      }

      _editTextDragY += step;
      UpdateEditTextBlock();
      return true;
    });
  }

  private void StopEditTextAutoscroll()
  {
    _editTextAutoscrollSpeed = 0;
    if (_editTextAutoscroll == 0)
    {
      return;
    }

    // The source may already be gone if the callback stopped itself; a failure here is ignored.
    try { GLib.Functions.SourceRemove(_editTextAutoscroll); } catch { }
    _editTextAutoscroll = 0;
  }

  // A click without a drag: Shift extends the held edit, any other click goes
  // to the Edit Text click handler.
  private void SettleEditTextClick()
  {
    var page = _gesturePage;
    var shift = _editTextShiftPress;
    // Reset here so a Shift state from this press does not carry into the next gesture.
    _editTextShiftPress = false;
    if (shift)
    {
      var (w, h) = PageSizeFor(page);
      if (w > 0 && h > 0)
      {
        _ = ExtendHeldTextEditAsync(page, _dragStartX / w, _dragStartY / h);
      }
      return;
    }

    _ = HandleEditTextClickAsync(page, _dragStartX, _dragStartY);
  }

  private void SettleEditTextBlock()
  {
    StopEditTextAutoscroll();

    // With no block yet and the text layers of the press and end pages not loaded, settling waits
    // for them and does not end the drag on an empty layer.
    if (_vm.EditTextBlock == null && !_vm.HasTextLayers(_gesturePage, _editTextEndPage))
    {
      _ = SettleEditTextBlockWhenReadAsync(_editTextGesture, _gesturePage, _editTextEndPage);
      return;
    }

    var block = _vm.EndTextBlockDrag(_gesturePage);
    if (block != null)
    {
      ShowEditTextBlockPopover(block);
    }
  }

  private async Task SettleEditTextBlockWhenReadAsync(int gesture, int start, int end)
  {
    if (!await _vm.EnsureTextLayersAsync(start, end))
    {
      return;
    }

    // After the wait the result is dropped if a new gesture began, the tool changed, or the press
    // page is different.
    if (gesture != _editTextGesture || _vm.Tool != ViewerTool.EditText || _gesturePage != start)
    {
      return;
    }

    UpdateEditTextBlock();
    var block = _vm.EndTextBlockDrag(start);
    if (block != null)
    {
      ShowEditTextBlockPopover(block);
    }
  }

  // Shift-click: extend the held edit to the click; a beep when it cannot grow.
  private async Task ExtendHeldTextEditAsync(int page, double nx, double ny)
  {
    var selection = await _vm.ExtendHeldTextEditAsync(page, nx, ny);
    if (selection == null)
    {
      Beep();
      return;
    }

    ShowEditTextBlockPopover(selection);
  }

  // The held block's popover, pointing at the block on its page: Edit for a
  // single-line block, Delete for every block.
  private void ShowEditTextBlockPopover(TextBlockSelection block)
  {
    CloseEditTextPopover();
    var anchor = _vm.EditTextBlockAnchor;
    // With no anchor or no widget for its page (the page is not built) no popover is shown.
    if (anchor == null || _continuousView.PageWidget(anchor.Value.Page) is not { } pageWidget)
    {
      return;
    }

    var pop = Popover.New();
    pop.SetParent(pageWidget);
    var (w, h) = PageSizeFor(anchor.Value.Page);
    if (w > 0 && h > 0)
    {
      var (_, box) = anchor.Value;
      pop.SetPointingTo(new Rectangle
      {
        X = (int)(box.X * w),
        Y = (int)(box.Y * h),
        Width = Math.Max(1, (int)(box.Width * w)),
        Height = Math.Max(1, (int)(box.Height * h)),
      });
    }

    // The flag is cleared for each new popover; only Delete sets it.
    _editTextCommitted = false;
    pop.OnClosed += (_, _) =>
    {
      // The closed handler runs after Edit's Popdown too, and clears the switching flag Edit set.
      _editTextSwitching = false;
      // A newer popover may already be stored; only this one's own reference is cleared.
      if (_editTextPopover == pop)
      {
        _editTextPopover = null;
      }

      try { pop.Unparent(); } catch { }
    };

    pop.SetChild(BuildEditTextBlockActions(pop, block));
    _editTextPopover = pop;
    pop.Popup();
  }

  private Box BuildEditTextBlockActions(Popover pop, TextBlockSelection block)
  {
    var column = GtkUi.Box(Orientation.Vertical, 8);
    column.MarginStart = column.MarginEnd = 8;
    column.MarginTop = column.MarginBottom = 8;

    var title = Label.New(block.Title);
    title.Xalign = 0f;
    title.Wrap = true;
    title.MaxWidthChars = 40;
    title.Ellipsize = Pango.EllipsizeMode.Middle;
    title.SetLines(3);
    title.AddCssClass("muted");
    column.Append(title);

    var buttons = GtkUi.Box(Orientation.Horizontal, 6);
    // Edit only for a single-line block; Delete always.
    if (block.IsSingleLine)
    {
      var editButton = Button.NewWithLabel("Edit");
      editButton.AddCssClass("flat");
      editButton.OnClicked += (_, _) =>
      {
        _editTextSwitching = true;
        pop.Popdown();
        _ = OpenTextBlockEditorAsync();
      };
      buttons.Append(editButton);
    }

    var deleteButton = Button.NewWithLabel("Delete");
    deleteButton.AddCssClass("destructive-action");
    deleteButton.OnClicked += (_, _) =>
    {
      _editTextCommitted = true;
      _vm.DeleteHeldTextEdit();
      pop.Popdown();
    };
    buttons.Append(deleteButton);

    column.Append(buttons);
    return column;
  }

  private async Task OpenTextBlockEditorAsync()
  {
    var selection = await _vm.BeginTextBlockEditAsync();
    if (selection == null)
    {
      return;
    }

    ShowEditTextEditorPopover(selection);
  }

  // Edit Text keys: Escape cancels a block drag or the hold, Backspace or Delete
  // empties the held block unless the inline editor or a text entry has focus.
  private bool EditTextKey(uint keyval, ModifierType state)
  {
    if (_vm.Tool != ViewerTool.EditText || _vm.IsFindOpen)
    {
      return false;
    }

    // Keys with Ctrl or Alt are not ours.
    if ((state & (ModifierType.ControlMask | ModifierType.AltMask)) != 0)
    {
      return false;
    }

    if (keyval == KeyEscape)
    {
      // During a block drag Escape stops the autoscroll and drops the hold. Consumed keeps the
      // rest of the gesture from settling.
      if (_browseDrag == BrowseDrag.EditTextBlock)
      {
        StopEditTextAutoscroll();
        _vm.ForgetHeldTextEdit();
        _browseDrag = BrowseDrag.Consumed;
        return true;
      }

      // Escape is passed on when there is nothing to cancel.
      if (_editTextPopover == null && !_vm.HasHeldTextEdit)
      {
        return false;
      }

      _vm.ForgetHeldTextEdit();
      CloseEditTextPopover();
      return true;
    }

    if (keyval is KeyBackSpace or KeyDelete or KeyKpDelete)
    {
      // While the inline editor or any text entry has focus, these keys edit text there and do not
      // delete the block.
      if (EditTextEditorOpen || FocusInTextEntry())
      {
        return false;
      }

      // Deleting needs either a block or a held selection whose popover is open.
      var held = _editTextPopover != null && _vm.EditTextSelection != null;
      if (_vm.EditTextBlock == null && !held)
      {
        return false;
      }

      _editTextCommitted = true;
      _vm.DeleteHeldTextEdit();
      CloseEditTextPopover();
      return true;
    }

    return false;
  }

  // Focus inside a text entry: the view's shortcuts yield to the widget's own
  // key handling.
  private bool FocusInTextEntry()
  {
    // Walks up from the focused widget, so a focus deep inside an entry still counts.
    for (var widget = Root?.GetFocus(); widget != null; widget = widget.GetParent())
    {
      if (widget is Entry or TextView or SearchEntry)
      {
        return true;
      }
    }

    return false;
  }

  // A menu over the held block's box(es): a small popover at the click with Edit
  // (single-line blocks) and Delete. A click outside the boxes falls through.
  private bool EditTextBlockMenu(int pageIndex, double px, double py, Widget canvas)
  {
    var (w, h) = PageSizeFor(pageIndex);
    if (w <= 0 || h <= 0 || _vm.IsFindOpen || _vm.EditTextBlock is not { } block
      || !_vm.EditTextBlockContains(pageIndex, px / w, py / h))
    {
      return false;
    }

    CloseEditTextPopover();
    var pop = Popover.New();
    pop.SetParent(canvas);
    // No arrow: the popover sits under the pointer.
    pop.SetHasArrow(false);
    // A 1-by-1 rectangle at the click, so the menu opens at the pointer and not at the block.
    pop.SetPointingTo(new Rectangle { X = (int)px, Y = (int)py, Width = 1, Height = 1 });
    pop.SetPosition(PositionType.Bottom);

    var list = GtkUi.Box(Orientation.Vertical, 2);
    list.MarginStart = list.MarginEnd = list.MarginTop = list.MarginBottom = 6;
    if (block.IsSingleLine)
    {
      Item("Edit", () =>
      {
        _editTextSwitching = true;
        pop.Popdown();
        _ = OpenTextBlockEditorAsync();
      });
    }

    Item("Delete", () =>
    {
      _editTextCommitted = true;
      _vm.DeleteHeldTextEdit();
      pop.Popdown();
    });

    pop.SetChild(list);
    pop.OnClosed += (_, _) =>
    {
      // Unparented only while it still has a parent, so a second close does not unparent twice.
      if (pop.Parent != null)
      {
        pop.Unparent();
      }
    };
    pop.Popup();
    return true;

    void Item(string label, System.Action run)
    {
      var button = Button.NewWithLabel(label);
      button.AddCssClass("flat");
      button.AddCssClass("accent");
      button.OnClicked += (_, _) => run();
      list.Append(button);
    }
  }

  // The held block's boxes on a page, in the text-selection colour.
  private void DrawEditTextBlock(int pageIndex, SKCanvas canvas, int w, int h)
  {
    var boxes = _vm.EditTextBlockBoxes(pageIndex);
    if (boxes.Count == 0)
    {
      return;
    }

    using var paint = new SKPaint
    {
      Color = TextSelectionColor,
      Style = SKPaintStyle.Fill,
      IsAntialias = true,
    };

    foreach (var b in boxes)
    {
      canvas.DrawRect(
        (float)(b.X * w), (float)(b.Y * h), (float)(b.Width * w), (float)(b.Height * h), paint
      );
    }
  }

  // Browse-mode click on a link: follow it, scrolling to the page it names.
  private void FollowLinkAt(int pageIndex, double x, double y)
  {
    if (_vm.Tool != ViewerTool.None)
    {
      return;
    }

    var (w, h) = PageSizeFor(pageIndex);
    if (w <= 0 || h <= 0 || _vm.LinkAt(pageIndex, x / w, y / h) is not { } link)
    {
      return;
    }

    if (_vm.FollowLink(link) is { } page)
    {
      _continuousView.ScrollToPage(page);
    }
  }

  // Browse-mode drag on the page itself selects text between the press and the
  // pointer. False only when another tool is active.
  private bool BrowseTextDragUpdate(double offsetX, double offsetY)
  {
    if (_vm.Tool != ViewerTool.None)
    {
      return false;
    }

    if (_browseDrag == BrowseDrag.MaybeDeselect)
    {
      // The box is 4 pixels on each axis. Inside it the drag is swallowed and may still become a
      // deselecting click.
      if (Math.Abs(offsetX) < 4 && Math.Abs(offsetY) < 4)
      {
        return true;
      }

      // Past the tolerance the drag selects text and drops the selected overlay.
      _browseDrag = BrowseDrag.SelectText;
      _vm.SelectOverlay(null);
    }

    var (w, h) = PageSizeFor(_gesturePage);
    if (w <= 0 || h <= 0)
    {
      return true;
    }

    var anchor = _vm.PageUserPoint(_gesturePage, _dragStartX / w, _dragStartY / h);
    var focus = _vm.PageUserPoint(
      _gesturePage, (_dragStartX + offsetX) / w, (_dragStartY + offsetY) / h
    );
    // Two screen pixels, in page points.
    var page = _vm.PageSizePoints(_gesturePage).Width;
    // Screen pixels per page point. Example: 800 px shown for a 400 pt page gives 2, so the
    // 2-pixel slop is 1 pt. A page width of 0 falls back to 1 pixel per point.
    var unit = page > 0 ? w / page : 1;
    _vm.SelectPageText(_gesturePage, anchor, focus, 2 / unit);
    RepaintPage(_gesturePage);
    return true;
  }

  // The browse-mode text selection's boxes on a page.
  private void DrawPageTextSelection(int pageIndex, SKCanvas canvas, int w, int h)
  {
    var boxes = _vm.PageTextSelectionBoxes(pageIndex);
    if (boxes.Count == 0)
    {
      return;
    }

    using var paint = new SKPaint
    {
      Color = TextSelectionColor,
      Style = SKPaintStyle.Fill,
      IsAntialias = true,
    };

    foreach (var b in boxes)
    {
      canvas.DrawRect(
        (float)(b.X * w), (float)(b.Y * h), (float)(b.Width * w), (float)(b.Height * h), paint
      );
    }
  }
}
