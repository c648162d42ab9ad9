/*
 * Draws the in-place text editor for a form field and routes pointer and key input on form fields
 * in a page view. Presses pass through FieldPressEarly or FieldPressUnderSelect to handlers for
 * the selected field's chrome, detected fields and authored fields. Each handler either starts a
 * field drag, removes a field or opens a text editor through the view model. A drag lives in
 * _fieldDrag: BeginFieldDrag creates it, FieldDragUpdate builds a preview, and EndFieldDrag
 * commits or drops it, unpins the page and stops the watchdog. Key handling turns GDK keyvals into
 * field commands or typed text, and the cursor and context menu reuse the same hit tests.
 */
using System;
using System.Linq;
using Galvorix.Core;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

internal sealed partial class PlacedTextView
{
    /// <summary>
    /// Paints in layers, each on top of the last: selection wash, text, preedit underline, ghost
    /// completion, then caret. All of it is clipped to the layout's Clip rect, and the Save/Restore
    /// pair in try/finally keeps that clip from leaking into later drawing even if a draw call
    /// throws.
    /// </summary>
    private void DrawFieldEditorText(SKCanvas canvas, PlacedTextPainter.PageMap map, PlacedTextEditor ed)
    {
        PlacedTextEditor.FieldTarget target = ed.Field;
        var layout = ed.FieldLayout();
        TextFont font = layout.Font;
        var ink = PlacedTextPainter.ToSk(target.Format.Ink);
        // Both metrics are rounded up. The code uses baseline + ascent as a line's top and
        // baseline - descent as its bottom, so descent is a distance below the baseline in page
        // units, where y grows upward.
        double ascent = TextFont.Ceil(font.Ascender);
        double descent = TextFont.Ceil(-font.Descender);

        canvas.Save();
        try
        {
            canvas.ClipRect(map.ToPx(layout.Clip));
            // The wash is skipped while a preedit string is shown, so during composition the
            // underline is the only highlight.
            if (ed.HasSelection && ed.Preedit.Length == 0)
            {
                using var wash = new SKPath();
                // SelectionSpans gives one span per laid-out line. Every rect is added to one path
                // and drawn with a single paint call.
                foreach ((int index, double start, double end) in
                    layout.SelectionSpans(ed.SelStart, ed.SelEnd))
                {
                    double baseline = layout.Baseline(index);
                    (double x0, double y0) = map.ToPx(start, baseline + ascent);
                    (double x1, double y1) = map.ToPx(end, baseline - descent);
                    // The width is floored at one pixel, so a span whose start and end coincide
                    // still shows a visible sliver.
                    wash.AddRect(SKRect.Create((float)x0, (float)y0,
                        (float)Math.Max(1, x1 - x0), (float)(y1 - y0)));
                }
                using var washPaint = new SKPaint { Color = SelectionWash, IsAntialias = true };
                canvas.DrawPath(wash, washPaint);
            }

            // Text is drawn at full alpha (255); the ghost suffix below reuses DrawWords at 115 to
            // look faded.
            foreach (FieldLine line in layout.Lines)
                DrawWords(canvas, map, font, line.Text, line.X, line.Baseline, ink, 255);

            if (ed.Preedit.Length > 0)
            {
                (int start, int end) = ed.PreeditRange;
                using var under = new SKPaint
                {
                    Color = ink, StrokeWidth = 1, IsAntialias = true, Style = SKPaintStyle.Stroke,
                };
                foreach ((int index, double from, double to) in layout.SelectionSpans(start, end))
                {
                    double baseline = layout.Baseline(index);
                    (double x0, double y0) = map.ToPx(from, baseline - Math.Max(1, descent * 0.5));
                    double x1 = map.ToPx(to, baseline).Item1;
                    canvas.DrawLine((float)x0, (float)y0, (float)x1, (float)y0, under);
                }
            }

            string? ghost = ed.GhostSuffix();
            if (ghost is not null)
            {
                (int index, double x) = layout.Caret(ed.DisplayCaret);
                // The room runs from the caret to 3 units inside the box's right edge. With MaxX
                // 200 and caret x 150, room is 47, and Visible trims the ghost text to fit that
                // width.
                double room = target.Box.MaxX - 3 - x;
                string shown = TextBoxGhost.Visible(ghost, font.Width, room).Item1;
                if (shown.Length > 0)
                    DrawWords(canvas, map, font, shown, x, layout.Baseline(index), ink, 115);
            }
            // The caret is drawn only in the blink-on phase and only without a selection.
            if (_caretOn && !ed.HasSelection)
            {
                (int index, double x) = layout.Caret(ed.DisplayCaret);
                double baseline = layout.Baseline(index);
                (double topX, double top) = map.ToPx(x, baseline + ascent);
                double bottom = map.ToPx(x, baseline - descent).Item2;
                using var line = new SKPaint { Color = Ink, StrokeWidth = 1.5f, IsAntialias = true };
                // Rounding x and adding 0.5 puts the line on a pixel centre, so it stays sharp
                // instead of blurring across two columns.
                float px = (float)(Math.Round(topX) + 0.5);
                canvas.DrawLine(px, (float)top, px, (float)bottom, line);
            }
        }
        finally
        {
            canvas.Restore();
        }
    }
    /// <summary>
    /// Returns false when the press is on another page or outside the field box, so the caller can
    /// handle it instead. _im.Reset drops any pending composition before the caret moves. The text
    /// index is found with a fresh FieldEditorLayout over the current text.
    /// </summary>
    private bool FieldEditorPress(PlacedTextEditor ed, int pageIndex, double px, double py, int nPress, bool shift)
    {
        PlacedTextEditor.FieldTarget target = ed.Field;
        if (target.PageIndex != pageIndex || MapFor(pageIndex) is not { } map)
            return false;
        (double x, double y) = map.ToPage(px, py);
        if (!target.Box.Contains(x, y))
            return false;
        _im.Reset();
        int index = new FieldEditorLayout(target.Box, target.Format, ed.Text,
            PdfViewerViewModel.PlacedTextCatalog).IndexAt(x, y);
        // A double press selects a word. A single press sets the caret, extending the selection
        // when shift is held, and starts a SelectWords drag. With shift the drag is anchored at
        // the existing anchor; without shift it is anchored at the pressed index.
        if (nPress >= 2)
        {
            ed.SelectWordAt(index);
        }
        else
        {
            ed.SetCaret(index, shift);
            BeginDrag(new PtDrag { Kind = DragKind.SelectWords, Page = pageIndex,
                StartX = px, StartY = py, WordAnchor = shift ? ed.Anchor : index });
        }
        FocusEditor();
        return true;
    }
    /// <summary>
    /// Tries the handlers in order and stops at the first that takes the press. The selected
    /// field's chrome comes first. Detected and authored fields are tried only under the AddText
    /// tool. Any other widget under the point gets a status hint, and the press is consumed so it
    /// is not used to place new text.
    /// </summary>
    private bool FieldPressEarly(int pageIndex, PlacedTextPainter.PageMap map,
        double px, double py, int nPress)
    {
        if (!_vm.IsFieldEditablePage(pageIndex))
            return false;
        if (SelectedFieldPress(pageIndex, map, px, py, nPress))
            return true;
        if (_vm.Tool != ViewerTool.AddText)
            return false;
        if (DetectedFieldPress(pageIndex, map, px, py, nPress))
            return true;
        if (AuthorFieldPress(pageIndex, map, px, py))
            return true;
        (double x, double y) = map.ToPage(px, py);
        if (_vm.FieldStackFor(pageIndex).AnyWidgetAt(x, y))
        {
            _vm.ShowPlacedTextStatus("Use More > Fill form to change this field.");
            return true;
        }
        return false;
    }
    /// <summary>
    /// Entry point for presses that the select tool does not consume. It skips the selected-chrome
    /// step and the widget hint that FieldPressEarly has.
    /// </summary>
    public bool FieldPressUnderSelect(int pageIndex, double px, double py, int nPress)
    {
        if (!_vm.HasDocument || _vm.IsBusy || _vm.IsFindOpen
            || !_vm.IsFieldEditablePage(pageIndex)
            || MapFor(pageIndex) is not { } map)
        {
            return false;
        }
        if (DetectedFieldPress(pageIndex, map, px, py, nPress))
            return true;
        return AuthorFieldPress(pageIndex, map, px, py);
    }
    private bool SelectedFieldPress(int pageIndex, PlacedTextPainter.PageMap map,
        double px, double py, int nPress)
    {
        if (FieldChromeFor(pageIndex) is not (var chrome, var clip) || _vm.SelectedDetectedField is not { } field)
            return false;
        // py is negated for FieldReview.Hit, as in every call in this file.
        FieldHit? hit = FieldReview.Hit(px, -py, chrome, clip);
        // onAField is false because this press is tested against chrome, not against a field body.
        // A null press means the chrome does not want the press.
        if (FieldReview.Press(nPress, hit, onAField: false) is not { } press)
            return false;
        return PerformFieldPress(press, field, pageIndex, map, px, py);
    }
    private bool DetectedFieldPress(int pageIndex, PlacedTextPainter.PageMap map,
        double px, double py, int nPress)
    {
        if (!_vm.CanDetectFields)
            return false;
        (double x, double y) = map.ToPage(px, py);
        FieldStack stack = _vm.FieldStackFor(pageIndex);
        if (stack.DetectedFieldAt(x, y) is not { } field)
            return false;
        if (FieldReview.Press(nPress, hit: null, onAField: true) is not { } press)
            return false;
        return PerformFieldPress(press, field, pageIndex, map, px, py);
    }
    private bool AuthorFieldPress(int pageIndex, PlacedTextPainter.PageMap map,
        double px, double py)
    {
        (double x, double y) = map.ToPage(px, py);
        StackedWidget? widget = _vm.FieldStackFor(pageIndex).FillableAt(x, y);
        // && binds tighter than ||. Detected widgets are left to DetectedFieldPress while
        // detection is available; otherwise they are edited like authored fields.
        if (widget is null || widget.IsDetected && _vm.CanDetectFields)
            return false;
        if (!_vm.BeginEditingField(widget, (x, y)))
            return false;
        FocusEditor();
        return true;
    }
    private bool PerformFieldPress(FieldPress press, DetectedField field, int pageIndex,
        PlacedTextPainter.PageMap map, double px, double py)
    {
        // Every arm but default returns true, so Delete still consumes the press when removal
        // fails (it rings the bell). Type also consumes it even when no matching widget exists or
        // editing cannot begin.
        switch (press)
        {
            case FieldPress.Select:
                _vm.SelectDetectedField(field);
                BeginFieldDrag(FieldDragKind.Move, field, pageIndex, px, py);
                return true;
            case FieldPress.Move:
                BeginFieldDrag(FieldDragKind.Move, field, pageIndex, px, py);
                return true;
            case FieldPress.StretchStart:
                BeginFieldDrag(FieldDragKind.StretchStart, field, pageIndex, px, py);
                return true;
            case FieldPress.StretchEnd:
                BeginFieldDrag(FieldDragKind.StretchEnd, field, pageIndex, px, py);
                return true;
            case FieldPress.Delete:
                if (!_vm.RemoveDetectedField(field.Id))
                    Bell();
                return true;
            case FieldPress.Type:
                (double x, double y) = map.ToPage(px, py);
                // The widget is matched by detected-field Id, not by position, so it stays correct
                // after the field has been moved.
                StackedWidget? widget = _vm.FieldStackFor(pageIndex).Widgets
                    .FirstOrDefault(w => w.DetectedField?.Id == field.Id);
                if (widget is not null && _vm.BeginEditingField(widget, (x, y)))
                    FocusEditor();
                return true;
            default:
                return false;
        }
    }
    /// <summary>
    /// Returns false only when not reviewing or when find is open; every other press is consumed. A
    /// press off an editable page clears the selection. Chrome is hit-tested without a delete
    /// badge, so only the ends and body of the selected field start drags here.
    /// </summary>
    public bool ReviewPress(int pageIndex, double px, double py)
    {
        if (!_vm.IsReviewingFields || _vm.IsFindOpen)
            return false;
        if (!_vm.IsFieldEditablePage(pageIndex) || MapFor(pageIndex) is not { } map)
        {
            _vm.SelectDetectedField(null);
            return true;
        }
        if (FieldChromeFor(pageIndex) is (var chrome, _) && _vm.SelectedDetectedField is { } selected)
        {
            FieldHit? hit = FieldReview.Hit(px, -py, chrome, deleteBadge: null);
            switch (hit)
            {
                case FieldHit.Start:
                    BeginFieldDrag(FieldDragKind.StretchStart, selected, pageIndex, px, py);
                    return true;
                case FieldHit.End:
                    BeginFieldDrag(FieldDragKind.StretchEnd, selected, pageIndex, px, py);
                    return true;
                case FieldHit.Body:
                    BeginFieldDrag(FieldDragKind.Move, selected, pageIndex, px, py);
                    return true;
            }
        }
        (double x, double y) = map.ToPage(px, py);
        // A detected field under the point becomes selected and starts a move drag; a press on
        // empty space clears the selection.
        if (_vm.CanDetectFields && _vm.FieldStackFor(pageIndex).DetectedFieldAt(x, y) is { } field)
        {
            _vm.SelectDetectedField(field);
            BeginFieldDrag(FieldDragKind.Move, field, pageIndex, px, py);
        }
        else _vm.SelectDetectedField(null);
        return true;
    }
    /// <summary>
    /// Before keeps the field as it was at press time, and previews are always computed from it.
    /// The page is pinned for the drag's duration, and EndFieldDrag restores the pin from
    /// WantsPinned.
    /// </summary>
    private void BeginFieldDrag(FieldDragKind kind, DetectedField field, int pageIndex,
        double px, double py)
    {
        _fieldDrag = new FieldDrag { Kind = kind, Page = pageIndex, StartX = px, StartY = py,
            Before = field, LastX = px, LastY = py };
        _column.PinPage(pageIndex, pinned: true);
        _watchdog.Start();
    }
    /// <summary>
    /// Offsets are in pixels from the press point. They are divided by the scale, rounded to two
    /// decimals, and y is negated for page space. At scale 2 an offset of (10, -6) gives dx 5, dy
    /// 3. Returns true even when the page has no map, so the drag stays alive.
    /// </summary>
    private bool FieldDragUpdate(double offsetX, double offsetY)
    {
        FieldDrag drag = _fieldDrag!;
        double x = drag.StartX + offsetX;
        double y = drag.StartY + offsetY;
        drag.LastX = x;
        drag.LastY = y;
        drag.LastInput = DateTime.UtcNow;
        if (MapFor(drag.Page) is not { } map)
            return true;
        double dx = Math.Round(offsetX / map.Scale, 2);
        double dy = Math.Round(-offsetY / map.Scale, 2);
        if (!drag.Moved)
        {
            // A move must first pass the FieldReview.IsDrag threshold, so a plain click does not
            // nudge the field. Stretches start at once, and once Moved is set it stays set.
            if (drag.Kind == FieldDragKind.Move && !FieldReview.IsDrag(dx, dy))
                return true;
            drag.Moved = true;
        }
        RectD page = _vm.FieldPageBox(drag.Page);
        drag.Preview = drag.Kind switch
        {
            FieldDragKind.Move => FieldReview.Moved(drag.Before.Rect, dx, dy, page),
            FieldDragKind.StretchStart =>
                FieldReview.Resized(drag.Before.Rect, FieldEnd.Start,
                    Math.Round(map.ToPage(x, y).Item1, 2), page),
            _ => FieldReview.Resized(drag.Before.Rect, FieldEnd.End,
                    Math.Round(map.ToPage(x, y).Item1, 2), page),
        };
        Repaint(drag.Page);
        return true;
    }
    private void EndFieldDrag(bool cancel)
    {
        FieldDrag? drag = _fieldDrag;
        if (drag is null)
            return;
        // _fieldDrag is cleared first, so a second call returns at the null check.
        _fieldDrag = null;
        _watchdog.Stop();
        _column.PinPage(drag.Page, WantsPinned(drag.Page));
        // Only an uncancelled drag that moved and produced a preview is committed, as a
        // before/after pair.
        if (!cancel && drag.Moved && drag.Preview is { } after)
            _vm.FinishFieldDrag(drag.Before, after);
        Repaint(drag.Page);
    }
    private bool FieldViewKey(uint keyval, ModifierType state)
    {
        // 0xff1b is the keyval CommandKey maps to Escape. Here it stops detection before any other
        // key handling.
        if (_vm.IsDetectingFields && keyval == 0xff1b)
        {
            _vm.StopDetectingFields();
            return true;
        }
        bool ctrl = state.HasFlag(ModifierType.ControlMask);
        FieldCommandKey? command = CommandKey(keyval, ctrl);
        // While reviewing, only command keys count, and the action depends on whether a field is
        // selected.
        if (_vm.IsReviewingFields)
        {
            if (command is not { } key)
                return false;
            DetectedField? selected = _vm.SelectedDetectedField;
            switch (FieldReview.ReviewKeyAction(key, selected is not null))
            {
                case FieldKeyAction.RemoveSelected:
                    if (!_vm.RemoveDetectedField(selected!.Id))
                        Bell();
                    return true;
                case FieldKeyAction.Beep:
                    Bell();
                    return true;
                case FieldKeyAction.EndReview:
                    _vm.EndFieldReview();
                    return true;
                case FieldKeyAction.Swallow:
                    return true;
                default:
                    return false;
            }
        }
        DetectedField? field = _vm.SelectedDetectedField;
        // Outside review, keys act only on a selected field whose page is editable.
        if (field is null || !_vm.IsFieldEditablePage(field.PageIndex))
            return false;
        if (command is { } pressed)
        {
            if (pressed == FieldCommandKey.Escape)
            {
                _vm.SelectDetectedField(null);
                return true;
            }
            switch (FieldReview.SelectedFieldKeyAction(pressed))
            {
                case FieldKeyAction.RemoveSelected:
                    if (!_vm.RemoveDetectedField(field.Id))
                        Bell();
                    return true;
                case FieldKeyAction.Swallow:
                    return true;
                default:
                    return false;
            }
        }
        // A key that FieldReview.StartsTyping accepts opens the field's widget for editing. Its
        // text then becomes the first inserted text, so typing replaces the need to click first.
        FieldKeyPress press = KeyPress(keyval, state);
        if (!FieldReview.StartsTyping(press))
            return false;
        StackedWidget? widget = _vm.FieldStackFor(field.PageIndex).Widgets
            .FirstOrDefault(w => w.DetectedField?.Id == field.Id);
        if (widget is null || !_vm.BeginEditingField(widget) || _vm.Editor is not { } editor)
            return false;
        editor.InsertText(press.Text!);
        FocusEditor();
        return true;
    }
    /// <summary>
    /// Returns null for every other key, so callers can tell command keys from typing. The ctrl
    /// flag affects only the Paste arm.
    /// </summary>
    private static FieldCommandKey? CommandKey(uint keyval, bool ctrl)
        => keyval switch
        {
            0xffff or 0xff9f => FieldCommandKey.Delete, // Delete, KP_Delete
            0xff08 => FieldCommandKey.Backspace,
            0xff1b => FieldCommandKey.Escape, // Escape
            0xff09 or 0xff89 => FieldCommandKey.Tab, // Tab, KP_Tab
            0xfe20 => FieldCommandKey.BackTab, // ISO_Left_Tab
            _ when ctrl && keyval is 0x76 or 0x56 => FieldCommandKey.Paste,
            _ => null,
        };
    /// <summary>
    /// Builds the key description that FieldReview.StartsTyping judges. AltGr is always reported as
    /// false.
    /// </summary>
    private static FieldKeyPress KeyPress(uint keyval, ModifierType state)
    {
        // Dead keys compose with the next key and type nothing themselves.
        uint code = 0xfe50 <= keyval && keyval <= 0xfe9f ? 0 : Gdk.Functions.KeyvalToUnicode(keyval);
        // Text is produced only for valid Unicode scalar values: above zero, at most 0x10ffff, and
        // outside the surrogate range. char.ConvertFromUtf32 throws for any other value.
        string? text = code is > 0 and <= 0x10ffff and not (>= 0xd800 and <= 0xdfff)
            ? char.ConvertFromUtf32((int)code)
            : null;
        bool functional = keyval is (>= 0xffbe and <= 0xffe0) // F1 to F35
            or 0xfe34 or 0xff0b or 0xff0d // ISO_Enter, Clear, Return
            or (>= 0xff50 and <= 0xff57) // Home, arrows, Page_Up, Page_Down, End
            or 0xff63 or 0xff6a or 0xff8d; // Insert, Help, KP_Enter
        return new()
        {
            Text = text,
            Control = state.HasFlag(ModifierType.ControlMask),
            Command = state.HasFlag(ModifierType.MetaMask) || state.HasFlag(ModifierType.SuperMask),
            Alt = state.HasFlag(ModifierType.AltMask),
            Shift = state.HasFlag(ModifierType.ShiftMask),
            AltGr = false,
            FunctionKey = functional,
        };
    }
    private void Bell()
    {
        // The input context owns key events while it can preedit; its canvas is the natural
        // widget. Fall back to the live page canvas rather than trusting a cached pointer.
        try
        {
            // _imCanvas wins when set. Otherwise the current page's widget is used, but only if it
            // is a SkiaCanvas. Any exception is swallowed, so a failed bell never breaks key or
            // press handling.
            if ((_imCanvas ?? _column.PageWidget(_vm.PageIndex) as SkiaCanvas) is { } widget)
                widget.ErrorBell();
        }
        catch
        {
        }
    }
    /// <summary>
    /// Checks in priority order: an active drag, the open editor's box, the selected field's
    /// chrome, detected fields, then authored fillable fields outside review. Returns null when
    /// none apply.
    /// </summary>
    private string? FieldCursor(int pageIndex, double px, double py)
    {
        if (_fieldDrag is { } drag)
            return drag.Kind == FieldDragKind.Move ? "grabbing" : "ew-resize";
        if (!_vm.IsFieldEditablePage(pageIndex) || MapFor(pageIndex) is not { } map)
            return null;
        (double x, double y) = map.ToPage(px, py);
        // The editor box counts only when the editor's field is on this page.
        RectD? box = _vm.Editor?.Field is { PageIndex: var p } field && p == pageIndex ? field.Box : null;
        if (box?.Contains(x, y) == true)
            return "text";
        if (FieldChromeFor(pageIndex) is (var chrome, var clip))
        {
            switch (FieldReview.Hit(px, -py, chrome, clip))
            {
                case FieldHit.Start or FieldHit.End:
                    return "ew-resize";
                case FieldHit.Delete:
                    return "pointer";
                case FieldHit.Body:
                    return "grab";
            }
        }
        FieldStack stack = _vm.FieldStackFor(pageIndex);
        if (_vm.CanDetectFields && stack.DetectedFieldAt(x, y) is not null)
            return "pointer";
        // The pattern matches only a non-null widget whose IsDetected is false.
        if (!_vm.IsReviewingFields && stack.FillableAt(x, y) is { IsDetected: false })
            return "text";
        return null;
    }
    /// <summary>
    /// Returns false unless the press is inside the open editor's box on this page, so the caller
    /// can show a different menu.
    /// </summary>
    private bool TypedFieldContextMenu(int pageIndex, double px, double py, Widget canvas)
    {
        if (!_vm.IsFieldEditablePage(pageIndex) || MapFor(pageIndex) is not { } map)
            return false;
        (double x, double y) = map.ToPage(px, py);
        if (_vm.Editor is { Field: { PageIndex: var p } target } ed && p == pageIndex
            && target.Box.Contains(x, y))
        {
            var menu = NewMenu(canvas, px, py, pageIndex);
            var box = (Box)menu.GetChild()!;
            // Cut copies the selection and then inserts an empty string, which removes the
            // selected text. Cut and Copy are enabled only with a selection.
            MenuItem(menu, box, "Cut", () =>
            {
                if (ed.HasSelection)
                {
                    CopyPlainText(ed.SelectedText);
                    ed.InsertText("");
                }
            }, ed.HasSelection);
            MenuItem(menu, box, "Copy", () =>
            {
                if (ed.HasSelection) CopyPlainText(ed.SelectedText);
            }, ed.HasSelection);
            MenuItem(menu, box, "Paste", PastePlainTextIntoBox, ClipboardMayHaveText());
            MenuItem(menu, box, "Select All", ed.SelectAll, true);
            // Field items are added only when the edited text came from a detected field that
            // still exists in the view model's list and detection is available.
            if (target.DetectedFieldId is { } detectedId && _vm.CanDetectFields
                && DetectedFieldEdits.Find(_vm.DetectedFields, detectedId) is { } detected)
            {
                box.Append(Separator.New(Orientation.Horizontal));
                AddFieldItems(menu, box, detected);
            }
            menu.Popup();
            return true;
        }
        return false;
    }
}
