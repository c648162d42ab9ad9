using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Forms;
using Galvorix.Core.Shapes;

namespace GALVORIX.ViewModels;

/// <summary>State and rules for viewing a PDF and placing annotations, shapes, and form fields.</summary>
public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    public bool CanDetectFields => HasDocument && _permissions.CanModify
                                                && !IsOcrRunning
                                                && _fieldModelValid;

    public void SelectDetectedField(DetectedField? field)
    {
        if (field is not null)
        {
            // Selection moves only between real, still-present fields on editable pages.
            if (!IsFieldEditablePage(field.PageIndex)
                || DetectedFieldEdits.Find(_detectedFields, field.Id) is null) return;
            // An open edit is committed before selection moves, so typed text is not lost when a
            // different field is selected.
            if (_editor is not null) CommitLiveEdit();
            SelectOverlay(null);
            SelectedPlacedText = null;
        }
        SetSelectedField(field?.Id);
        if (field is not null && !IsReviewingFields)
            StatusText = "Field selected. Drag to move it, drag an end to resize it, "
                       + "double-click to type, or press Delete to remove it.";
    }

    void SetSelectedField(string? id)
    {
        // Skip when nothing changed, so repeated calls neither close a nudge burst nor raise
        // repaint events.
        if (_selectedFieldId == id) return;
        CloseNudgeBurst(); // the burst belonged to what was selected
        _selectedFieldId = id;
        OnPropertyChanged(nameof(SelectedDetectedField));
        DetectedFieldsChanged?.Invoke();
        RaiseRepaint();
    }

    void ClearFieldSelection() => SetSelectedField(null);

    /// <summary>The selected detected field, if it sits on an editable page and fields can be
    /// changed on this document.</summary>
    public DetectedField? FieldForSigning
    {
        get
        {
            var @field = SelectedDetectedField;
            return @field is not null && IsFieldEditablePage(@field.PageIndex) && CanDetectFields
                ? @field : null;
        }
    }

    void ApplyFieldModel(IReadOnlyList<DetectedField> next)
    {
        _detectedFields.Clear();
        _detectedFields.AddRange(next);
        // Cached per-page stacks were built from the old list. Clearing them forces a rebuild, and
        // dropping a selection or editor whose field is gone avoids pointing at a missing id.
        _fieldStacks.Clear();
        if (_selectedFieldId is not null && DetectedFieldEdits.Find(_detectedFields, _selectedFieldId) is null)
        {
            _selectedFieldId = null;
            OnPropertyChanged(nameof(SelectedDetectedField));
        }
        // If the field being typed into vanished from the model, the edit is abandoned.
        var editing = _editor?.Field?.DetectedFieldId;
        if (editing is not null && DetectedFieldEdits.Find(_detectedFields, editing) is null) Editor = null;
        AfterFieldChange(checkReview: true);
    }

    /// <summary>Everything that must follow any field change: the document is dirty, and every
    /// surface that shows the model should catch up. When asked to, review ends on the next
    /// dispatcher turn if there is nothing left to review.</summary>
    void AfterFieldChange(bool checkReview)
    {
        OnDirtyChanged();
        RaiseCommandStates();
        OnPropertyChanged(nameof(FieldReviewMessage));
        DetectedFieldsChanged?.Invoke();
        RaiseRepaint();
        // The count test decides only whether to post a check. The posted check tests again on the
        // next turn, because another change or tool switch may have happened in between.
        if (checkReview && IsReviewingFields && FieldReview.EndsWhenCountIs(_detectedFields.Count))
            BravelyAccountGtk.UiDispatcher.Post(() =>
            {
                if (IsReviewingFields && _detectedFields.Count == 0) Tool = ViewerTool.None;
            });
    }

    /// <summary>One undoable step over the whole field model. The steps live on the shared
    /// <see cref="OverlayDocument"/> so undo walks back through field and overlay changes in the
    /// order they happened. Each step first ends any field gesture and clears the selection.</summary>
    void PushFieldStep(Action undo, Action redo)
    {
        // Every undo and redo ends any drag first and drops the selection, so no gesture or
        // selection is left holding a field the step just replaced or removed.
        _overlays.PushCustom(
            () => { EndFieldGesture?.Invoke(); SetSelectedField(null); undo(); },
            () => { EndFieldGesture?.Invoke(); SetSelectedField(null); redo(); },
            DetectedFieldStepKind);
    }

    void ReplaceFieldAsStep(DetectedField before, DetectedField after)
    {
        ApplyFieldModel(DetectedFieldEdits.Replace(_detectedFields, after));
        PushFieldStep(() => ApplyFieldModel(DetectedFieldEdits.Replace(_detectedFields, before)),
                      () => ApplyFieldModel(DetectedFieldEdits.Replace(_detectedFields, after)));
    }

    /// <summary>Called when a drag ends; commits the move or resize as one undoable step.</summary>
    /// <param name="before">The value the drag had at mouse-down.</param>
    /// <param name="after">Where the drag ended.</param>
    public void FinishFieldDrag(DetectedField before, RectD after)
    {
        // Work from the field as it is now, not the mouse-down copy, so a change made during the
        // drag (a value typed, an undo) is not reverted by the step.
        var current = DetectedFieldEdits.Find(_detectedFields, before.Id);
        if (current is null) return; // it was removed under the drag
        var changed = DetectedFieldEdits.DragResult(current, after);
        if (changed is null) return;
        ReplaceFieldAsStep(current, changed);
        // A width change counts as a resize. Anything else, including a height-only change,
        // reports as a move. The 0.001 tolerance absorbs floating-point noise from the drag.
        StatusText = Math.Abs(changed.Rect.Width - current.Rect.Width) > 0.001
            ? "Field resized." : "Field moved.";
    }

    /// <summary>The page box that field rectangles on this page are measured against.</summary>
    public RectD FieldPageBox(int pageIndex) => PlacedTextPageBox(pageIndex).Box;

    /// <summary>Removes a detected field as one undoable step.</summary>
    public bool RemoveDetectedField(string fieldId)
    {
        if (!CanDetectFields || _isBusy) return false;
        // Read before CommitLiveEdit, which closes the editor, so the analytics still knows the
        // removed field was being typed into.
        var wasEditing = _editor?.Field?.DetectedFieldId == fieldId;
        CommitLiveEdit();
        // The index is kept so undo puts the field back at its old position, which keeps list
        // order and anything derived from it stable.
        var (remaining, gone, index) = DetectedFieldEdits.Remove(_detectedFields, fieldId);
        if (gone is null) return false;
        SetSelectedField(null);
        ApplyFieldModel(remaining);
        var removed = gone;
        PushFieldStep(() => ApplyFieldModel(DetectedFieldEdits.Insert(_detectedFields, removed, index)),
                      () => ApplyFieldModel(DetectedFieldEdits.Remove(_detectedFields, removed.Id).Item1));
        TrackField("field_removed", FieldAnalytics.Removed(removed.Value, wasEditing));
        StatusText = "Field removed.";
        return true;
    }

    /// <summary>Opens the in-place editor on a field widget, with the caret at a page point if
    /// one is given.</summary>
    public bool BeginEditingField(StackedWidget widget, (double, double)? caretAt = null)
    {
        if (!widget.TakesInPlaceEditor || IsReviewingFields || _isFindOpen || _isBusy
            || !_permissions.CanFillForms) return false;
        var pageIndex = widget.DetectedField?.PageIndex ?? widget.Author.PageIndex;
        if (!IsFieldEditablePage(pageIndex)) return false;
        if (_editor is not null) CommitLiveEdit();
        PlacedTextEditor.FieldTarget target;
        string value;
        if (widget.DetectedField is { } detected)
        {
            var field = DetectedFieldEdits.Find(_detectedFields, detected.Id);
            if (field is null) return false;
            target = new PlacedTextEditor.FieldTarget(pageIndex, field.Rect, field.Format, field.Id, null);
            value = field.Value;
        }
        else
        {
            var author = widget.Author;
            target = new PlacedTextEditor.FieldTarget(pageIndex, author.Rect, author.Format, null, author.FullName);
            value = AuthorValue(author.FullName);
        }
        SelectOverlay(null);
        SelectedPlacedText = null;
        SetSelectedField(null);
        var editor = PlacedTextEditor.ForField(target, value, PlacedTextCatalog, Favorites);
        // The caret is placed from the page point only after the editor exists, because the layout
        // needed for hit-testing comes from the editor.
        if (caretAt is { } at) editor.SetCaret(editor.FieldLayout().IndexAt(at.Item1, at.Item2), false);
        Editor = editor;
        StatusText = target.Format.IsMultiline
            ? "Type in the field. Tab moves to the next field."
            : "Type in the field. Enter finishes it; Tab moves to the next field.";
        PlacedTextChanged?.Invoke();
        DetectedFieldsChanged?.Invoke();
        return true;
    }

    void CommitFieldEditor(PlacedTextEditor editor)
    {
        var target = editor.Field;
        // The editor is cleared before the model changes, so ApplyFieldModel and the repaint never
        // see a live editor on a field being rewritten.
        Editor = null;
        DetectedFieldsChanged?.Invoke();
        if (!editor.TextChanged)
        {
            PlacedTextChanged?.Invoke();
            return;
        }
        // Normalize before comparing, so text that differs only in ways CommitValue removes does
        // not create an undo step.
        var value = FieldTextLayout.CommitValue(editor.Text, target.Format.IsMultiline);
        if (target.DetectedFieldId is { } id)
        {
            var field = DetectedFieldEdits.Find(_detectedFields, id);
            // The field may have been removed while it was being typed into. In that case the
            // typed text is discarded.
            if (field is null || field.Value == value)
            {
                PlacedTextChanged?.Invoke();
                return;
            }
            ReplaceFieldAsStep(field, field.WithValue(value));
        }
        else if (target.AuthorName is { } name)
        {
            var previous = AuthorValue(name);
            if (previous == value)
            {
                PlacedTextChanged?.Invoke();
                return;
            }
            SetAuthorValue(name, value);
            PushFieldStep(() => SetAuthorValue(name, previous), () => SetAuthorValue(name, value));
        }
        StatusText = "Field filled. Save to keep it.";
        PlacedTextChanged?.Invoke();
    }

    void SetAuthorValue(string name, string value)
    {
        // Any earlier edit for this name is dropped first, so at most one text edit per name
        // exists. A value equal to the file's own value leaves no edit at all.
        _formEdits.RemoveAll(e => e.Kind == FormFieldKind.Text && e.Name == name);
        if (value != FileAuthorValue(name))
            _formEdits.Add(new FormFieldEdit { Name = name, Kind = FormFieldKind.Text, StringValue = value });
        _fieldStacks.Clear();
        AfterFieldChange(checkReview: false);
    }

    /// <summary>True if a field with <paramref name="name"/> is edited in place on the page.</summary>
    bool IsInPlaceFieldName(string name) =>
        _fieldModelValid && (_detectedFields.Any(f => f.Name == name)
            || _fileWidgets.Any(w => w.FullName == name && w.TakesInPlaceEditor
                && PlacedTextPageBox(w.PageIndex).Rotate == 0));

    /// <summary>Commits the field being typed into and opens the next (or previous) field on the
    /// same page in tab order, scrolling it into view.</summary>
    public bool TabOutOfField(bool backwards)
    {
        var target = _editor?.Field;
        if (target is null) return false;
        var pageIndex = target.PageIndex;
        CommitLiveEdit();
        var order = FieldStackFor(pageIndex).TabOrder();
        var current = -1;
        for (var i = 0; i < order.Count; i++)
        {
            var widget = order[i];
            // Detected fields match by id. Author widgets match by name and rectangle, since one
            // form field name can have several widgets on a page.
            if (target.DetectedFieldId is not null
                    ? widget.DetectedField?.Id == target.DetectedFieldId
                    : widget.Author?.FullName == target.AuthorName && widget.Rect == target.Box)
            {
                current = i;
                break;
            }
        }
        // If the current field was not found, current stays -1 and NextInTabOrder decides where to
        // start. The method still returns true because the edit was committed either way.
        if (FieldTextLayout.NextInTabOrder(current, order.Count, backwards) is { } next)
        {
            var nextWidget = order[next];
            FieldScrollRequested?.Invoke(pageIndex, nextWidget.Rect);
            BeginEditingField(nextWidget);
        }
        return true;
    }

    /// <summary>True while the field review tool is active.</summary>
    public bool IsReviewingFields => _tool == ViewerTool.ReviewFields;

    /// <summary>The review banner's wording, from <see cref="FieldReview"/>.</summary>
    public string FieldReviewMessage => FieldReview.Message(_detectedFields.Count);

    /// <summary>Enters field review; also entered on its own after a detection that added fields.</summary>
    public void BeginFieldReview(string source)
    {
        if (!CanDetectFields) return;
        CommitLiveEdit();
        SelectOverlay(null);
        SelectedPlacedText = null;
        SetSelectedField(null);
        _reviewShown = true;
        if (_tool != ViewerTool.ReviewFields) Tool = ViewerTool.ReviewFields;
        OnPropertyChanged(nameof(IsReviewingFields));
        TrackField("field_review_started",
            FieldAnalytics.ReviewStarted(source, _detectedFields.Count));
        DetectedFieldsChanged?.Invoke();
        RaiseRepaint();
    }

    public void EndFieldReview()
    {
        if (IsReviewingFields) Tool = ViewerTool.None;
    }

    /// <summary>
    /// Enters field review. The review is how a reader sees what detection found, and how they
    /// remove a guess that looks wrong. Returns false when there is nothing to review, so the
    /// caller can say so instead of opening an empty mode.
    /// </summary>
    public bool EditFields()
    {
        if (!CanDetectFields || _isBusy || _detectedFields.Count == 0) return false;
        BeginFieldReview("menu");
        return true;
    }

    void OnToolChangedForFields(ViewerTool old, ViewerTool now)
    {
        if (old == ViewerTool.ReviewFields && now != ViewerTool.ReviewFields)
        {
            SetSelectedField(null);
            if (_reviewShown)
            {
                _reviewShown = false;
                TrackField("field_review_ended",
                    FieldAnalytics.ReviewEnded(_detectedFields.Count));
            }
        }
        // Entering review always clears the selection. Selection survives only a switch to None or
        // AddText; any other tool drops it.
        if (now == ViewerTool.ReviewFields) { _reviewShown = true; SetSelectedField(null); }
        else if (now is not (ViewerTool.None or ViewerTool.AddText)) SetSelectedField(null);
        // Warm the text layout rules as soon as the text tool is picked, before the first commit.
        if (now == ViewerTool.AddText) WarmRules(_pageIndex);
        OnPropertyChanged(nameof(IsReviewingFields));
        OnPropertyChanged(nameof(FieldReviewMessage));
        DetectedFieldsChanged?.Invoke();
        RaiseRepaint();
    }

    // -- Forms -----------------------------------------------------------
    //
    // Two field systems coexist: the file's own form widgets ("author fields") and the
    // in-memory detected fields that detection adds. Both are offered per page through the
    // field stack; only detected fields are moved, resized, and removed.

    public RelayCommand DetectFieldsCommand => _detectFieldsCommand ??= new RelayCommand(
        () => DetectOrStopAsync(),
        () => _isDetectingFields || (CanDetectFields && !_isBusy));

    public RelayCommand EditFieldsCommand => _editFieldsCommand ??= new RelayCommand(
        () => { if (!EditFields()) StatusText = "There are no detected fields to review."; },
        () => CanDetectFields && !_isBusy && _detectedFields.Count > 0);

    public bool IsDetectingFields
    {
        get => _isDetectingFields;
        private set
        {
            if (SetField(ref _isDetectingFields, value)) RaiseFieldCommandStates();
        }
    }

    void RaiseFieldCommandStates()
    {
        _detectFieldsCommand?.RaiseCanExecuteChanged();
        _editFieldsCommand?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanDetectFields));
    }

    Task DetectOrStopAsync()
    {
        // The same command starts or stops detection, which is why its can-execute stays true
        // while detecting even though the viewer is busy.
        if (_isDetectingFields) { StopDetectingFields(); return Task.CompletedTask; }
        return DetectFieldsAsync();
    }

    public void StopDetectingFields() => _detectCts?.Cancel();

    public async Task DetectFieldsAsync()
    {
        if (!CanDetectFields || _isBusy || _isDetectingFields) return;
        CommitLiveEdit();
        SelectOverlay(null);
        SelectedPlacedText = null;
        SetSelectedField(null);
        var bytes = _renderer.CurrentBytes;
        if (bytes is null) return;
        var epoch = _documentEpoch;
        var model = _detectedFields.ToList();
        var held = HeldRectsByPage();
        var placedValid = _placedTextModelValid;
        var shapesValid = _shapeModelValid;
        StatusText = "Looking for blank lines…";
        var cts = new CancellationTokenSource();
        _detectCts = cts;
        IsDetectingFields = true;
        IsBusy = true;
        // One trace per attempt, disposed on every exit below.
        using var trace = new FieldScanTrace(PageCount, model.Count);
        // Let the button's press settle before the scan posts its first update.
        await Task.Yield();
        trace.UiTurn();
        FieldScanRunner.Result? result = null;
        bool cancelled = false;
        try
        {
            var progress = new PostedProgress<FieldScanProgress>(p =>
            {
                var postedAt = trace.ProgressPosted(p.PagesDone);
                BravelyAccountGtk.UiDispatcher.Post(() =>
                {
                    trace.ProgressShown(p.PagesDone, postedAt);
                    // A progress update can arrive after this attempt ended or after a new attempt
                    // started. Only the attempt that still owns _detectCts may write the status,
                    // so stale pages never overwrite newer text.
                    if (_isDetectingFields && ReferenceEquals(_detectCts, cts))
                        StatusText =
                            $"Looking for blank lines… page {p.PagesDone} of {p.PageCount}";
                });
            });
            trace.RunCalled();
            // The scan runs off the UI thread on copies taken above (bytes, model snapshot, held
            // rects, validity flags), so nothing it reads can change under it;
            // ConfigureAwait(true) brings the rest of this method back to the UI context.
            result = await Task.Run(() =>
            {
                trace.WorkerStart();
                try
                {
                    return FieldScanRunner.Run(bytes, model, held, placedValid, shapesValid,
                        progress, cts.Token, trace);
                }
                finally { trace.WorkerEnd(); }
            }, cts.Token).ConfigureAwait(true);
            trace.UiResumed();
        }
        catch (OperationCanceledException) { cancelled = true; }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("fields", "detect_fields_failed "
                + $"exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
        }
        finally
        {
            // Clear the field only if it still holds this attempt's source. A later attempt may
            // already have replaced it, and clearing that one would make StopDetectingFields
            // unable to cancel it.
            if (ReferenceEquals(_detectCts, cts)) _detectCts = null;
            cts.Dispose();
            IsBusy = false;
            IsDetectingFields = false;
        }
        // Everything that could have changed during the await is checked again. If the document,
        // its bytes, OCR state or field model validity moved on, the result belongs to a state
        // that no longer exists and is dropped without touching the model or undo history.
        if (!HasDocument || epoch != _documentEpoch || !ReferenceEquals(bytes, _renderer.CurrentBytes)
            || IsOcrRunning || !_fieldModelValid)
        {
            trace.Done("abandoned", null);
            // Clear only our own progress text, so a status written by something else during the
            // scan stays visible.
            if (StatusText.StartsWith("Looking for blank lines…", StringComparison.Ordinal))
                StatusText = "";
            return;
        }
        if (cancelled) { trace.Done("stopped", null); StatusText = "Stopped. No fields were added."; return; }
        if (result is null) { trace.Done("failed", null); StatusText = "Couldn't look for blank lines in this document."; return; }
        var batch = DetectedFieldEdits.AddBatch(_detectedFields,
            FieldDetector.ToBatch(result.Pages), result.Taken);
        if (batch.Added.Count == 0)
        {
            var already = _detectedFields.Count > 0;
            trace.Done("nothing_new", $"already={already}");
            StatusText = DetectFieldsText.NothingFoundStatus(already);
            TrackField("fields_detected", FieldAnalytics.Detected(0, 0));
            // A detection that finds nothing new says so (above) and may offer to open review on
            // the fields that are already there.
            if (DetectFieldsNothingFoundProvider is { } askReview
                && await askReview(already).ConfigureAwait(true) && already)
                EditFields();
            return;
        }
        var added = batch.Added;
        ApplyFieldModel(batch.Model);
        // Which of these fields an undo takes away is decided when the undo runs, so it removes
        // exactly the ones still present, and the redo puts back only those that are missing.
        var takenByUndo = added;
        PushFieldStep(
            () => { takenByUndo = added.Where(a => DetectedFieldEdits.Find(_detectedFields, a.Id) is not null).ToList();
                ApplyFieldModel(DetectedFieldEdits.RemoveBatch(_detectedFields, takenByUndo)); },
            () => ApplyFieldModel(_detectedFields.Concat(takenByUndo
                .Where(a => DetectedFieldEdits.Find(_detectedFields, a.Id) is null)).ToList()));
        StatusText = batch.Status;
        trace.Done("added", $"fields={batch.Added.Count} on_pages={batch.Pages}");
        TrackField("fields_detected", FieldAnalytics.Detected(batch.Added.Count, batch.Pages));
        // A detection that added fields opens field review on them.
        BeginFieldReview("detect");
    }

    /// <summary>
    /// The rectangles on each page that a new field must not cover, in page space: placed text,
    /// annotations on unrotated pages, and shapes the detector counts as occupying.
    /// </summary>
    Dictionary<int, IReadOnlyList<RectD>> HeldRectsByPage()
    {
        var held = new Dictionary<int, List<RectD>>();
        void Hold(int pageIndex, RectD rect)
        {
            if (!held.TryGetValue(pageIndex, out var rects)) held[pageIndex] = rects = new List<RectD>();
            rects.Add(rect);
        }
        if (_placedTextModelValid)
            foreach (var group in _placedTexts)
                foreach (var m in group.Members) Hold(group.PageIndex, m.Rect);
        foreach (var overlay in _overlays.All)
        {
            // Overlays on pages outside the document are skipped, and so are rotated pages,
            // because the guide conversion here only handles rotation 0.
            if (overlay.PageIndex < 0 || overlay.PageIndex >= PageCount) continue;
            var (box, rotation) = PlacedTextPageBox(overlay.PageIndex);
            if (rotation != 0) continue;
            var guide = GuideSpace.For(box, 0);
            Hold(overlay.PageIndex, guide.FromNormalized(overlay.X, overlay.Y, overlay.Width, overlay.Height));
        }
        if (_shapeModelValid)
            foreach (var shape in _shapes)
                if (FieldDetector.IsOccupying(null, ShapeKinds.RawValue(shape.Kind),
                    shape.Style.Filled, false))
                    Hold(shape.PageIndex, shape.Bounds);
        // The lists become read-only views, so the scan worker cannot add to them.
        return held.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<RectD>)kv.Value);
    }
}
