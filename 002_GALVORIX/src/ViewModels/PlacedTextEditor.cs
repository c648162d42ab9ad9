using System.Globalization;
using Galvorix.Core.Fonts;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;

namespace GALVORIX.ViewModels;

/// <summary>State for one open placed-text editor: the text, the caret's
/// anchor and position, the working style and flow lanes, and the undo/redo
/// history — pure, so the edit model is unit-testable apart from the canvas.
/// <para>History is one step per edit: consecutive typing coalesces into a
/// single step (pause-delimited), and running colour and border gestures
/// coalesce the same way. The view mirrors a pending IM composition here
/// (<see cref="SetPreedit"/>) so it draws inline in <see cref="DisplayText"/>.
/// A lane or size gesture is one step too, bracketed by
/// <see cref="BeginGesture"/> / <see cref="EndGesture"/>.</para></summary>
public sealed class PlacedTextEditor
{
    private PlacedTextEditor.State _last;
    private readonly string _openedText;
    private readonly TextFont? _fieldFont;

    private readonly List<State> _undo = new();
    private readonly List<State> _redo = new();
    private DateTime _lastTyping = DateTime.MinValue;
    // The last live-colour gesture step — a slider or wheel drag would
    // otherwise carpet the history with near-identical steps, one per
    // recolour.
    private DateTime _lastLiveInk = DateTime.MinValue;

    // Running border gestures coalesce the same way -- without this every
    // per-step change would be its own undo step.
    private DateTime _lastLiveBorder = DateTime.MinValue;

    public PlacedTextEditor(int pageIndex, PlacedTextGroup? original,
        PlacedTextStyle style, TextLaneSpec lanes, RectD pageBox,
        FontCatalog catalog, TextFavorites favorites,
        string text = "", int? caret = null, TextBorder? border = null,
        TextBoxAlignment alignment = TextBoxAlignment.Left)
    {
        PageIndex = pageIndex;
        Original = original;
        Style = style;
        Border = border;
        Alignment = alignment;
        Lanes = lanes;
        PageBox = pageBox;
        Catalog = catalog;
        Favorites = favorites;
        Text = Sanitize(text);
        // The caret defaults to the end of the sanitised text and is clamped into it. Anchor
        // starts equal, meaning no selection.
        Anchor = Caret = Math.Clamp(caret ?? Text.Length, 0, Text.Length);
        // This is the baseline TextChanged compares against, taken after sanitising so line-ending
        // rewrites alone don't count as a change.
        _openedText = Text;
        // The first undo step will restore this opening state.
        _last = Snapshot();
    }

    /// <summary>Editing one detected field's value (plans.md §3):
    /// WYSIWYG over the control's own box, font, and inset, clipped to
    /// <see cref="TextFieldFormat.MaxLength"/> as the value is typed
    /// and commits back to the widget -- never a text annotation
    /// (<see cref="Field"/>, <see cref="IsField"/>).</summary>
    public static PlacedTextEditor ForField(FieldTarget target, string value,
        FontCatalog catalog, TextFavorites favorites)
    {
        var font = FieldTextLayout.Font(target.Box, target.Format, catalog);

        // Color is unused downstream for a field -- the widget's own
        // C/TX value paints the committed appearance stream instead.
        var style = new PlacedTextStyle(
            font.Face.StyleName, font.Size, target.Format.Ink.Hex);
        var lanes = FieldTextLayout.Spec(target.Box, font,
            target.Format.IsMultiline);
        var text = FieldTextLayout.ClipToMaxLength(
            FieldTextLayout.EditableValue(value, target.Format.IsMultiline),
            target.Format.MaxLength);
        // Original is null for a field, since field edits commit to the widget rather than
        // replacing a placed group.
        return new PlacedTextEditor(target.PageIndex, null, style, lanes,
            target.Box, catalog, favorites, text, target, font);
    }

    private PlacedTextEditor(int pageIndex, PlacedTextGroup? original,
        PlacedTextStyle style, TextLaneSpec lanes, RectD pageBox,
        FontCatalog catalog, TextFavorites favorites, string text,
        FieldTarget field, TextFont fieldFont)
        : this(pageIndex, original, style, lanes, pageBox, catalog, favorites, text)
    {
        Field = field;
        _fieldFont = fieldFont;
    }

    public FieldTarget? Field { get; }

    /// <summary>True for a form field's value, not a new placed text.</summary>
    public bool IsField => Field is not null;

    /// <summary>True when the text changed since the editor opened -- a
    /// field's commit compares against this so untouched content
    /// isn't rewritten.</summary>
    public bool TextChanged => Text != _openedText;

    /// <summary>The field's layout (plans.md §3): the control's rect and
    /// inset, the optional comb, and the outer/content split a pushbutton's
    /// bezel hangs off.</summary>
    public FieldEditorLayout FieldLayout() =>
        new(Field!.Box, Field.Format, DisplayText, Catalog);

    public int PageIndex { get; }

    /// <summary>The source group being edited, or null for a new placement —
    /// edits replace the whole original run in one undo step.</summary>
    public PlacedTextGroup? Original { get; }

    public RectD PageBox { get; }

    public FontCatalog Catalog { get; }

    public TextFavorites Favorites { get; }

    /// <summary>The committed text — raw source, no completions or preedit.</summary>
    public string Text { get; private set; }

    public int Anchor { get; private set; }

    public int Caret { get; private set; }

    public PlacedTextStyle Style { get; private set; }

    /// <summary>The flow lanes from the start point.</summary>
    public TextLaneSpec Lanes { get; private set; }

    /// <summary>The decorated background behind the flow, or null for bare text.</summary>
    public TextBorder? Border { get; private set; }

    /// <summary>The box's common alignment across every line -- left for
    /// existing annotations, the Alignment pane's choice otherwise.</summary>
    public TextBoxAlignment Alignment { get; private set; }

    /// <summary>True once the user has shaped this box's width; placement
    /// measures the longest line, so editing that shortens a line also tightens
    /// the box until the first width edit, and never again once it's on.</summary>
    public bool WidthIsSet { get; private set; }

    /// <summary>True once the text has outgrown the measured line — a forward
    /// caret past the block's last line — after which the placeholder holds its
    /// box, for good.</summary>
    public bool HasGrownOnce { get; private set; }

    /// <summary>Set when the caret moves while the text is still empty — the move
    /// re-anchors the flow, so the committed text has to hold the typed line's
    /// box even with no width edit.</summary>
    public bool MovedWhileTyping { get; set; }

    /// <summary>The text a ghost completion was dismissed for, so the suggestion
    /// stays gone until the text changes (DESIGN.md §12.1).</summary>
    public string? GhostDismissedFor { get; private set; }

    /// <summary>The sticky horizontal pixel up/down movement carries across
    /// lines of differing widths.</summary>
    public double? PreferredX { get; private set; }

    /// <summary>The pending composition drawn inline at <see cref="SelStart"/>,
    /// replacing any selection -- the view mirrors it here via
    /// <see cref="SetPreedit"/>, so the preedit shows where the characters
    /// land.</summary>
    public string Preedit { get; private set; } = "";

    public int PreeditCursor { get; private set; }

    public int SelStart => Math.Min(Anchor, Caret);

    public int SelEnd => Math.Max(Anchor, Caret);

    public int SelLength => SelEnd - SelStart;

    public bool HasSelection => SelLength > 0;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>The face at the current size — a field's committed font, so
    /// dragging re-anchors lanes to the widget's own metrics; the working face
    /// and size otherwise.</summary>
    public TextFont Font => _fieldFont
        ?? new(Catalog.ResolveOrSystem(Style.Face), Style.Size);

    /// <summary>Raised when the text, caret, or style changes.</summary>
    public event Action? Changed;

    /// <summary>The preedit-mirrored text the canvas draws and lays out — equal
    /// to <see cref="Text"/> when there is no preedit.</summary>
    public string DisplayText => Preedit.Length == 0
        ? Text
        : Text.Substring(0, SelStart) + Preedit + Text.Substring(SelEnd);

    /// <summary>The caret in <see cref="DisplayText"/> — at the composition's
    /// cursor while one is pending, so a drawn block's caret line sits on
    /// the right visual line.</summary>
    public int DisplayCaret => Preedit.Length == 0
        ? Caret
        : SelStart + Math.Clamp(PreeditCursor, 0, Preedit.Length);

    /// <summary>The half-open range of <see cref="DisplayText"/> holding the
    /// preedit — the view underlines it.</summary>
    public (int Start, int End) PreeditRange => Preedit.Length == 0
        ? (0, 0)
        : (SelStart, SelStart + Preedit.Length);

    /// <summary>The committed text's layout over the current widths and font.</summary>
    public TextEditorLayout Layout() => IsField
        ? FieldLayout().Inner
        : LayoutOf(DisplayText);

    /// <summary>The layout for an arbitrary text over the current widths and font
    /// — the placeholder measures the clean text with this so the drawn block and
    /// the typed glyphs share their wraps beat for beat.</summary>
    public TextEditorLayout LayoutOf(string text) =>
        new(text, Font, Lanes, PageBox, Alignment, WidthIsSet);

    /// <summary>Latches <see cref="HasGrownOnce"/> once the display caret sits
    /// more than <paramref name="gapPage"/> below the last line's body
    /// (DESIGN.md §15.2).</summary>
    public void UpdateGrowth(double gapPage)
    {
        if (HasGrownOnce || IsField)
        {
            return;
        }
        if (Layout().HasGrown(DisplayCaret, gapPage))
        {
            HasGrownOnce = true;
        }
    }

    /// <summary>The faded rest of a favourite the text could become — shown at
    /// the end of a non-empty, unfinished, collapsed (empty preedit) text.
    /// Declined once per shown text; null when there is nothing to ghost
    /// (<see cref="TextFavorites.Completion"/>).</summary>
    public string? GhostSuffix()
    {
        // The ghost shows only with a collapsed caret at the very end of the text and no
        // composition pending.
        if (HasSelection || Caret != Text.Length || Preedit.Length > 0)
        {
            return null;
        }
        // No favourites for a field value whose format doesn't offer them
        // (plans.md §3.3).
        if (Field is { } field && !FieldTextLayout.OffersFavorites(field.Format))
        {
            return null;
        }
        // No favourites for an alignment that doesn't offer them either
        // (plans.md §16.6).
        if (Field is null
            && !TextBoxAlignmentLayout.OffersFavorites(Alignment))
        {
            return null;
        }
        // A trailing newline means the line is finished. A text dismissed once stays ghost-free
        // until Replace or Restore clears GhostDismissedFor.
        if (Text.EndsWith('\n') || GhostDismissedFor == Text)
        {
            return null;
        }
        var completion = Favorites.Completion(Text);
        // The suffix is taken only when the completion is strictly longer than the text, so an
        // exact match offers nothing.
        return completion is not null && completion.Length > Text.Length
            ? completion[Text.Length..]
            : null;
    }

    /// <summary>Declines the shown completion (Escape) until the text changes.</summary>
    public bool DismissGhost()
    {
        if (GhostSuffix() is null)
        {
            return false;
        }
        GhostDismissedFor = Text;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Types the shown ghost — one undo step, a plain Backspace takes
    /// it back — and records the accepted text as used.</summary>
    public bool AcceptCompletion()
    {
        if (GhostSuffix() is not { } suffix)
        {
            return false;
        }
        var accepted = Text + suffix;
        // This is not typing, so the accepted completion is its own undo step and a following
        // keystroke can't merge into it.
        Replace(Text.Length, Text.Length, suffix, typing: false);
        Favorites.NoteUsed(accepted);
        return true;
    }

    /// <summary>Types committed text at the caret, replacing a selection; a typing
    /// pause (over a second between edits) starts a fresh undo step.</summary>
    public void InsertText(string text)
    {
        var t = Sanitize(text);
        // An empty insert with a selection still runs, and it deletes the selection.
        if (t.Length == 0 && !HasSelection)
        {
            return;
        }

        Replace(SelStart, SelEnd, t, typing: true);
    }

    public void InsertLineBreak() => Replace(SelStart, SelEnd, "\n", typing: false);

    /// <summary>Tab as committed text — four spaces (DESIGN.md §12).</summary>
    public void Indent() => Replace(SelStart, SelEnd, "    ", typing: false);

    /// <summary>Shift+Tab: removes one tab stop of leading spaces from the
    /// caret's line (fewer when the line has fewer) — code-editor
    /// semantics, like <c>TextEditing.OutdentRange</c>.</summary>
    public void Outdent()
    {
        var (start, count) = TextEditing.OutdentRange(Text, Caret);
        if (count > 0)
        {
            Replace(start, start + count, "", typing: false);
        }
    }

    /// <summary>Removes the selection, else one boundary (or word, with <paramref name="word"/>)
    /// back.</summary>
    public void DeleteBackward(bool word)
    {
        if (HasSelection)
        {
            Replace(SelStart, SelEnd, "", typing: true);
            return;
        }
        if (Caret == 0)
        {
            return;
        }

        var start = word ? PreviousWordStart(Caret) : PreviousBoundary(Caret);
        Replace(start, Caret, "", typing: true);
    }

    /// <summary>Removes the selection, else one boundary (or word, with <paramref name="word"/>)
    /// forward.</summary>
    public void DeleteForward(bool word)
    {
        if (HasSelection)
        {
            Replace(SelStart, SelEnd, "", typing: true);
            return;
        }
        if (Caret >= Text.Length)
        {
            return;
        }

        var end = word ? NextWordEnd(Caret) : NextBoundary(Caret);
        Replace(Caret, end, "", typing: true);
    }

    public string SelectedText => Text.Substring(SelStart, SelEnd - SelStart);

    /// <summary>
    /// Every text edit funnels through here. It records at most one undo step, moves the caret past
    /// the inserted text, clears a dismissed ghost and the sticky column, then notifies.
    /// </summary>
    private void Replace(int start, int end, string with, bool typing)
    {
        start = Math.Clamp(start, 0, Text.Length);
        end = Math.Clamp(end, start, Text.Length);
        var now = DateTime.UtcNow;
        bool sameBurst;
        // Only typing coalesces. A typed edit within one second of the previous typed one joins
        // its step. For example, keys at 0.0s, 0.6s and 1.5s make two steps, because the gap from
        // 0.6s to 1.5s is 0.9s. Non-typing edits always push.
        if (typing && _lastTyping != DateTime.MinValue)
        {
            TimeSpan span = now - _lastTyping;
            sameBurst = span.TotalSeconds <= 1;
        }
        else
        {
            sameBurst = false;
        }
        if (!sameBurst)
        {
            PushStep();
        }
        Text = Text[..start] + with + Text[end..];
        Anchor = Caret = start + with.Length;
        // Typing never outgrows a field's encoding limit (plans.md §3.1) --
        // clipped, never rewrapped.
        if (Field?.Format.MaxLength is > 0 and var max && Text.Length > max)
        {
            Text = FieldTextLayout.ClipToMaxLength(Text, max);
            Anchor = Caret = Math.Min(Caret, Text.Length);
        }
        // A non-typing edit resets the burst, so the next keystroke after a paste or line break
        // starts a fresh step and doesn't merge back into it.
        _lastTyping = typing ? now : DateTime.MinValue;
        GhostDismissedFor = null;
        PreferredX = null;
        // _last is the pre-edit baseline the next PushStep records. It has to be refreshed after
        // every change, including caret moves, so undo returns the caret to where it stood before
        // the edit.
        _last = Snapshot();
        Changed?.Invoke();
    }

    /// <summary>Line breaks as Return produces them — LF is the one character a
    /// flow's wrap commits, the <c>\n</c> FreeText's /Text carries, and the only
    /// safe form to type or paste into one. Tabs become four spaces.</summary>
    public static string Sanitize(string text)
        => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");

    /// <summary>Mirrors the pending composition into the text drawn and laid out
    /// at the caret — GTK's "preedit-changed" feed, so it shows where the
    /// characters land and composes with surrounding text.</summary>
    public void SetPreedit(string text, int cursor)
    {
        Preedit = text ?? "";
        PreeditCursor = Math.Clamp(cursor, 0, Preedit.Length);
        Changed?.Invoke();
    }

    public void SetCaret(int index, bool extend)
    {
        index = SnapToBoundary(Math.Clamp(index, 0, Text.Length));
        Caret = index;
        if (!extend)
        {
            Anchor = index;
        }

        PreferredX = null;
        _last = Snapshot();
        Changed?.Invoke();
    }

    public void Select(int anchor, int caret)
    {
        Anchor = SnapToBoundary(Math.Clamp(anchor, 0, Text.Length));
        Caret = SnapToBoundary(Math.Clamp(caret, 0, Text.Length));
        PreferredX = null;
        _last = Snapshot();
        Changed?.Invoke();
    }

    public void SelectAll() => Select(0, Text.Length);

    /// <summary>Selects the run of non-whitespace around an index — a double-click.</summary>
    public void SelectWordAt(int index)
    {
        index = Math.Clamp(index, 0, Text.Length);
        var start = index;
        var end = index;
        // This run stops only at whitespace, so punctuation stays part of the selected word.
        while (start > 0 && !char.IsWhiteSpace(Text[start - 1]))
        {
            start--;
        }

        while (end < Text.Length && !char.IsWhiteSpace(Text[end]))
        {
            end++;
        }

        Select(start, end);
    }

    public void MoveLeft(bool word, bool extend)
    {
        // With a selection and no extend, the arrow collapses the selection to its near edge
        // instead of moving past it.
        if (HasSelection && !extend)
        {
            SetCaret(SelStart, false);
            return;
        }

        SetCaret(word ? PreviousWordStart(Caret) : PreviousBoundary(Caret), extend);
    }

    public void MoveRight(bool word, bool extend)
    {
        if (HasSelection && !extend)
        {
            SetCaret(SelEnd, false);
            return;
        }

        SetCaret(word ? NextWordEnd(Caret) : NextBoundary(Caret), extend);
    }

    public void MoveToLineEdge(bool end, bool extend)
    {
        var (lo, hi) = Layout().LineRange(Caret);
        SetCaret(end ? hi : lo, extend);
    }

    /// <summary>One line up or down, keeping the sticky horizontal pixel from
    /// the first move of a run — so crossing a short line doesn't strand the
    /// caret at its previous column.</summary>
    public void MoveVertically(int direction, bool extend)
    {
        // Without extend, a selection starts the move from the edge facing the direction of
        // travel.
        var from = Caret;
        if (HasSelection && !extend)
        {
            from = direction < 0 ? SelStart : SelEnd;
        }

        double x;
        int target;
        if (Field is not null)
        {
            // Vertical moves measure Text, not DisplayText, so a pending preedit doesn't shift the
            // target line.
            var layout = new FieldEditorLayout(Field.Box, Field.Format, Text, Catalog);
            x = PreferredX ?? layout.Caret(from).Item2;
            target = layout.Vertical(from, x, direction);
        }
        else
        {
            var layout = LayoutOf(Text);
            x = PreferredX ?? layout.Caret(from).Item2;
            target = layout.Vertical(from, x, direction);
        }
        Caret = SnapToBoundary(target);
        if (!extend)
        {
            Anchor = Caret;
        }

        // PreferredX is kept only here. Any other caret or text change clears it, which ends the
        // sticky run.
        PreferredX = x;
        _last = Snapshot();
        Changed?.Invoke();
    }

    private int PreviousBoundary(int index)
    {
        if (index <= 0)
        {
            return 0;
        }

        // Boundaries yields only element ends, so 0 acts as the implicit first boundary for a
        // caret in the first element.
        int previous = 0;
        foreach (var boundary in Boundaries())
        {
            if (boundary >= index)
            {
                break;
            }

            previous = boundary;
        }

        return previous;
    }

    private int NextBoundary(int index)
    {
        foreach (var boundary in Boundaries())
        {
            if (boundary > index)
            {
                return boundary;
            }
        }

        // Text.Length is the fallback when nothing lies past the index, including on empty text.
        return Text.Length;
    }

    /// <summary>The nearest text-element boundary at or before an index — a
    /// caret placed inside a combining sequence or emoji cluster would
    /// otherwise strand there.</summary>
    private int SnapToBoundary(int index)
    {
        // Both ends pass through unchanged after clamping, since 0 and Text.Length are always
        // boundaries.
        if (index <= 0 || index >= Text.Length)
        {
            return Math.Clamp(index, 0, Text.Length);
        }

        int previous = 0;
        foreach (var boundary in Boundaries())
        {
            if (boundary == index)
            {
                return index;
            }

            if (boundary > index)
            {
                // An index inside a cluster falls back to the cluster's start. For example, with
                // "e" plus a combining mark at 0..2, index 1 snaps to 0.
                return previous;
            }

            previous = boundary;
        }

        return Text.Length;
    }

    /// <summary>Every grapheme boundary after the start — a caret position is
    /// found by walking these, one boundary at a time.</summary>
    private IEnumerable<int> Boundaries()
    {
        // Boundaries reads the live Text lazily. Callers have to finish enumerating before Text
        // changes.
        var enumerator = StringInfo.GetTextElementEnumerator(Text);
        while (enumerator.MoveNext())
        {
            var start = enumerator.ElementIndex;
            var length = ((string)enumerator.Current).Length;
            yield return start + length;
        }
    }

    /// <summary>The start of the word before an index, skipping whitespace
    /// first.</summary>
    private int PreviousWordStart(int index)
    {
        var i = Math.Clamp(index, 0, Text.Length);
        // Whitespace is skipped first, so from just after "foo " the caret lands before "foo", not
        // before the space.
        while (i > 0 && char.IsWhiteSpace(Text[i - 1]))
        {
            i--;
        }

        while (i > 0 && !char.IsWhiteSpace(Text[i - 1]))
        {
            i--;
        }

        return i;
    }

    private int NextWordEnd(int index)
    {
        var i = Math.Clamp(index, 0, Text.Length);
        while (i < Text.Length && char.IsWhiteSpace(Text[i]))
        {
            i++;
        }

        while (i < Text.Length && !char.IsWhiteSpace(Text[i]))
        {
            i++;
        }

        return i;
    }

    /// <summary>Applies a style change to the working style as one undo step.
    /// A running ink gesture (<see cref="TextStyleChange.IsLive"/>) coalesces
    /// the same way live border steps do; an absolute change is its own step.
    /// Returns false when the change leaves the style untouched.</summary>
    public bool ApplyStyle(TextStyleChange change)
    {
        var style = change.ApplyTo(Style);
        if (style == Style)
        {
            return false;
        }

        var now = DateTime.UtcNow;
        // A live ink change within one second of the last live one joins that step. Any non-live
        // change, or a pause of one second or more, pushes a new step.
        if (!change.IsLive || _lastLiveInk == DateTime.MinValue
            || (now - _lastLiveInk).TotalSeconds >= 1)
        {
            PushStep();
        }
        Style = style;
        // A non-live change clears the timer, so a live drag that follows starts its own step.
        _lastLiveInk = change.IsLive ? now : DateTime.MinValue;
        // Resetting typing keeps a keystroke after a recolour from merging into the step before
        // it.
        _lastTyping = DateTime.MinValue;
        _last = Snapshot();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Applies a border field to the whole text run,
    /// selection or not — a frame around a selection would read as covering
    /// just those characters. A running gesture
    /// (<see cref="TextStyleChange.IsLive"/>) coalesces the way the style's
    /// live changes do; an absolute change is its own undo step. Returns
    /// false when the change leaves the border (including null) untouched.</summary>
    public bool ApplyBorder(TextStyleChange change)
    {
        var border = change.ApplyToBorder(Border);
        if (Equals(border, Border))
        {
            return false;
        }

        var now = DateTime.UtcNow;
        // Same one-second live coalescing as ink, but with its own timer, so a border drag and a
        // colour drag don't merge with each other.
        if (!change.IsLive || _lastLiveBorder == DateTime.MinValue
            || (now - _lastLiveBorder).TotalSeconds >= 1)
        {
            PushStep();
        }
        Border = border;
        _lastLiveBorder = change.IsLive ? now : DateTime.MinValue;
        _lastTyping = DateTime.MinValue;
        _last = Snapshot();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Applies the Alignment pane's choice (the box's common
    /// alignment across every line) as one undo step (plans.md §16.6);
    /// never for a field. Returns false when the choice leaves the
    /// alignment untouched.</summary>
    public bool ApplyAlignment(TextStyleChange change)
    {
        // A field's alignment comes from its own format, so the Alignment pane is a no-op here.
        if (IsField)
        {
            return false;
        }
        var alignment = change.ApplyToAlignment(Alignment);
        if (alignment == Alignment)
        {
            return false;
        }

        // Alignment always takes a fresh step, even if several follow in quick succession.
        PushStep();
        Alignment = alignment;
        _lastTyping = DateTime.MinValue;
        PreferredX = null;
        _last = Snapshot();
        Changed?.Invoke();
        return true;
    }

    /// <summary>The first lane-width edit shapes a fixed column width — placement
    /// then stops measuring the longest line, so editing a line shorter leaves
    /// the shape untouched. One-way per editor.</summary>
    public void StartWidthSet()
    {
        // Refreshing _last without pushing folds the flag into the next recorded step's baseline,
        // so the next undo does not clear it on its own.
        WidthIsSet = true;
        _last = Snapshot();
    }

    /// <summary>The state a live-gesture cluster starts from — one undo step
    /// when it ends (<see cref="EndGesture"/>).</summary>
    public State BeginGesture() => Snapshot();

    /// <summary>One unrecorded step of a live-gesture motion — the lanes are
    /// set directly (DESIGN.md §19.4). One undo step records at the end,
    /// so the whole motion undoes as one.</summary>
    public void SetLanesLive(TextLaneSpec lanes, bool? widthIsSet = null)
    {
        // Neither _last nor history is touched here. The step is recorded only by EndGesture.
        Lanes = lanes;
        if (widthIsSet is { } w)
        {
            WidthIsSet = w;
        }

        Changed?.Invoke();
    }

    /// <summary>A live font-size gesture's preview step, so the pane's running
    /// value mirrors the preview (DESIGN.md §19.5). One undo step records when
    /// the gesture ends.</summary>
    public void SetStyleLive(PlacedTextStyle style)
    {
        Style = style;
        Changed?.Invoke();
    }

    /// <summary>Records the gesture as one undo step when it both was not
    /// cancelled and moved the lanes, the font, or the width-set flag; a
    /// cancelled gesture — or one that did not move — restores the start
    /// state. Returns whether a step was recorded.</summary>
    public bool EndGesture(State start, bool cancel, bool moved)
    {
        // A cancelled or motionless gesture puts back only style, lanes and width flag. Those are
        // the only fields the live setters touch.
        if (cancel || !moved)
        {
            Style = start.Style;
            Lanes = start.Lanes;
            WidthIsSet = start.WidthIsSet;
            _last = Snapshot();
            Changed?.Invoke();
            return false;
        }

        if (start.Lanes == Lanes && start.Style == Style
            && start.WidthIsSet == WidthIsSet)
        {
            // A gesture that ended where it began: there is no step to
            // record.
            Changed?.Invoke();
            return false;
        }

        // The gesture's start is pushed directly instead of _last, because SetLanesLive and
        // SetStyleLive never refresh _last mid-gesture.
        _undo.Add(start);
        _redo.Clear();
        _lastTyping = DateTime.MinValue;
        _last = Snapshot();
        Changed?.Invoke();
        return true;
    }

    /// <summary>Everything the undo history covers — the text, the caret pair,
    /// the formatting, and the flow lanes (the width-set flag with them, so undo
    /// restores the shape as well as the words).</summary>
    private State Snapshot() =>
        new(Text, Anchor, Caret, Style, Lanes, WidthIsSet, Border, Alignment);

    private void PushStep()
    {
        // The step pushed is the state as of the last snapshot, not the live state. By the time a
        // coalesced burst ends, the live state already includes the burst's edits.
        _undo.Add(_last ?? Snapshot());
        _redo.Clear();
    }

    public void Undo()
    {
        if (_undo.Count == 0)
        {
            return;
        }

        // The current state goes onto the opposite stack before the restore. That keeps undo/redo
        // symmetric, so Undo then Redo returns exactly here.
        _redo.Add(Snapshot());
        var state = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Restore(state);
    }

    public void Redo()
    {
        if (_redo.Count == 0)
        {
            return;
        }

        _undo.Add(Snapshot());
        var state = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        Restore(state);
    }

    private void Restore(State state)
    {
        Text = state.Text;
        // Clamped in case a snapshot's indices no longer fit the restored text. For example, a
        // field whose MaxLength clip shortened Text after the snapshot was taken.
        Anchor = Math.Clamp(state.Anchor, 0, Text.Length);
        Caret = Math.Clamp(state.Caret, 0, Text.Length);
        Style = state.Style;
        Lanes = state.Lanes;
        WidthIsSet = state.WidthIsSet;
        Border = state.Border;
        Alignment = state.Alignment;
        // Every coalescing timer resets, so the first edit after an undo or redo always starts its
        // own step instead of merging into restored history.
        _lastTyping = DateTime.MinValue;
        _lastLiveInk = DateTime.MinValue;
        _lastLiveBorder = DateTime.MinValue;
        GhostDismissedFor = null;
        PreferredX = null;
        _last = Snapshot();
        Changed?.Invoke();
    }

    /// <summary>What opened an editor when that click was over an existing
    /// widget (plans.md §3; DESIGN.md §15.1) -- re-clicking the same control
    /// edits its stored value rather than stamping a second one.</summary>
    public sealed record FieldTarget(
        int PageIndex, RectD Box, TextFieldFormat Format,
        string? DetectedFieldId, string? AuthorName);

    public sealed record State(
        string Text, int Anchor, int Caret, PlacedTextStyle Style,
        TextLaneSpec Lanes, bool WidthIsSet, TextBorder? Border = null,
        TextBoxAlignment Alignment = TextBoxAlignment.Left);
}
