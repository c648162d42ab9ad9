using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel
{
    // MARK: Commit

    /// <summary>Commit whatever the editor holds — the single exit (decision 2 of the doc).</summary>
    private void CommitEditor()
    {
        var editor = _editor;
        if (editor == null) return;
        if (editor.IsField) { CommitFieldEditor(editor); return; }

        // The trimmed text decides everything below: empty after trimming means remove, never
        // place an empty group.
        var text = Galvorix.Core.Pdf.PlacedTextBuilder.CommitTrim(editor.Text);
        // The editor is cleared before any model change so the rebuild and repaint below never see
        // a half-committed field.
        Editor = null;

        var original = editor.Original;
        if (text.Length == 0)
        {
            // Only a group still in the model is removed; an empty new field, or one whose group a
            // restore already dropped, just closes without an undo step.
            if (original is not null && _placedTexts.Contains(original))
            {
                var without = _placedTexts.Where(g => !ReferenceEquals(g, original)).ToList();
                ChangePlacedTexts(without, record: true);
                StatusText = "Text removed.";
            }
            else
            {
                // Nothing changed in the model, but the host still repaints to drop the closed
                // field.
                PlacedTextChanged?.Invoke();
            }
            return;
        }

        // No-op: text and look unchanged and nothing moved — don't dirty the document.
        if (original is not null
            && text == original.Text
            && editor.Style.Equals(original.Style)
            && editor.Lanes.Equals(original.Lanes)
            && Equals(editor.Border, original.Border)
            && editor.Alignment == original.Alignment
            && editor.WidthIsSet == original.WidthSet)
        {
            PlacedTextChanged?.Invoke();
            return;
        }

        // A fresh editor gets a new id; a legacy group gets a new id plus its old id as source;
        // any other group keeps both ids, so an edit rewrites the same entry.
        var (id, sourceId) = IdsForRewrite(original);
        var built = Galvorix.Core.Pdf.PlacedTextBuilder.Build(
            editor.PageIndex, id, text, editor.Style, editor.Lanes,
            PlacedTextPageBox(editor.PageIndex).Box, PlacedTextCatalog,
            editor.Alignment, editor.WidthIsSet, sourceId, editor.Border);
        // When the builder lays out no lines, the commit is dropped rather than storing an empty
        // group; the original, if any, stays as it was.
        if (built.Members.Count == 0)
        {
            PlacedTextChanged?.Invoke();
            return;
        }

        var next = _placedTexts.ToList();
        // Replacing in place keeps the group's stacking order, which hit testing relies on since
        // it scans from the end of the list.
        var replaceAt = original is not null ? next.IndexOf(original) : -1;
        if (replaceAt >= 0) next[replaceAt] = built; else next.Add(built);
        ChangePlacedTexts(next, record: true);
        _analytics?.Track("text_placed", Props(
            ("lines", built.Members.Count),
            ("lanes", editor.Lanes.Lanes.Count),
            ("learned_pitch", editor.Lanes.Pitch.HasValue),
            ("favorite", Favorites.IsFavorite(text)),
            ("moved_while_typing", editor.MovedWhileTyping)));
        // Only a brand-new group counts as an added annotation; rewrites of existing text do not.
        if (original is null)
        {
            _analytics?.Track("annotation_added", Props(("kind", "text")));
            OnboardingSignals?.Fire("first_edit");
        }
        StatusText = original is null
            ? $"Text added on page {editor.PageIndex + 1}."
            : $"Text updated on page {editor.PageIndex + 1}.";
    }

    /// <summary>
    /// Ids a rewrite carries over (decision 10). An editable source rewrites its own entry; a
    /// synthesized legacy group gets a fresh id and records where it came from (decision 9).
    /// </summary>
    private static (string id, string? sourceId) IdsForRewrite(Galvorix.Core.Pdf.PlacedTextGroup? original) =>
        original == null ? (Galvorix.Core.Pdf.PlacedTextGroup.NewId(), null)
        : original.Id.StartsWith("legacy:", StringComparison.Ordinal)
            ? (Galvorix.Core.Pdf.PlacedTextGroup.NewId(), original.Id)   // decision 9
            : (original.Id, original.SourceId);

    /// <summary>Swap the placed-text model and record it, so a restore puts every group back.</summary>
    private void ChangePlacedTexts(List<Galvorix.Core.Pdf.PlacedTextGroup> next, bool record, Galvorix.Core.Pdf.PlacedTextGroup? select = null)
    {
        // Both lists are copied so later changes to the live list cannot alter what undo and redo
        // restore.
        var before = _placedTexts.ToList();
        var after = next.ToList();
        SetPlacedTextModel(after, select);
        if (record)
        {
            // The document overlays (signatures, redactions, …) share this history. Applying
            // routes the list back into the model.
            _overlays.PushCustom(() => RestorePlacedTexts(before), () => RestorePlacedTexts(after), "placed-text");
        }
        // Runs whether or not the change is recorded, so unrecorded swaps still dirty the document
        // and repaint.
        AfterPlacedTextModelChange();
    }

    private void SetPlacedTextModel(List<Galvorix.Core.Pdf.PlacedTextGroup> list, Galvorix.Core.Pdf.PlacedTextGroup? select)
    {
        // The list is refilled in place rather than replaced, so anything holding this list keeps
        // seeing the current groups.
        _placedTexts.Clear();
        _placedTexts.AddRange(list);
        // A requested selection wins only if it is in the new list; otherwise a selection that
        // left the list is cleared, and one that stayed is kept.
        if (select is not null && _placedTexts.Contains(select))
            SelectedPlacedText = select;
        else if (_selectedPlacedText is not null && !_placedTexts.Contains(_selectedPlacedText))
            SelectedPlacedText = null;
    }

    private void RestorePlacedTexts(List<Galvorix.Core.Pdf.PlacedTextGroup> list)
    {
        // An open field may belong to a group the restore removes, so it is closed without
        // committing its text.
        if (_editor is not null) Editor = null;     // a restore may remove the text being typed
        SelectedPlacedText = null;
        SetPlacedTextModel(list, null);
        AfterPlacedTextModelChange();
    }

    /// <summary>Everything that must follow any change of the placed texts, by any road.</summary>
    private void AfterPlacedTextModelChange()
    {
        // Order: dirty state and command states first, then the style property and host callbacks,
        // then the repaint that reads them.
        OnDirtyChanged();
        RaiseCommandStates();
        OnPropertyChanged(nameof(CurrentTextStyle));
        PlacedTextChanged?.Invoke();
        RaiseRepaint();
    }

    // MARK: Drawing, hit testing

    /// <summary>The run that draws a group — every member carries the same name and size (decision 4).</summary>
    public static Galvorix.Core.Text.TextFont GroupFont(Galvorix.Core.Pdf.PlacedTextGroup group) =>
        new(PlacedTextCatalog.MetricsFace(group.Style.Face), group.Style.Size);

    /// <summary>A whole-glyph band per line, in the export's own positions.</summary>
    public static List<Galvorix.Core.Geometry.RectD> MemberGlyphBands(
        Galvorix.Core.Pdf.PlacedTextGroup group, Galvorix.Core.Text.TextFont font)
    {
        var bands = new List<Galvorix.Core.Geometry.RectD>();
        foreach (var member in group.Members)
        {
            var o = Galvorix.Core.Pdf.PlacedTextBuilder.GlyphOrigin(member.Rect, font);
            var x = o.X;
            var y = o.Y;
            // Ascender and descender are rounded up, so the band covers the whole glyph height
            // rather than a fractional em.
            var top = y + Galvorix.Core.Text.TextFont.Ceil(font.Ascender);
            var bottom = y - Galvorix.Core.Text.TextFont.Ceil(-font.Descender);
            // A zero-width member, such as an empty line, would otherwise give a band no click
            // could hit.
            var end = Math.Max(x + 1, x + font.Width(member.Contents));   // at least a point wide
            bands.Add(Galvorix.Core.Geometry.RectD.FromEdges(x, bottom, end, top));
        }
        return bands;
    }

    /// <summary>Topmost group whose ink or member box holds the point. The group
    /// under the field being typed is left out.</summary>
    public Galvorix.Core.Pdf.PlacedTextGroup? PlacedTextAt(int pageIndex, double x, double y, double slop)
    {
        // Walking from the end finds the group drawn last, which is the one on top.
        for (var i = _placedTexts.Count - 1; i >= 0; i--)
        {
            var group = _placedTexts[i];
            if (group.PageIndex != pageIndex) continue;
            // The group whose field is open is skipped, so clicks reach the field or the groups
            // beneath instead.
            if (_editor is not null && ReferenceEquals(group, _editor.Original)) continue;
            var font = GroupFont(group);
            foreach (var band in MemberGlyphBands(group, font))
                if (band.Inset(-slop, -slop).Contains(x, y)) return group;
            foreach (var member in group.Members)
                if (member.Rect.Contains(x, y)) return group;
        }
        return null;
    }

    // MARK: Placing, editing

    /// <summary>
    /// Open an empty editor where the person clicked. Returns false when text cannot be placed on
    /// the page, so the host treats the click as a miss.
    /// </summary>
    public bool BeginNewPlacedText(int pageIndex, double x, double y)
    {
        // Commit the live edit before opening a new field, so only one editor is ever open.
        if (!CanEditPlacedTextOn(pageIndex)) return false;
        CommitLiveEdit();
        SelectOverlay(null);
        SelectedPlacedText = null;
        var style = StyleDefaults.Style;
        var font = new Galvorix.Core.Text.TextFont(PlacedTextCatalog.ResolveOrSystem(style.Face), style.Size);
        var box = PlacedTextPageBox(pageIndex).Box;
        // Click coordinates are rounded to two decimals before lanes are resolved, so tiny pointer
        // jitter does not change the stored position.
        var (lanes, snapped) = ResolveNewTextLanes(pageIndex, Math.Round(x, 2), Math.Round(y, 2), font, box);
        Editor = new PlacedTextEditor(pageIndex, null, style, lanes, box, PlacedTextCatalog, Favorites);
        StatusText = "Type your text. Enter finishes it; Shift+Enter starts a new line.";
        _analytics?.Track("text_placement_started", Props(("on_rules", snapped)));
        PlacedTextChanged?.Invoke();
        return true;
    }

    /// <summary>Open the text editor over an existing group, caret where asked. Switching from
    /// another editor commits it first.</summary>
    public bool BeginEditingPlacedText(Galvorix.Core.Pdf.PlacedTextGroup group, (double x, double y)? caretAt = null)
    {
        if (!CanEditPlacedTextOn(group.PageIndex) || !_placedTexts.Contains(group)) return false;
        // Only an editor over a different group is committed; a second double-click on the same
        // group keeps typing.
        if (_editor is not null && !ReferenceEquals(_editor.Original, group))
            CommitLiveEdit();                       // double-click elsewhere: commit the field being typed
        // Still open here means the editor already sits on this group, so nothing is reopened.
        if (_editor is not null) return true;
        SelectOverlay(null);
        // The group's ink is hidden while its field is open; a selection box painted outside that
        // field would read as a stray highlight until the field commits, so the editor opens bare.
        SelectedPlacedText = null;
        var box = PlacedTextPageBox(group.PageIndex).Box;
        var editor = new PlacedTextEditor(group.PageIndex, group, group.Style, group.Lanes, box,
                                          PlacedTextCatalog, Favorites, group.Text, border: group.Border,
                                          alignment: group.Alignment);
        // Width mode is set before placing the caret, because the layout used for the caret index
        // depends on it.
        if (group.WidthSet) editor.StartWidthSet();
        if (caretAt is { } p) editor.SetCaret(editor.Layout().IndexAt(p.x, p.y), false);
        Editor = editor;
        StatusText = "Type your text. Enter finishes it; Shift+Enter starts a new line.";
        PlacedTextChanged?.Invoke();
        return true;
    }

    /// <summary>Shift+Return inside the field, tracked with its route.</summary>
    public void InsertLineBreak(string via)
    {
        if (_editor is null) return;
        _editor.InsertLineBreak();
        _analytics?.Track("text_line_break", Props(("via", via)));
    }

    public void SelectPlacedText(Galvorix.Core.Pdf.PlacedTextGroup? group)
    {
        if (group is not null)
        {
            if (_editor is not null) CommitLiveEdit();
            SelectOverlay(null);
            // A group no longer in the model cannot be selected; the selection is cleared instead.
            if (!_placedTexts.Contains(group)) group = null;
        }
        SelectedPlacedText = group;
        if (group is not null) StatusText = "Text selected. Drag to move, double-click to type, or press Delete to remove it.";
        RaiseRepaint();
    }

    /// <summary>Delete one group, undoably.</summary>
    public void DeletePlacedText(Galvorix.Core.Pdf.PlacedTextGroup group)
    {
        if (!_placedTexts.Contains(group)) return;
        var without = _placedTexts.Where(g => !ReferenceEquals(g, group)).ToList();
        // The selection is cleared before the swap so the model change never reports a stale
        // selected group.
        if (ReferenceEquals(_selectedPlacedText, group)) SelectedPlacedText = null;
        ChangePlacedTexts(without, record: true);
        StatusText = "Text removed.";
    }

    public void DeleteSelectedPlacedText()
    {
        if (_selectedPlacedText is { } selected) DeletePlacedText(selected);
    }

    /// <summary>
    /// Swap one group for another already built. With
    /// <paramref name="record"/> off the caller registers its own undo; <paramref name="keepSelected"/>
    /// off keeps another selection untouched (width drags, decision 7).
    /// </summary>
    public void ReplacePlacedText(Galvorix.Core.Pdf.PlacedTextGroup old, Galvorix.Core.Pdf.PlacedTextGroup replacement,
                                  bool record = true, bool keepSelected = true)
    {
        var index = _placedTexts.IndexOf(old);
        if (index < 0) return;
        var next = _placedTexts.ToList();
        next[index] = replacement;
        // The replacement inherits the selection only when the old group was selected and the
        // caller asked for it.
        var select = keepSelected && ReferenceEquals(_selectedPlacedText, old) ? replacement : null;
        ChangePlacedTexts(next, record, select);
    }

    /// <summary>Rebuild a group keeping its inline breaks; may return the input unchanged.</summary>
    public Galvorix.Core.Pdf.PlacedTextGroup Relayout(Galvorix.Core.Pdf.PlacedTextGroup group, Galvorix.Core.Text.TextLaneSpec lanes,
                                                    Galvorix.Core.Pdf.PlacedTextStyle style, bool? widthSet = null)
    {
        var (id, sourceId) = IdsForRewrite(group);
        var built = Galvorix.Core.Pdf.PlacedTextBuilder.Build(group.PageIndex, id, group.Text, style, lanes,
                                          PlacedTextPageBox(group.PageIndex).Box, PlacedTextCatalog,
                                          group.Alignment, widthSet ?? group.WidthSet, sourceId, group.Border);
        // A build with no lines falls back to the unchanged group, so a relayout never blanks a
        // box.
        return built.Members.Count > 0 ? built : group;
    }

    /// <summary>True when a drag leg changed the wrap rather than only moving the box — only those
    /// steps get a status line.</summary>
    public static bool IsWidthDragStep(Galvorix.Core.Pdf.PlacedTextGroup original, Galvorix.Core.Pdf.PlacedTextGroup preview) =>
        !preview.Lanes.Equals(original.Lanes) || preview.WidthSet != original.WidthSet;

    /// <summary>The rectangle a move drag may take the box to: the positioned box,
    /// widened to every member's lane for a wrapped group.</summary>
    public static Galvorix.Core.Geometry.RectD MoveBounds(Galvorix.Core.Pdf.PlacedTextGroup group)
    {
        var bounds = group.Bounds;
        // Only groups with a set width widen to their lanes; for others, or empty groups, the
        // drawn box is the limit.
        if (!group.WidthSet || bounds.IsNull || group.Members.Count == 0) return bounds;
        var lanes = group.Members.Select(m => group.Lanes.Lane(m.Line)).ToList();
        return bounds.Union(Galvorix.Core.Geometry.RectD.FromEdges(
            lanes.Min(l => l.StartX), bounds.MinY, lanes.Max(l => l.EndX), bounds.MaxY));
    }

    /// <summary>Pull every line back to the group's left lane edge and the even pitch — only when
    /// the lines measure differently.</summary>
    public void AlignSelectedLinesLeft()
    {
        // Uniform lanes already share one edge and pitch, so there is nothing to align.
        if (_selectedPlacedText is not { } group || group.Lanes.IsUniform
            || !_placedTexts.Contains(group)) return;
        var aligned = Galvorix.Core.Pdf.PlacedTextBuilder.AlignedLinesLeft(group, PlacedTextPageBox(group.PageIndex).Box, PlacedTextCatalog);
        var next = aligned.Members.Count > 0 ? aligned : group;
        ReplacePlacedText(group, next, record: true, keepSelected: true);
        _analytics?.Track("text_lines_aligned_left", Props(("lines", next.Members.Count)));
    }

    // MARK: Style choice

    /// <summary>Apply one change everywhere the look decides: into the
    /// open editor, or — when nothing is open — onto the selected group, committed as one step.
    /// Remembered first, and remembered even when the pick changes nothing unless it is a live change.</summary>
    public void ApplyTextStyleChange(Galvorix.Core.Text.TextStyleChange change)
    {
        // A form-field editor takes no text style, so every style pick is ignored while one is
        // open.
        if (_editor?.IsField ?? false) return;
        if (change.IsBorder) { ApplyTextBorderChange(change); return; }
        if (change.IsAlignment) { ApplyTextAlignChange(change); return; }
        if (_editor is not null)
        {
            // A change that leaves the style equal is not applied; it is still remembered as a
            // default unless it is a live change.
            var live = !change.ApplyTo(_editor.Style).Equals(_editor.Style);
            if (live || !change.IsLive) StyleDefaults.Remember(change);
            if (!live) return;
            _editor.ApplyStyle(change);
            if (!change.IsLive)
                _analytics?.Track("text_style_changed", Props(("what", change.Kind), ("typing", true)));
            OnPropertyChanged(nameof(CurrentTextStyle));
            return;
        }
        if (_selectedPlacedText is { } group && _placedTexts.Contains(group))
        {
            var style = change.ApplyTo(group.Style);
            var live = !style.Equals(group.Style);
            if (live || !change.IsLive) StyleDefaults.Remember(change);
            if (!live) return;
            var now = DateTime.UtcNow;
            // A burst of live changes to one group keeps one undo step.
            var coalesce = change.IsLive && _liveInkGroupId == group.Id
                           && (now - _lastLiveInk).TotalSeconds < 1;
            var moved = Relayout(group, group.Lanes, style);
            ReplacePlacedText(group, moved, record: !coalesce);
            // The replacement's id is stored, since a legacy group gets a fresh id on relayout and
            // the next live step must still match.
            if (change.IsLive) { _lastLiveInk = now; _liveInkGroupId = moved.Id; }
            else
            {
                // A committed change ends any coalescing burst, so the next live change starts its
                // own undo step.
                _liveInkGroupId = null;
                _analytics?.Track("text_style_changed", Props(("what", change.Kind), ("typing", false)));
            }
        }
    }

    /// <summary>Flip the favorite flag for text already typed; returns
    /// the new state, or null for an empty field.</summary>
    public bool? ToggleFavorite(string text)
    {
        // Text that normalizes to nothing has no favorite state; null tells the caller there was
        // nothing to toggle.
        if (Galvorix.Core.Text.TextFavorites.Normalized(text).Length == 0) return null;
        var on = Favorites.Toggle(text);
        _analytics?.Track("text_favorite_toggled", Props(("favorite", on)));
        StatusText = on ? "Added to Favorites. Type its start in a text box and press Tab." : "Removed from Favorites.";
        PlacedTextChanged?.Invoke();
        RaiseRepaint();
        return on;
    }

    public void RemoveFavorite(string text)
    {
        Favorites.Remove(text);
        _analytics?.Track("text_favorite_toggled", Props(("favorite", false)));
        PlacedTextChanged?.Invoke();
        RaiseRepaint();
    }

    // MARK: Copy, paste

    /// <summary>Codec payload and a plain summary for the selected group;
    /// null when there is no selection.</summary>
    public (string plain, string payload)? CopySelectedPlacedText()
    {
        if (_selectedPlacedText is not { } group || !_placedTexts.Contains(group)) return null;
        StatusText = "Text copied.";
        return (group.Text, Galvorix.Core.Text.TextEditing.EncodeClipboard(group));
    }

    /// <summary>
    /// Paste text at a point in this document. All-or-nothing: the pasted group enters the model
    /// and its undo entry together.
    /// </summary>
    /// <param name="pageIndex">Zero-based page the text lands on.</param>
    /// <param name="x">Click-point abscissa on that page.</param>
    /// <param name="y">Click-point ordinate on that page.</param>
    /// <param name="payload">Decoded codec payload, or null when the app codec is absent.</param>
    /// <param name="plain">Text from the system clipboard, used when no codec payload came along.</param>
    public bool PastePlacedText(int pageIndex, double x, double y, Galvorix.Core.Text.TextEditing.ClipboardPayload? payload, string plain)
    {
        if (!CanEditPlacedTextOn(pageIndex)) return false;
        // Committing first keeps a temporary field out of the list the pasted group is added to.
        CommitLiveEdit();     // a temporary field must be gone before the group is built
        // The codec payload's text wins; the plain text is the fallback.
        var text = payload?.Text ?? plain ?? "";
        var wording = Galvorix.Core.Pdf.PlacedTextBuilder.CommitTrim(GALVORIX.Services.Pdf.PlacedTextPaste.Normalize(text));
        if (wording.Length == 0) return false;
        var box = PlacedTextPageBox(pageIndex).Box;
        var group = GALVORIX.Services.Pdf.PlacedTextPaste.Build(
            pageIndex, wording, x, y, box, payload, StyleDefaults.Style, PlacedTextCatalog,
            RulesForPaste(pageIndex));
        if (group is null) return false;
        var next = _placedTexts.ToList();
        next.Add(group);
        SelectOverlay(null);
        // The pasted group is selected in the same change that records the undo, so undo removes
        // it and its selection together.
        ChangePlacedTexts(next, record: true, select: group);
        _analytics?.Track("text_pasted", Props(
            ("lines", group.Members.Count),
            ("shaped", payload is not null)));
        StatusText = "Text pasted.";
        return true;
    }

    /// <summary>Status-line message from the host (copy feedback).</summary>
    public void ShowPlacedTextStatus(string message) => StatusText = message;

    /// <summary>A moved legacy group that kept its id gets a fresh one that records its source.</summary>
    public Galvorix.Core.Pdf.PlacedTextGroup FinishMove(Galvorix.Core.Pdf.PlacedTextGroup original, Galvorix.Core.Pdf.PlacedTextGroup moved)
    {
        // Only a legacy group that the move left on its original id is re-keyed; anything else
        // passes through unchanged.
        if (!original.Id.StartsWith("legacy:", StringComparison.Ordinal)
            || moved.Id != original.Id) return moved;
        return moved with { Id = Galvorix.Core.Pdf.PlacedTextGroup.NewId(), SourceId = original.Id };   // decision 9
    }

    public void TrackTextBoxResized(string edge, bool moved, bool cancelled) =>
        _analytics?.Track("text_box_resized", Props(("edge", edge), ("moved", moved), ("cancelled", cancelled)));

    // MARK: Sprites

    /// <summary>The prepared placed-text sprite rows for the working file.</summary>
    public IReadOnlyList<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite> PlacedTextSprites => _renderer.Sprites;

    /// <summary>Rasterize one prepared sprite at the requested scale.</summary>
    public Task<byte[]> RenderPlacedTextSpriteAsync(Galvorix.Core.Pdf.PlacedTextDisplay.Sprite sprite, double pixelsPerPoint,
                                                    (double x, double y) pageOrigin) =>
        _renderer.RenderSpriteAsync(sprite, pixelsPerPoint, pageOrigin);

    // Test-only doors (internal): they run the host's own actions so tests exercise the real paths.

    /// <summary>Press Save in the main window.</summary>
    internal Task SaveForTestsAsync() => SaveAsync();
    /// <summary>Press Save As in the main window.</summary>
    internal Task SaveAsForTestsAsync() => SaveAsAsync();
    /// <summary>Save a flattened copy.</summary>
    internal Task SaveFlattenedCopyForTestsAsync() => SaveFlattenedCopyAsync();
    /// <summary>Open the organize workspace through its toolbar route.</summary>
    internal Task OrganizeForTestsAsync() => OrganizePagesAsync();
    /// <summary>Open the merge workspace through its toolbar route.</summary>
    internal Task MergeForTestsAsync() => MergePdfsAsync();
    /// <summary>Press Make Searchable in the main window.</summary>
    internal Task MakeSearchableForTestsAsync() => MakeSearchableAsync();
    /// <summary>Press Undo.</summary>
    internal Task UndoForTestsAsync() => UndoAsync();
    /// <summary>Press Redo.</summary>
    internal Task RedoForTestsAsync() => RedoAsync();
    /// <summary>Press Print and wait for it to finish.</summary>
    internal Task PrintBytesForTestsAsync() => PrintAsync();
    /// <summary>Press Open.</summary>
    internal Task OpenForTestsAsync() => OpenAsync();
    /// <summary>Press Import Photos.</summary>
    internal Task ImportPhotosForTestsAsync() => ImportPhotosAsync();
    /// <summary>Route Make Searchable through a scripted engine (a test-only recognizer).</summary>
    internal void UseOcrEngineForTests(GALVORIX.Services.Pdf.Ocr.IOcrEngine engine) =>
        _ocr = new GALVORIX.Services.Pdf.Ocr.OcrService(engine, null);
    /// <summary>The render service itself.</summary>
    internal GALVORIX.Services.Pdf.PdfRenderService RendererForTests => _renderer;

    /// <summary>The persisted bytes of the working copy.</summary>
    internal byte[] WorkingBytesForTests => _renderer.CurrentBytes;
    /// <summary>True when the shared document history still holds an undoable change.</summary>
    internal bool CanUndoDocumentForTests => _overlays.CanUndo;
    /// <summary>True when the shared document history still holds a redoable change.</summary>
    internal bool CanRedoDocumentForTests => _overlays.CanRedo;
    /// <summary>Depth of the shared document history.</summary>
    internal int OverlayUndoDepthForTests => _overlays.UndoDepth;
    /// <summary>
    /// Set a zoom the way the chrome does. A caller that must know when the scaled rendering has
    /// landed awaits this instead of assigning <see cref="PdfViewerViewModel.Zoom"/>.
    /// </summary>
    internal Task SetZoomForTestsAsync(double zoom) => SetZoomAsync(zoom);

    // ----- Page organize -------------------------------------------------------------------

    /// <summary>Whole-page Rotate (viewer ribbon + context menu): needs page permission and at least
    /// one page.</summary>
    public bool CanRotatePages => CanInsertPages && PageCount > 0;

    /// <summary>The ribbon tooltip / context-menu line when Rotate is unavailable; null when it is available.</summary>
    public string? RotateUnavailableReason
    {
        get
        {
            // The reasons are checked in order, so a missing page is reported before a permission
            // or a running recognition.
            if (!HasDocument || PageCount <= 0) return "There are no pages.";
            if (!(_permissions.CanModify && _permissions.CanOrganizePages))
                return "This document doesn't allow page editing.";
            if (IsOcrRunning) return "Wait for text recognition to finish.";
            return null;
        }
    }

    public static string RotateLabel(int number, Galvorix.Core.Pages.RotateDirection direction) =>
        $"Rotate page {number} {Galvorix.Core.Pages.PageRotate.EventDirection(direction)}";

    /// <summary>
    /// Commands are built on first use and then reused, so the same instance is handed out each
    /// time.
    /// </summary>
    public RelayCommand RotateLeftCommand => _rotateLeftCommand ??=
        new RelayCommand(() => RotatePageAsync(Galvorix.Core.Pages.RotateDirection.Left, source: "menu"), () => CanRotatePages);
    public RelayCommand RotateRightCommand => _rotateRightCommand ??=
        new RelayCommand(() => RotatePageAsync(Galvorix.Core.Pages.RotateDirection.Right, source: "menu"), () => CanRotatePages);
}
