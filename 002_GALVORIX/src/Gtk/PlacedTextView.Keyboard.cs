using System.Runtime.InteropServices;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gdk;
using GLib;
using Gtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

/// <summary>
/// The text <i>engine</i> of the Gtk viewer: editing and typesetting placed
/// text on the pages of the live <see cref="GalvorixContinuousView"/>, which it
/// asks for a page's widget (<see cref="GalvorixContinuousView.PageWidget"/>)
/// when it needs one. The view scrolls, lays out and renders the pages; this
/// class owns only the text editing on top of them.
/// </summary>
internal sealed partial class PlacedTextView
{
    private static readonly SKColor Accent = new SKColor(255, 214, 10);
    private static readonly SKColor Keyline = new SKColor(0x17, 0x17, 0x17, 0x59);
    private static readonly SKColor Ink = new SKColor(0x17, 0x17, 0x17);
    private static readonly SKColor SelectionWash = new SKColor(0x4A, 0x90, 0xE2, 0x66);

    // Fields are OUTLINE only — the drawn image stays readable as the document's
    // largest text while the frame still says where an answer goes. The colours
    // are the viewer's one tokenised vocabulary (FieldLook) shared with every
    // other host; this conversion is the host's only job.
    private static readonly SKColor FieldStroke = Sk(FieldLook.OutlinedStroke);
    private static readonly SKColor FieldFill = Sk(FieldLook.OutlinedFill);
    private static readonly SKColor FieldTint = Sk(FieldLook.ScreenTint);

    /// <summary>The cursor for a pointer position, by the same rules a
    /// press would obey (so motion and press never disagree).</summary>
    private string? CursorFor(int pageIndex, double px, double py, double shownX, double shownY)
    {
        // During a drag the cursor is fixed by the drag kind, so hovering over other frames cannot
        // flicker it mid-gesture.
        if (_drag is not null)
        {
            return _drag.Kind == DragKind.SelectWords ? "text" : "grabbing";
        }
        // A shape under the pointer wins over every text rule below.
        if (ShapeCursorProvider?.Invoke(pageIndex, shownX, shownY) is { } p) return p;

        // A visible form field: resize cursors on its edges and corners, grab
        // elsewhere inside it. They beat placed-text and the editor frame — a
        // field owns its own frame while you move it.
        if (FieldCursor(pageIndex, px, py) is { } fieldCursor) return fieldCursor;

        // A field being typed into owns the page: no placed-text cursor.
        if (_vm.Editor is { IsField: true }) return null;

        if (!_vm.CanEditPlacedTextOn(pageIndex)) return null;
        PlacedTextPainter.PageMap? m = MapFor(pageIndex);
        if (m is not { } map) return null;

        // The live edit frame: handles, wrap margin and the bottom baseline
        // all belong to the editor while it owns the page, so they must win
        // the cursor over any visible placed-text frame.
        if (_vm.Editor is { } ed && ed.PageIndex == pageIndex)
        {
            TextFrameGeometry g = EditorGeometry(pageIndex, map, ed, ed.Layout(), out _, out _);
            // Page y grows upward while the pointer's grows downward, so frame tests use -py.
            if (g.Hit(px, -py) is { } hit) return CursorName(hit);
            if (g.TypingArea.Contains(px, -py)) return "text";
        }
        else if (_vm.SelectedPlacedText is { } owned && owned.PageIndex == pageIndex)
        {
            TextFrameGeometry g = SelectionGeometry(pageIndex, map, owned);
            if (g.Hit(px, -py) is { } hit) return CursorName(hit);
            if (g.FrameRect.Contains(px, -py)) return "grab";
        }

        var (bx, by) = map.ToPage(px, py);
        // The hit slop is 3 screen pixels turned into page units: at scale 2 it is 1.5 units, so
        // the tolerance looks the same at every zoom.
        if (_vm.PlacedTextAtOrFraming(pageIndex, bx, by, 3.0 / map.Scale) is not null)
            return "grab";
        return _vm.Tool == ViewerTool.AddText ? "text" : null;
    }

    /// <summary>The GTK named cursor for a frame handle.</summary>
    private static string CursorName(FrameHit hit) => hit switch
    {
        FrameHit.LineGrip => "ns-resize",
        FrameHit.WidthStart or FrameHit.WidthEnd or FrameHit.LaneStart or FrameHit.LaneEnd => "ew-resize",
        FrameHit.Corner => "crosshair",
        // Return / Tab ghosts read as buttons, × is a button; the rest are
        // grips or frame body.
        FrameHit.ReturnBadge or FrameHit.Star or FrameHit.Delete => "pointer",
        _ => "grab",
    };

    private void FocusEditor()
    {
        PlacedTextEditor? ed = _vm.Editor;
        if (ed is null) return;
        // Only one page is pinned at a time; the old pin is released before the editor's page is
        // pinned, so the view keeps the page being typed on.
        if (_pinnedPage != ed.PageIndex)
        {
            if (_pinnedPage >= 0) _column.PinPage(_pinnedPage, false);
            _pinnedPage = ed.PageIndex;
            _column.PinPage(_pinnedPage, true);
        }
        // The edit surface is the page's own canvas; the IM context rebinds
        // its client to it and the canvas grabs focus.
        if (_column.PageWidget(ed.PageIndex) is SkiaCanvas canvas)
        {
            // Rebinding the IM client only when the canvas or page changed avoids resetting a
            // composition on every refocus.
            if (_imCanvas != canvas || _imPage != ed.PageIndex)
            {
                _imCanvas = canvas;
                _imPage = ed.PageIndex;
                _im.SetClientWidget(canvas);
            }

            // FocusIn is required or Enter while holding a preedit never
            // commits.
            if (!canvas.HasFocus)
                canvas.GrabFocus();
            _im.FocusIn();
            UpdateImCursor();
        }

        // The caret is shown immediately and the blink restarts, so it never appears mid-blink-off
        // after focus moves.
        _caretOn = true;
        _caretTimer.Start();
    }

    private void OnEditorChanged()
    {
        if (_vm.Editor is { } ed)
        {
            FocusEditor();
            Repaint(ed.PageIndex);
        }
        else
        {
            _caretTimer.Stop();
            // The IM may already be torn down when the editor closes; failures here must not stop
            // the unpin and repaint below.
            try
            {
                _im.Reset();
                _im.FocusOut();
            }
            catch { }

            // A drag still holds the page, so the pin is left for the drag to release.
            if (_pinnedPage >= 0 && _drag is null) _column.PinPage(_pinnedPage, false);
            _pinnedPage = -1;
            RepaintAll();
        }

        RefreshStyleBar();
    }

    /// <summary>
    /// Adopt a page drawing area the viewer just built. The slot arrives fully
    /// made — size, paint callback, fit — so this only layers the engine's input
    /// handling on top; it never sizes or paints anything itself.
    /// </summary>
    public void AttachToSlot(SkiaCanvas canvas, int pageIndex)
    {
        canvas.Focusable = true;
        // Automatic focus on click would move focus before the press handler decides whether this
        // press opens an editor.
        canvas.FocusOnClick = false; // the press handler grabs focus itself
        // Keys go through the IM context first; what it does not consume
        // reaches the editor.
        var keys = EventControllerKey.New();
        keys.SetImContext(_im);
        keys.OnKeyPressed += (_, a) => EditorKey(pageIndex, a.Keyval, a.State);
        canvas.AddController(keys);

        var focus = EventControllerFocus.New();
        focus.OnEnter += (_, _) =>
        {
            // Only claim IM when this page is the editor's page — focus
            // flap from whatever else is on screen must not steal it.
            if (_vm.Editor is { } ed && ed.PageIndex == pageIndex)
            {
                if (_imCanvas != canvas)
                {
                    _imCanvas = canvas;
                    _imPage = pageIndex;
                    _im.SetClientWidget(canvas);
                }
                _im.FocusIn();
            }
        };
        focus.OnLeave += (_, _) =>
        {
            // Only the canvas the IM is bound to may take it out of focus; a neighbouring page
            // losing focus must not end a composition.
            if (_imCanvas == canvas) _im.FocusOut();
        };
        canvas.AddController(focus);

        // Smart cursor: track the pointer page-relative so a press against an
        // existing block grabs rather than opening a fresh one.
        var motion = EventControllerMotion.New();
        motion.OnMotion += (_, a) => Motion(pageIndex, a.X, a.Y, canvas);
        canvas.AddController(motion);

        // Right-click: a menu over the live run (Edit…, Delete) or, failing a
        // run, the verbs a blank point supports.
        var context = GestureClick.New();
        context.SetButton(3);
        context.OnPressed += (_, a) =>
        {
            if (ContextMenu(pageIndex, a.X, a.Y, canvas))
                context.SetState(EventSequenceState.Claimed);
        };
        canvas.AddController(context);

        // A slot rebuilt under a live editor gets focus back once the current dispatch finishes,
        // after the widget is realised.
        if (_vm.Editor is { } button && button.PageIndex == pageIndex)
            UiDispatcher.Post(FocusEditor);
    }

    private void OnImCommit(string text)
    {
        // An empty commit is ignored so it cannot clear the preedit with nothing to replace it.
        if (_vm.Editor is not { } ed || string.IsNullOrEmpty(text)) return;
        // The preedit is cleared before inserting, so the committed text replaces the composition
        // instead of sitting beside it.
        ed.SetPreedit("", 0);
        ed.InsertText(text);
    }

    private void OnPreeditChanged()
    {
        if (_vm.Editor is not { } ed) return;
        // Ground truth from the IM itself; our PreeditChangedArgs wrapper
        // silently drops the string + cursor.
        var (text, cursor) = ReadPreedit();
        ed.SetPreedit(text, cursor);
    }

    private (string text, int cursor) ReadPreedit()
    {
        try
        {
            gtk_im_context_get_preedit_string(
                _im.Handle.DangerousGetHandle(),
                out IntPtr strPtr, out IntPtr attrs, out int cursorPos);
            // The preedit string and attribute list are owned by the caller; both are freed here
            // on every path that received them, or each call leaks.
            string text = strPtr == IntPtr.Zero
                ? ""
                : Marshal.PtrToStringUTF8(strPtr) ?? "";
            if (strPtr != IntPtr.Zero) g_free(strPtr);
            if (attrs != IntPtr.Zero) pango_attr_list_unref(attrs);
            // GTK reports the preedit cursor in characters, not UTF-16 units; walking code points
            // from the start turns it into a string index, so a surrogate pair before the cursor
            // counts once. A negative position is clamped to 0.
            return (text, MoveByCodePoints(text, 0, Math.Max(0, cursorPos)));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return ("", 0);
        }
    }

    private bool OnRetrieveSurrounding()
    {
        if (_vm.Editor is not { } ed) return false;
        string text = ed.Text;
        int origin = ed.Caret;
        // Current paragraph, line-bounded: the IM gets context around the
        // caret, never document-scale text.
        int lineStart = text.LastIndexOf('\n', Math.Max(0, origin - 1));
        lineStart = lineStart < 0 ? 0 : lineStart + 1;
        // Guards the case where the caret sits just after a newline and the search lands on it,
        // which would put the line start past the caret.
        if (lineStart > origin) lineStart = origin;
        int lineEnd = text.IndexOf('\n', origin);
        if (lineEnd < 0) lineEnd = text.Length;
        string surrounding = text[lineStart..lineEnd];
        // The IM wants byte offsets into UTF-8, not UTF-16 indexes. For "é|x" the cursor is at
        // char 1 but byte 2.
        int cursorBytes = System.Text.Encoding.UTF8.GetByteCount(
            text[lineStart..origin]);
        _im.SetSurrounding(surrounding,
            System.Text.Encoding.UTF8.GetByteCount(surrounding), cursorBytes);
        return true;
    }

    private bool OnDeleteSurrounding(int offset, int nChars)
    {
        if (_vm.Editor is not { } ed) return false;
        int origin = ed.Caret;
        // GTK gives offset and count in characters, which may be negative relative to the caret.
        // Both ends are walked by code points so a surrogate pair is never split.
        int start = MoveByCodePoints(ed.Text, origin, offset);
        int end = MoveByCodePoints(ed.Text, start, nChars);
        // A zero or backwards span deletes nothing and reports the request as not handled.
        if (end <= start) return false;
        // Deleting goes through select-then-insert-empty, so it takes the editor's normal edit
        // path rather than a separate delete.
        ed.Select(start, end);
        ed.InsertText("");
        return true;
    }

    private static int MoveByCodePoints(string s, int index, int count)
    {
        // An out-of-range start is clamped first, so a stale index from the IM can never index
        // past the text.
        int i = Math.Clamp(index, 0, s.Length);
        while (count > 0 && i < s.Length)
        {
            // A high surrogate steps two units only when its partner exists; a lone one at the end
            // steps one, so the loop always makes progress.
            i += char.IsHighSurrogate(s[i]) && i + 1 < s.Length ? 2 : 1;
            count--;
        }
        while (count < 0 && i > 0)
        {
            // Steps back over a whole pair only when both halves are present in order; a stray low
            // surrogate moves one unit.
            i -= (i >= 2 && char.IsLowSurrogate(s[i - 1]) && char.IsHighSurrogate(s[i - 2]))
                ? 2 : 1;
            count++;
        }
        return i;
    }

    /// <summary>Tell GTK where the on-screen caret is so the candidate
    /// window floats over the text. Page-space line box → canvas coords.</summary>
    private void UpdateImCursor()
    {
        if (_vm.Editor is not { } ed || _imCanvas is null) return;
        if (MapFor(ed.PageIndex) is not { } m) return;
        try
        {
            if (ed.IsField)
            {
                // Form-value editing runs the same grammar: over the field's own
                // single line, at the same MeasureText advances the layout and the
                // ink use.
                FieldEditorLayout FieldLayout = ed.FieldLayout();
                var (FieldLine, FieldX) = FieldLayout.Caret(ed.DisplayCaret);
                double FieldBase = FieldLayout.Baseline(FieldLine);
                // Ascender and descender are rounded up, so the candidate box covers the full line
                // height. This field path skips FrameRectToCanvas and uses page-map pixels as they
                // are.
                var (FieldLeft, FieldTop) = m.ToPx(FieldX, FieldBase + TextFont.Ceil(FieldLayout.Font.Ascender));
                double FieldBottom = m.ToPx(FieldX, FieldBase - TextFont.Ceil(-FieldLayout.Font.Descender)).Y;
                _im.SetCursorLocation(new Rectangle
                {
                    X = (int)FieldLeft,
                    Y = (int)FieldTop,
                    Width = 1,
                    Height = Math.Max(1, (int)(FieldBottom - FieldTop))
                });
                return;
            }

            TextEditorLayout tl = ed.Layout();
            var (line, x) = tl.Caret(ed.DisplayCaret);
            double baseline = tl.Baseline(line);
            var (left, top) = m.ToPx(x, baseline + TextFont.Ceil(tl.Font.Ascender));
            double bottom = m.ToPx(x, baseline - TextFont.Ceil(-tl.Font.Descender)).Y;
            // Placed text goes through FrameRectToCanvas, unlike the field path, so the box lands
            // in the canvas's own coordinates.
            var caretRect = FrameRectToCanvas(ed.PageIndex, SKRect.Create(
                (float)left, (float)top, 1,
                (float)Math.Max(1, bottom - top)));
            var rect = new Rectangle
            {
                X = (int)caretRect.Left,
                Y = (int)caretRect.Top,
                Width = Math.Max(1, (int)caretRect.Width),
                Height = Math.Max(1, (int)caretRect.Height)
            };
            _im.SetCursorLocation(rect);
        }
        catch { }
    }

    // Returns true when the key was a shortcut we own (so the active entry
    // must not also type it). Pointer gestures are a separate controller.
    private bool EditorKey(int pageIndex, uint keyval, ModifierType state)
    {
        // The IM's filter has already run (IM fires last). Stale page or
        // no editor → don't claim the key.
        if (_vm.Editor is not { } ed || ed.PageIndex != pageIndex)
            return false;

        bool shift = state.HasFlag(ModifierType.ShiftMask);
        bool control = state.HasFlag(ModifierType.ControlMask);
        bool alt = state.HasFlag(ModifierType.AltMask);
        // Any key makes the caret visible again so it never hides while typing.
        _caretOn = true;

        // Escape during a drag cancels the drag and restores the preview, and must not reach the
        // Escape case below that commits.
        if (_drag is not null && keyval == 0xff1b)
        {
            EndDrag(cancel: true);
            return true;
        }
        switch (keyval)
        {
            // GDK_KEY_ISO_Enter, Return, KP_Enter.
            case 0xfe34 or 0xff0d or 0xff8d:
                if (ed.Field is { } edField)
                {
                    // Enter via on_key_pressed: the IM already filtered,
                    // so a composed candidate past it is handled and this
                    // fires on the committing press.
                    if (TextFrameGeometry.ReturnActionFor(
                        shift, control || alt, !edField.Format.IsMultiline, true) == ReturnAction.Finish)
                    {
                        _vm.CommitLiveEdit();
                        return true;
                    }
                    // A modified Enter that did not commit is left unclaimed, so it is not typed
                    // as a line break.
                    if (control || alt) return false;
                    ed.InsertLineBreak();
                    return true;
                }
                switch (TextFrameGeometry.ReturnActionFor(shift, control || alt, false, finishesOnReturn: true))
                {
                    case ReturnAction.Finish:
                        _vm.CommitLiveEdit();
                        return true;
                    case ReturnAction.LineBreak:
                        _vm.InsertLineBreak("key");
                        return true;
                }
                // Any other return action leaves the key unclaimed.
                return false;
            // GDK_KEY_KP_Tab, Tab, ISO_Left_Tab.
            case 0xff89 or 0xff09 or 0xfe20:
                // Tab with Control or Alt is passed on, leaving those chords for other handlers.
                if (!control && !alt)
                {
                    if (ed.IsField)
                    {
                        // Completion is for open value text, never for walking
                        // to another field.
                        bool tabPrevious = shift || keyval == 0xfe20;
                        if (!tabPrevious && ed.AcceptCompletion()) return true;
                        _vm.TabOutOfField(tabPrevious);
                        // Tabbing may open another field's editor, which needs focus and the IM;
                        // if none opened, nothing is focused.
                        if (_vm.Editor is not null) FocusEditor();
                        return true;
                    }
                    // Tab indents (or accepts a completion), Shift+Tab outdents.
                    if (shift || keyval == 0xfe20) { ed.Outdent(); return true; }
                    if (!ed.AcceptCompletion()) ed.Indent();
                    return true;
                }
                return false;
            // GDK_KEY_Escape.
            case 0xff1b:
                // Ghost first (the word hint is dismissible, not a commit),
                // then the existing commit.
                if (!ed.DismissGhost())
                    _vm.CommitLiveEdit();
                return true;
            // GDK_KEY_BackSpace.
            case 0xff08:
                ed.DeleteBackward(word: control);
                return true;
            // Forward delete: Delete, KP_Delete.
            case 0xffff or 0xff9f:
                ed.DeleteForward(word: control);
                return true;
            // GDK_KEY_Left, KP_Left.
            case 0xff51 or 0xff96:
                ed.MoveLeft(extend: shift, word: control);
                return true;
            // GDK_KEY_Right, KP_Right.
            case 0xff53 or 0xff98:
                ed.MoveRight(extend: shift, word: control);
                return true;
            // GDK_KEY_Up, Down, KP_Up, KP_Down.
            case 0xff52 or 0xff54 or 0xff97 or 0xff99:
                // Alt with Up or Down is left unclaimed for other handlers.
                if (alt) return false;
                ed.MoveVertically(keyval is 0xff52 or 0xff97 ? -1 : 1, extend: shift);
                return true;
            // GDK_KEY_Home, KP_Home. GDK_KEY_End, KP_End.
            case 0xff50 or 0xff95:
                if (control) ed.SetCaret(0, extend: shift);
                else ed.MoveToLineEdge(end: false, extend: shift);
                return true;
            case 0xff57 or 0xff9c:
                if (control) ed.SetCaret(ed.Text.Length, extend: shift);
                else ed.MoveToLineEdge(end: true, extend: shift);
                return true;
        }

        // Paragraph alignment chords; form values take no alignment.
        if (AlignmentShortcut(keyval, state) is { } align
            && !ed.IsField)
        {
            _vm.ApplyTextStyleChange(new TextStyleChange.Align(align));
            return true;
        }

        // Other Ctrl-chords, by the lower-cased keysym.
        if (!control || alt) return false;
        switch (Gdk.Functions.KeyvalToLower(keyval))
        {
            // Select all.
            case 'a':
                ed.SelectAll();
                return true;
            // z undo, shift-z redo, y redo.
            case 'z':
                if (shift) ed.Redo();
                else ed.Undo();
                return true;
            case 'y':
                ed.Redo();
                return true;
            // Clipboard, plain text only. Ctrl-C/X are routed here rather than
            // left to the active entry's own signal, so they return exactly
            // what is selected instead of the whole buffer.
            case 'c':
                // Ctrl-C and Ctrl-X are claimed even with no selection, so the whole buffer is
                // never copied.
                if (ed.HasSelection) CopyPlainText(ed.SelectedText);
                return true;
            case 'x':
                if (ed.HasSelection)
                {
                    CopyPlainText(ed.SelectedText);
                    ed.InsertText("");
                }
                return true;
            case 'v':
                // Routed here (not the entry's own handler) so only plain text
                // is pasted into the box.
                PastePlainTextIntoBox();
                return true;
            // Ctrl-S saves, Ctrl-Shift-S saves as.
            case 's':
                if (shift) _vm.SaveAsCommand.Execute(null);
                else _vm.SaveCommand.Execute(null);
                return true;
            // Ctrl-O — one open, for the main document and its fields alike.
            case 'o':
                _vm.OpenCommand.Execute(null);
                return true;
            // Ctrl-F commits the current edit, then opens Find.
            case 'f':
                // The live edit is committed before Find opens, so the search sees the current
                // text.
                _vm.CommitLiveEdit();
                _vm.OpenFindCommand.Execute(null);
                return true;
        }

        return false;
    }

    /// <summary>
    /// The placed-text shortcuts that apply when NO text box is active —
    /// editing an existing run, deleting it, or a whole-line style change —
    /// handled at the window so they work while the viewport has focus.
    /// </summary>
    public bool ViewKey(uint keyval, ModifierType state, bool textEntryFocused)
    {
        // Escape cancels a text or field drag even when no editor is open.
        if (_drag is not null || _fieldDrag is not null)
        {
            if (keyval == 0xff1b)
            {
                EndDrag(cancel: true);
                return true;
            }
        }

        // While a box is open the box owns the keys; if its canvas lost focus
        // to the viewport, hand focus back.
        if (_vm.Editor is not null)
        {
            // With an editor open, keys belong to it; if the viewport took focus away, focus
            // returns to the editor's canvas. Another text entry keeps focus.
            if (!textEntryFocused && _imCanvas is { } imCanvas && !imCanvas.HasFocus)
                FocusEditor();
            return false;
        }

        if (textEntryFocused) return false;
        // Form-field shortcuts come before the placed-text ones.
        if (FieldViewKey(keyval, state)) return true;
        bool control = state.HasFlag(ModifierType.ControlMask);

        if (_vm.SelectedPlacedText is { } target
            && _vm.PlacedTexts.Contains(target))
        {
            switch (keyval)
            {
                // Delete, BackSpace, KP_Delete.
                case 0xffff or 0xff08 or 0xff9f:
                    _vm.DeletePlacedText(target);
                    return true;
                // GDK_KEY_Return, KP_Enter.
                case 0xff0d or 0xff8d:
                    // Focus moves only when editing actually began.
                    if (_vm.BeginEditingPlacedText(target)) FocusEditor();
                    return true;
            }
            // Ctrl-C copies the selected placed text.
            if (control && Gdk.Functions.KeyvalToLower(keyval) == 0x63) // c
            {
                CopySelectedPlacedText();
                return true;
            }
            if (AlignmentShortcut(keyval, state) is { } align)
            {
                _vm.ApplyTextStyleChange(new TextStyleChange.Align(align));
                return true;
            }
        }

        // Ctrl-V pastes placed text at the pointer.
        if (control
            && Gdk.Functions.KeyvalToLower(keyval) == 0x76 && _vm.HasDocument
            && _vm.Tool is ViewerTool.None or ViewerTool.AddText)
        {
            PastePlacedTextAtPointer();
            return true;
        }

        return false;
    }

    /// <summary>
    /// The text-box alignment chord for a key press, if any: the character of
    /// the lower-cased keysym together with the Control, Alt and Shift state,
    /// as <see cref="TextAlignBar.ForShortcut"/> reads them.
    /// </summary>
    internal static TextBoxAlignment? AlignmentShortcut(
        uint keyval, ModifierType state)
    {
        uint u = Gdk.Functions.KeyvalToUnicode(Gdk.Functions.KeyvalToLower(keyval));
        // Keysyms with no character in the BMP map to no chord.
        if (u == 0 || u > 0xFFFF)
            return null;
        return TextAlignBar.ForShortcut((char)u,
            state.HasFlag(ModifierType.ControlMask),
            state.HasFlag(ModifierType.AltMask),
            state.HasFlag(ModifierType.ShiftMask));
    }

    /// <summary>
    /// GDK clipboard content set through the C API: a union of byte
    /// providers, one per MIME type.
    /// </summary>
    internal static class NativeClipboard
    {
        [DllImport("libglib-2.0.so.0", EntryPoint = "g_bytes_new")]
        private static extern nint g_bytes_new(byte[] data, nuint size);

        [DllImport("libglib-2.0.so.0", EntryPoint = "g_bytes_unref")]
        private static extern void g_bytes_unref(nint bytes);

        [DllImport("libgtk-4.so.1", EntryPoint = "gdk_content_provider_new_for_bytes")]
        private static extern nint gdk_content_provider_new_for_bytes(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string mime, nint bytes);

        [DllImport("libgtk-4.so.1", EntryPoint = "gdk_content_provider_new_union")]
        private static extern nint gdk_content_provider_new_union(nint[] providers, nuint n);

        [DllImport("libgtk-4.so.1", EntryPoint = "gdk_clipboard_set_content")]
        private static extern bool gdk_clipboard_set_content(nint clipboard, nint provider);

        [DllImport("libgobject-2.0.so.0", EntryPoint = "g_object_unref")]
        private static extern void g_object_unref(nint obj);

        /// <summary>
        /// Each provider is built from one byte buffer, and the GBytes reference is dropped right
        /// after. The union covers all MIME types, and the caller owns the returned provider.
        /// </summary>
        public static nint Union(params (string mime, byte[] data)[] parts)
        {
            var providers = new nint[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                nint bytes = g_bytes_new(parts[i].data, (nuint)parts[i].data.Length);
                providers[i] = gdk_content_provider_new_for_bytes(parts[i].mime, bytes);
                g_bytes_unref(bytes);
            }
            return gdk_content_provider_new_union(providers, (nuint)providers.Length);
        }

        public static void SetContent(nint clipboard, nint provider)
        {
            gdk_clipboard_set_content(clipboard, provider);
        }

        public static void Unref(nint provider)
        {
            g_object_unref(provider);
        }
    }

    /// <summary>A move or resize of a form field in progress.</summary>
    private sealed class FieldDrag
    {
        public required FieldDragKind Kind { get; init; }
        public required int Page { get; init; }
        public required double StartX { get; init; }
        public required double StartY { get; init; }
        public required DetectedField Before { get; init; }
        public double LastX { get; set; }
        public double LastY { get; set; }
        public bool Moved { get; set; }
        public RectD? Preview { get; set; }
        /// <summary>
        /// Both drag records time-stamp their start and latest input in UTC, so elapsed times are
        /// not affected by local clock changes.
        /// </summary>
        public DateTime LastInput { get; set; } = DateTime.UtcNow;
        public DateTime Started { get; } = DateTime.UtcNow;
    }

    /// <summary>A pointer gesture on placed text or the editor frame in progress.</summary>
    private sealed class PtDrag
    {
        public required DragKind Kind { get; init; }
        public required int Page { get; init; }
        public required double StartX { get; init; }
        public required double StartY { get; init; }
        public double LastX { get; set; }
        public double LastY { get; set; }
        public bool Moved { get; set; }
        public int Line { get; init; }
        public FrameCorner Corner { get; init; }
        public PlacedTextGroup? Original { get; init; }
        public PlacedTextGroup? Preview { get; set; }
        public PlacedTextEditor.State EditorStart { get; init; }
        public RectD FrameStartView { get; init; }
        public int WordAnchor { get; init; }
        public double? ShownEnd { get; set; }
        public BoxGuideMove BoxGuides { get; set; }
        public TextGuideMove TextGuides { get; set; }
        public GuideSpace GuideSpace { get; set; }
        public DateTime LastInput { get; set; } = DateTime.UtcNow;
        public DateTime Started { get; } = DateTime.UtcNow;
    }
}
