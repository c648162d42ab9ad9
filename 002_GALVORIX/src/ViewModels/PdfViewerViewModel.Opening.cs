using System.Windows.Input;
using GALVORIX;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;

namespace GALVORIX.ViewModels;

/// <summary>State of the title-bar save indicator (the Google-Docs "Saved" hint).</summary>
public enum SaveState
{
    /// <summary>Nothing pending — every edit has reached disk.</summary>
    Saved,
    /// <summary>A save is writing right now.</summary>
    Saving,
    /// <summary>Edits exist that aren't on disk yet.</summary>
    Unsaved,
}

/// <summary>
/// UI-free view model of the PDF viewer: opens and renders a document, exposes the annotation
/// tools and the Find panel, and tracks the save state.
/// </summary>
public sealed partial class PdfViewerViewModel : ViewModelBase, GALVORIX.Teams.ITeamDocumentSource
{
    // ---------- display properties ----------

    private void RaiseRepaint()
    {
        OnPropertyChanged(nameof(PagePng));
        RaisePictureBar();
    }

    public int PageIndex
    {
        get => _pageIndex;
        private set { if (SetField(ref _pageIndex, value)) { OnPropertyChanged(nameof(PageLabel)); RaiseCommandStates(); } }
    }

    /// <summary>"Page 2 of 5" — 1-based for the user.</summary>
    public string PageLabel => HasDocument ? $"Page {_pageIndex + 1} of {PageCount}" : "—";

    /// <summary>Compact "2 / 5" for toolbar labels.</summary>
    public string PageCounter => HasDocument ? $"{_pageIndex + 1} / {PageCount}" : "—";

    public double Zoom
    {
        get => _zoom;
        private set { if (SetField(ref _zoom, value)) OnPropertyChanged(nameof(ZoomLabel)); }
    }

    /// <summary>
    /// Example: a zoom of 1.25 shows "125%".
    /// </summary>
    public string ZoomLabel => $"{Math.Round(_zoom * 100)}%";

    public ViewerTool Tool
    {
        get => _tool;
        set
        {
            // While Find is open only the Browse tool is allowed.
            if (_isFindOpen && value != ViewerTool.None) return;
            // Make-searchable locks text editing.
            if (IsOcrRunning && value != ViewerTool.None) return;
            // Switching away from Edit Text commits an in-progress live edit first (Google Docs-style).
            if (value != _tool && _editor != null) CommitLiveEdit();
            // Leaving the crop tool commits the current crop (Google Docs commits on deselect).
            if (value != _tool) CommitCrop();
            // Captured before SetField overwrites the field, because the form-field hook needs
            // both the old and the new tool.
            var previousTool = _tool;
            if (SetField(ref _tool, value))
            {
                ClearPageTextSelection();
                OnToolChangedForFields(previousTool, value);
                // Only Browse and Add Text keep a selected placed text.
                var keepsTextNote = value == ViewerTool.None || value == ViewerTool.AddText;
                // A placed text stays selected only under Browse or Add Text.
                if (!keepsTextNote && _selectedPlacedText != null) SelectedPlacedText = null;
                if (value != ViewerTool.None && _selectedOverlay != null)
                    SelectOverlay(null);
                // Signature-field boxes aren't a working state — leaving the tool clears stragglers.
                if (value != ViewerTool.SignatureField && _placedFields.Count > 0)
                {
                    // The active index is reset to -1 together with the list, so it never points
                    // past an empty list.
                    _placedFields.Clear();
                    _activeFieldIndex = -1;
                    FieldsChanged();
                }
                // The held "last edited word" belongs to the Edit Text tool.
                if (value != ViewerTool.EditText) ForgetHeldTextEdit();
                OnPropertyChanged(nameof(IsFreehandActive));
                OnPropertyChanged(nameof(IsHighlightActive));
                OnPropertyChanged(nameof(IsTextActive));
                OnPropertyChanged(nameof(IsPlacingSignatureField));
                OnPropertyChanged(nameof(ToolHint));
                RaisePictureBar();
                OnToolChangedForShapes(value);
            }
        }
    }

    /// <summary>One-line message for the shell's notice bar (e.g. "document has edits").</summary>
    public string? Notice { get => _notice; private set => SetField(ref _notice, value); }

    public bool IsFreehandActive => _tool == ViewerTool.Freehand;
    public bool IsHighlightActive => _tool == ViewerTool.Highlight;
    public bool IsTextActive => _tool == ViewerTool.TextNote;

    /// <summary>The shell hint line under the toolbar — swaps with the active tool. Empty for Select.</summary>
    public string ToolHint => _tool switch
    {
        ViewerTool.Highlight => "Drag across the text you want to highlight.",
        ViewerTool.Freehand => "Draw directly on the page.",
        ViewerTool.TextNote => "Click where you want to add a note.",
        ViewerTool.AddText => "Click the page to add text.",
        ViewerTool.Signature => "Click where you want to place your signature.",
        ViewerTool.SignatureField => "Drag a box where they should sign, then we'll create the link.",
        ViewerTool.EditText => "Click a word to edit or delete it, or drag across text to select a block.",
        _ => string.Empty,
    };

    /// <summary>True while the signature-link tool is active — rubber-band drags then mean "draw a box".</summary>
    public bool IsPlacingSignatureField => _tool == ViewerTool.SignatureField;

    /// <summary>
    /// The first annotation-palette swatch at the note-background alpha.
    /// </summary>
    public static uint DefaultNoteBackgroundArgb =>
        (AnnotationPalette[0] & 0xFFFFFFu) | NoteBackgroundAlpha;

    // ---------- annotation colors (one palette for freehand ink and highlights) ----------

    /// <summary>
    /// The shell's palette picker. Stored as an index (clamped) rather than a raw ARGB so the swatch
    /// row can bind a checkmark to it; the two computed properties below resolve it.
    /// </summary>
    public int AnnotationColorIndex
    {
        get => _annotationColorIndex;
        set
        {
            // Out-of-range picks snap to the ends rather than throwing. Example: -1 selects swatch
            // 0.
            int clamped = Math.Clamp(value, 0, AnnotationPalette.Length - 1);
            if (SetField(ref _annotationColorIndex, clamped))
            {
                OnPropertyChanged(nameof(SelectedInkArgb));
                OnPropertyChanged(nameof(SelectedHighlightArgb));
            }
        }
    }

    /// <summary>The effective freehand-ink color — the opaque palette pick, used for the live stroke.</summary>
    public uint SelectedInkArgb => AnnotationPalette[_annotationColorIndex];

    /// <summary>
    /// <see cref="SelectedInkArgb"/> at the translucent highlight alpha.
    /// </summary>
    public uint SelectedHighlightArgb => (AnnotationPalette[_annotationColorIndex] & 0xFFFFFFu) | HighlightAlpha;

    /// <summary>Picks the annotation palette color by index.</summary>
    public void SelectAnnotationColor(int index)
    {
        AnnotationColorIndex = index;
    }

    // ---------- document state ----------

    public bool IsBusy { get => _isBusy; private set { if (SetField(ref _isBusy, value)) RaiseCommandStates(); } }

    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    /// <summary>Saved signature library.</summary>
    public SavedSignature[] Library
    {
        get => _library;
        private set => SetField(ref _library, value);
    }

    /// <summary>Any local edit that still needs a save: marks, form edits, placed text, shapes or
    /// detected fields.</summary>
    public bool HasUnsavedMarks =>
        MarksDirty || _formEdits.Count > 0 || PlacedTextDirty || ShapesDirty || DetectedFieldsDirty;

    /// <summary>Everything <see cref="HasUnsavedMarks"/> covers PLUS edits already baked into the
    /// open file but not yet written back (<c>_pagesDirty</c>).</summary>
    public bool HasUnsavedChanges => HasUnsavedMarks || _pagesDirty;

    /// <summary>Title-bar save indicator state. Private setter — the model owns the lifecycle.</summary>
    public SaveState SaveState
    {
        get => _saveState;
        private set { if (SetField(ref _saveState, value)) { OnPropertyChanged(nameof(SaveStateLabel)); OnPropertyChanged(nameof(IsUnsaved)); OnPropertyChanged(nameof(IsSaving)); } }
    }

    /// <summary>"Saved" / "Saving…" / "Unsaved changes" — the exact Google-Docs wording.</summary>
    public string SaveStateLabel => _saveState switch
    {
        SaveState.Saving => "Saving…",
        SaveState.Unsaved => "Unsaved changes",
        _ => "Saved",
    };

    /// <summary>True when edits are pending.</summary>
    public bool IsUnsaved => _saveState == SaveState.Unsaved;

    /// <summary>True while a save is in flight (so the chip can pulse).</summary>
    public bool IsSaving => _saveState == SaveState.Saving;

    /// <summary>
    /// Fires whenever local edits land or disappear: notes the history edit, drops the ink masks,
    /// updates the save state and schedules the autosave.
    /// </summary>
    private void OnDirtyChanged()
    {
        NoteDocumentHistoryEdit();
        InvalidateInkMasks();
        OnPropertyChanged(nameof(HasUnsavedMarks));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        // A save in flight keeps showing Saving; its own completion decides the next state, so an
        // edit that lands mid-save is not shown as Saved early.
        if (_saveState != SaveState.Saving)
            SaveState = HasUnsavedChanges && HasDocument ? SaveState.Unsaved : SaveState.Saved;
        // Every dirty change, including one that clears edits, re-arms the autosave.
        ScheduleAutosave();
    }

    // ---------- form filling ----------

    public bool HasFormFields => _formFields.Length > 0;
    public int FormFieldCount => _formFields.Length;
    public string FillFormButtonLabel => $"Fill form ({_formFields.Length})";

    // ---------- commands ----------

    public RelayCommand OpenCommand { get; }
    /// <summary>
    /// Print the working copy through the host's print dialog. Typed as the plain interface so the
    /// shell binds it straight.
    /// </summary>
    public ICommand PrintCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand SaveAsCommand { get; }
    public RelayCommand SaveFlattenedCopyCommand { get; }
    public RelayCommand ProtectWithPasswordCommand { get; }
    public RelayCommand ScanFromPhoneCommand { get; }
    public RelayCommand ImportPhotosCommand { get; }
    public RelayCommand MergePdfsCommand { get; }
    public RelayCommand NextPageCommand { get; }
    public RelayCommand PrevPageCommand { get; }
    public RelayCommand ZoomInCommand { get; }
    public RelayCommand ZoomOutCommand { get; }
    public RelayCommand ZoomFitCommand { get; }
    public RelayCommand UndoCommand { get; }
    public RelayCommand RedoCommand { get; }
    public RelayCommand CaptureSignatureCommand { get; }
    public RelayCommand CloseDocumentCommand { get; }

    /// <summary>Open the "Recent changes" / History panel and start loading.</summary>
    public RelayCommand OpenHistoryCommand { get; }

    /// <summary>Sign &amp; send the current document.</summary>
    public RelayCommand SendForSignatureCommand { get; }

    public RelayCommand SetToolNoneCommand { get; }
    public RelayCommand SetToolHighlightCommand { get; }
    public RelayCommand SetToolFreehandCommand { get; }
    public RelayCommand SetToolTextCommand { get; }
    public RelayCommand SetToolAddTextCommand { get; }
    public RelayCommand SetToolEditTextCommand { get; }
    /// <summary>Fill the open PDF's form fields in place.</summary>
    public RelayCommand FillFormCommand { get; }
    public RelayCommand OrganizePagesCommand { get; }

    /// <summary>Recognize the open document's scan pages into an invisible, editable text layer.</summary>
    public RelayCommand MakeSearchableCommand { get; }

    /// <summary>
    /// The Find panel's "make searchable" strip: kicks off the same OCR job the Tools menu runs.
    /// </summary>
    public RelayCommand MakeSearchableFromFindCommand { get; }

    // ---------- make searchable (invisible OCR text layer) ----------

    /// <summary>Progress of the whole make-searchable job, 0..1.</summary>
    public double OcrProgress
    {
        get => _ocrProgress;
        private set => SetField(ref _ocrProgress, value);
    }

    public RelayCommand CancelMakeSearchableCommand { get; }

    /// <summary>True while an OCR job is running.</summary>
    public bool IsOcrRunning
    {
        get => _isOcrRunning;
        private set
        {
            if (SetField(ref _isOcrRunning, value))
            {
                // Editing stays off while the job owns the document.
                if (value)
                {
                    // Setting None passes the setter's OCR guard, which blocks every other tool
                    // while the job runs.
                    Tool = ViewerTool.None;
                    SelectOverlay(null);
                    SelectedPlacedText = null;
                    ClearShapeSelection();
                }
                OnPropertyChanged(nameof(CanEditShapes));
                OnPropertyChanged(nameof(CanEditPictures));
                SetToolHighlightCommand.RaiseCanExecuteChanged();
                SetToolFreehandCommand.RaiseCanExecuteChanged();
                SetToolTextCommand.RaiseCanExecuteChanged();
                SetToolAddTextCommand.RaiseCanExecuteChanged();
                SetToolEditTextCommand.RaiseCanExecuteChanged();
                RaisePictureBar();
                RaiseCommandStates();
                CancelMakeSearchableCommand.RaiseCanExecuteChanged();
                InsertBlankPageCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanInsertPages));
            }
        }
    }

    /// <summary>No-op unless a job runs. Cancels the running job; the pages recognized so far are kept.</summary>
    public void CancelMakeSearchable()
    {
        if (!IsOcrRunning) return;
        StatusText = "Stopping… keeping the pages recognized so far.";
        // The token source may already be disposed by a job that just finished; the job is over
        // either way.
        try { _ocrCts?.Cancel(); }
        catch (ObjectDisposedException) { /* finished racing us — fine */ }
    }

    public RelayCommand OpenFindCommand { get; }
    public RelayCommand CloseFindCommand { get; }
    public RelayCommand FindNextCommand { get; }
    public RelayCommand FindPrevCommand { get; }

    public bool IsFindOpen
    {
        get => _isFindOpen;
        private set
        {
            if (SetField(ref _isFindOpen, value))
            {
                OnPropertyChanged(nameof(SearchCountLabel));
                SetToolHighlightCommand.RaiseCanExecuteChanged();
                SetToolFreehandCommand.RaiseCanExecuteChanged();
                SetToolTextCommand.RaiseCanExecuteChanged();
                SetToolAddTextCommand.RaiseCanExecuteChanged();
                SetToolEditTextCommand.RaiseCanExecuteChanged();
                InsertImageCommand.RaiseCanExecuteChanged();
                RaisePictureBar();
            }
        }
    }

    public string FindText
    {
        get => _findText;
        set
        {
            if (SetField(ref _findText, value ?? string.Empty))
                ScheduleSearch();
        }
    }

    public bool FindCaseSensitive
    {
        get => _findCaseSensitive;
        set { if (SetField(ref _findCaseSensitive, value)) ScheduleSearch(immediate: true); }
    }

    public bool FindWholeWord
    {
        get => _findWholeWord;
        set { if (SetField(ref _findWholeWord, value)) ScheduleSearch(immediate: true); }
    }

    /// <summary>True while a search is still scanning pages.</summary>
    public bool IsSearchIndexing
    {
        get => _findIndexing;
        private set { if (SetField(ref _findIndexing, value)) OnPropertyChanged(nameof(SearchCountLabel)); }
    }

    public int SearchTotalCount => _matches.Count;
    public int SearchCurrentIndex => _findCurrentIndex;

    /// <summary>"3 of 12" / "No results" / empty when the query is blank.</summary>
    public string SearchCountLabel
    {
        get
        {
            if (string.IsNullOrEmpty(_findText)) return string.Empty;
            // An empty match list reads as still searching until indexing ends, so "No results"
            // never shows early.
            if (_matches.Count == 0) return _findIndexing ? "Searching…" : "No results";
            // The index is 0-based, so the label adds 1. Example: index 2 of 12 shows "3 of 12".
            var label = $"{_findCurrentIndex + 1} of {_matches.Count}";
            return _findIndexing ? label + " (searching…)" : label;
        }
    }

    /// <summary>
    /// Normalized highlight rectangles for the given page. The active hit's rectangles are flagged
    /// <c>IsCurrent</c> so the UI can emphasize them.
    /// </summary>
    public IReadOnlyList<(SearchNormRect Rect, bool IsCurrent)> SearchRectsForPage(int pageIndex)
    {
        var result = new List<(SearchNormRect, bool)>();
        // A closed panel draws no hits, even though the match list is only emptied by CloseFind.
        if (!_isFindOpen) return result;
        for (int i = 0; i < _matches.Count; i++)
        {
            var hit = _matches[i];
            if (hit.PageIndex != pageIndex) continue;
            bool isCurrent = i == _findCurrentIndex;
            foreach (var r in hit.Rects)
                result.Add((r, isCurrent));
        }
        return result;
    }

    /// <summary>Search rectangles for the current page.</summary>
    public IReadOnlyList<(SearchNormRect Rect, bool IsCurrent)> CurrentPageSearchRects()
        => SearchRectsForPage(_pageIndex);

    /// <summary>
    /// Where the active hit sits on its page — normalized top/height across the hit's rects, for
    /// scrolling it into view. Null when no hit is current. Y is image-space (0 = top).
    /// </summary>
    public (int PageIndex, double NormalizedTop, double NormalizedHeight)? CurrentSearchHitLocation()
    {
        if (!_isFindOpen) return null;
        if (_findCurrentIndex < 0 || _findCurrentIndex >= _matches.Count) return null;
        var hit = _matches[_findCurrentIndex];
        // Seeded so the first rect sets both bounds.
        var top = double.MaxValue;
        var bottom = double.MinValue;
        foreach (var r in hit.Rects)
        {
            top = Math.Min(top, r.Y);
            bottom = Math.Max(bottom, r.Y + r.H);
        }
        // A hit with no rects leaves top at MaxValue above bottom at MinValue, so the hit has no
        // location.
        if (top > bottom) return null;
        return (hit.PageIndex, top, bottom - top);
    }

    /// <summary>
    /// Bumped each time Find is pressed while the panel is already open, so the panel re-focuses
    /// its search field.
    /// </summary>
    public int FindFieldFocusRequest { get; private set; }

    private void OpenFind()
    {
        if (!HasDocument) return;
        CommitCrop();
        if (!_isFindOpen)
        {
            // The tool is saved before switching to Browse. Order matters: the Tool setter rejects
            // any tool other than None once Find is open, so Tool must be set before IsFindOpen
            // becomes true.
            _toolBeforeFind = _tool;
            // Drop to the Browse tool so draw/add modes stop eating page drags under the panel.
            Tool = ViewerTool.None;
            IsFindOpen = true;
            _analytics?.Track("search_opened");
        }
        else
        {
            // Re-pressing Find while already open re-focuses the search field.
            FindFieldFocusRequest++;
            OnPropertyChanged(nameof(FindFieldFocusRequest));
        }
        // Reopening with an existing query re-runs it at once instead of waiting for the debounce.
        if (!string.IsNullOrEmpty(_findText)) ScheduleSearch(immediate: true);
    }

    public void CloseFind()
    {
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = null;
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        _debounceCts = null;
        _matches.Clear();
        _findCurrentIndex = -1;
        _findIndexing = false;
        _findNoTextLayer = false;
        _findText = string.Empty;
        CancelNoResultsNotice();
        _noResultsPolicy.Reset();
        _findSearchPending = false;
        OnPropertyChanged(nameof(FindNoTextLayer));
        OnPropertyChanged(nameof(FindText));
        OnPropertyChanged(nameof(SearchTotalCount));
        OnPropertyChanged(nameof(SearchCurrentIndex));
        OnPropertyChanged(nameof(SearchCountLabel));
        RaiseSearchCommandStates();
        if (_isFindOpen)
        {
            // IsFindOpen is cleared before the saved tool is restored; in the other order the Tool
            // setter would reject it while Find still counts as open.
            IsFindOpen = false;
            Tool = _toolBeforeFind;
            RaiseRepaint();
        }
    }

    /// <summary>
    /// Debounced entry point — the final search lands once. <paramref name="keepPlace"/> keeps the
    /// current hit as the anchor.
    /// </summary>
    private void ScheduleSearch(bool immediate = false, bool keepPlace = false)
    {
        if (!_isFindOpen) return;
        if (!keepPlace) CancelNoResultsNotice();
        // A non-empty query now owes a verdict.
        _findSearchPending = !string.IsNullOrEmpty(_findText);
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        var cts = new CancellationTokenSource();
        _debounceCts = cts;
        // Typing waits 250 ms and each keystroke cancels the previous timer, so only the last
        // query runs. The task is discarded on purpose; cancellation ends it quietly.
        _ = DebouncedSearchAsync(immediate ? 0 : 250, cts.Token, keepPlace);
    }

    private async Task DebouncedSearchAsync(int delayMs, CancellationToken ct, bool keepPlace = false)
    {
        try { if (delayMs > 0) await Task.Delay(delayMs, ct).ConfigureAwait(true); }
        catch (OperationCanceledException) { return; }
        // Covers the zero-delay path, where Task.Delay is skipped and cannot throw on cancel.
        if (ct.IsCancellationRequested) return;
        await RunSearchAsync(keepPlace).ConfigureAwait(true);
    }

    /// <summary>
    /// Analytics bucket for a result count.
    /// </summary>
    private static string ResultBucket(int count) => count switch
    {
        0 => "0",
        <= 5 => "1-5",
        <= 20 => "6-20",
        _ => "21+",
    };

    /// <summary>Advance to the next match, wrapping. No-op when there are no matches.</summary>
    public void FindNext()
    {
        if (_matches.Count == 0) return;
        // Wraps forward. Example with 3 matches: index 2 goes to 0, and the initial -1 goes to 0.
        _findCurrentIndex = (_findCurrentIndex + 1) % _matches.Count;
        OnPropertyChanged(nameof(SearchCurrentIndex));
        OnPropertyChanged(nameof(SearchCountLabel));
        _ = GoToMatchAsync(_findCurrentIndex);
    }

    /// <summary>Step to the previous match, wrapping. No-op when there are no matches.</summary>
    public void FindPrev()
    {
        if (_matches.Count == 0) return;
        // Adding the count keeps the remainder non-negative. Example with 3 matches: index 0 goes
        // to (0 - 1 + 3) % 3 = 2.
        _findCurrentIndex = (_findCurrentIndex - 1 + _matches.Count) % _matches.Count;
        OnPropertyChanged(nameof(SearchCurrentIndex));
        OnPropertyChanged(nameof(SearchCountLabel));
        _ = GoToMatchAsync(_findCurrentIndex);
    }

    private async Task GoToMatchAsync(int index)
    {
        if (index < 0 || index >= _matches.Count) return;
        int target = _matches[index].PageIndex;
        if (target != _pageIndex)
        {
            // Clamped in case the match list outlives a change in page count.
            PageIndex = Math.Clamp(target, 0, Math.Max(0, PageCount - 1));
            await RenderCurrentAsync(_renderScale).ConfigureAwait(true);
        }
        else
        {
            RaiseRepaint();
        }
    }

    private void RaiseSearchCommandStates()
    {
        FindNextCommand.RaiseCanExecuteChanged();
        FindPrevCommand.RaiseCanExecuteChanged();
    }

    private async Task OpenAsync()
    {
        if (OpenFileProvider == null) return;
        // Committed before the picker opens, so the edit lands on the document it was made in,
        // even if the user cancels.
        CommitLiveEdit();                                       // an in-progress live edit survives the open switch
        var picked = await OpenFileProvider();
        var path = picked;
        if (string.IsNullOrEmpty(path)) return;

        // If another window already holds this file, it handles the open.
        if (await OpenedElsewhereAsync(path, v => v.OpenPathAsync(path, "file_picker")).ConfigureAwait(true)) return;

        await OpenPathAsync(path, "file_picker").ConfigureAwait(true);
    }

    /// <summary>
    /// Opens the PDF at <paramref name="path"/>. May prompt for a user password via
    /// <see cref="PasswordProvider"/>. Cancelling or a file that is not a PDF leaves the current
    /// document untouched.
    /// </summary>
    public async Task OpenPathAsync(string path, string source = "os_open_with")
    {
        IsBusy = true;
        StatusText = "Opening…";
        BeginOpening(path);
        try
        {
            // Read + decrypt check off the UI thread. Nothing is swapped into the viewer yet.
            var outcome = await Task.Run(() => PdfDecryptor.Open(path)).ConfigureAwait(true);
            switch (outcome.Kind)
            {
                case PdfOpenKind.Unencrypted:
                    await FinishOpenAsync(outcome, path, source).ConfigureAwait(true);
                    break;

                case PdfOpenKind.PasswordRequired:
                {
                    // Keep the original bytes so a retry can re-derive the key.
                    _pendingEncryptedBytes = await Task.Run(() => SafeReadAllBytes(path)).ConfigureAwait(true);
                    _pendingEncryptedPath = path;
                    if (_pendingEncryptedBytes == null) { ReportOpenFailure("Damaged"); break; }
                    _analytics?.Track("document_password_required", Props(("was_encrypted", true)));
                    await PromptAndUnlockAsync(path, showError: false, source).ConfigureAwait(true);
                    break;
                }
                case PdfOpenKind.NotAPdf:
                    ReportOpenFailure("NotAPdf");
                    break;
                default:
                    ReportOpenFailure("Damaged");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Leave the current document and working copy untouched on failure.
            var diag = GALVORIX.Services.DiagnosticLogBuffer.Shared;
            diag.Warn("document",
                $"open_failed path={GALVORIX.Services.LogRedaction.Redact(path ?? "(null)")} "
                + $"exception={ex.GetType().FullName} message={GALVORIX.Services.LogRedaction.Redact(ex.Message)}",
                ex);
            ReportOpenFailure("Damaged");
        }
        finally
        {
            EndOpening();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Prompt for the user password (encrypted PDFs). Re-prompts with an error on a wrong guess
    /// until success or cancel. A cancel / blank answer leaves the original document untouched.
    /// </summary>
    private async Task PromptAndUnlockAsync(string path, bool showError, string source = "os_open_with")
    {
        // Without a password source or stored bytes, the pending state is cleared and the open
        // ends silently.
        if (PasswordProvider == null || _pendingEncryptedBytes == null) { ClearPending(); return; }
        PdfOpenOutcome outcome;
        while (true)
        {
            var password = await PasswordProvider(showError).ConfigureAwait(true);
            // A blank or cancelled answer clears the pending bytes and leaves the current document
            // as it was.
            if (string.IsNullOrEmpty(password)) { ClearPending(); return; }   // cancelled
            var enc = _pendingEncryptedBytes;
            if (enc == null) { ClearPending(); return; }
            outcome = await Task.Run(() => PdfDecryptor.Unlock(enc, password)).ConfigureAwait(true);
            // Drops this method's reference to the cleartext once it has been used.
            password = null;                            // don't keep the cleartext alive harder than needed
            if (outcome.Kind == PdfOpenKind.Unencrypted)
            {
                _analytics?.Track("document_unlocked", Props(("was_encrypted", true)));
                ClearPending();
                await FinishOpenAsync(outcome, path, source).ConfigureAwait(true);
                return;
            }
            // Only a wrong password loops; any other outcome ends the prompting and reports the
            // failure.
            if (outcome.Kind != PdfOpenKind.PasswordRequired) break;          // not a PDF / hard failure
            showError = true;                                                 // wrong guess → re-prompt
        }
        ClearPending();
        ReportOpenFailure(outcome.Kind == PdfOpenKind.NotAPdf ? "NotAPdf" : "Damaged");
    }

    /// <summary>
    /// Loads the already-decrypted bytes through <see cref="LoadDocumentAsync"/>, carrying the
    /// permissions from the unlock.
    /// </summary>
    private async Task FinishOpenAsync(PdfOpenOutcome outcome, string path, string source = "os_open_with")
    {
        var decrypted = outcome.DecryptedBytes;
        // An unlock that yields no bytes is reported as damaged rather than loading an empty
        // document.
        if (decrypted is null) { ReportOpenFailure("Damaged"); return; }
        // Set before the load so the new document starts with the unlock's permissions.
        Permissions = outcome.Permissions;
        await LoadDocumentAsync(
            decrypted,
            sourcePath: path,
            displayName: Path.GetFileName(path),
            source: source,
            wasEncrypted: outcome.WasEncrypted,
            isDirty: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Adopt an in-memory PDF copy as the open document. <paramref name="displayName"/> is what the
    /// window title shows; <paramref name="sourcePath"/> is where the working copy came from, or
    /// <c>null</c> for a document with no file behind it yet. A history step keeps the document id
    /// and the current page.
    /// </summary>
    public Task LoadDocumentAsync(
        byte[] bytes,
        string? sourcePath,
        string displayName,
        string source,
        bool wasEncrypted,
        bool isDirty,
        string? docIdOverride = null)
        => LoadDocumentCoreAsync(bytes, sourcePath, displayName, source, wasEncrypted, isDirty,
                                 docIdOverride, stillCurrent: null, beforeSwap: null, landed: null);

    private async Task<bool> LoadDocumentCoreAsync(
        byte[] bytes, string? sourcePath, string displayName, string source, bool wasEncrypted, bool isDirty,
        string? docIdOverride, Func<bool>? stillCurrent = null, Action? beforeSwap = null, Action? landed = null)
    {
        // A null or zero-length byte array is treated as a damaged file and nothing changes.
        if (bytes == null || bytes.Length <= 0)
        {
            ReportOpenFailure("Damaged");
            return false;
        }

        bool historyStep = source == HistorySource;

        // Switching documents: finish a held live edit first, or its bytes land on the new document.
        CommitLiveEdit();
        EndFieldReview();

        // Leaving this document: save its newest state as a draft before the swap unbinds the id.
        if (_docId != null && HasUnsavedChanges && !historyStep)
        {
            // A failed draft flush is logged and the switch goes ahead, so a flush error never
            // blocks opening the next document.
            try { await FlushDraftAsync(CancellationToken.None).ConfigureAwait(true); }
            catch (Exception ex) { Services.DiagnosticLogBuffer.Shared.Warn("draft", $"flush_on_switch_failed docId={_docId} exception={ex.GetType().FullName} message={Services.LogRedaction.Redact(ex.Message)}", ex); }
        }

        _autosaveCts?.Cancel();

        // Everything before the document swap runs off the UI thread.
        var prepared = await PrepareFileAsync(bytes, sourcePath, source).ConfigureAwait(true);
        // The preparation awaited above, so a newer load may have started meanwhile; when the
        // caller says this load is stale, nothing has been swapped yet and the current document
        // stays as it was.
        if (stillCurrent?.Invoke() == false)
            return false;
        beforeSwap?.Invoke();

        // Building the working copy from a fresh open isn't an "edit".
        _notAnEdit++;
        try
        {
            // Cancelled again because an autosave may have been scheduled during the awaits since
            // the first cancel, and it must not write the old document's state after the swap.
            _autosaveCts?.Cancel();

            _renderer.Adopt(prepared.Renderer);
            if (_renderer.PageCount <= 0)
            {
                ReportOpenFailure("Damaged");
                return false;
            }

            // The old bytes are released before the new model is applied, so the two never coexist
            // as the working copy.
            ClearWorkingBytesModel();                 // releases the previous document's bytes
            ApplyWorkingBytesModel(prepared.Model, keepShapeIdentities: false);

            _currentPath = sourcePath;
            _openedDisplayName = displayName;
            _renamedDisplayName = null;
            OpenedFromDesktop = sourcePath != null && source == DesktopOpenSource;

            if (!historyStep)
            {
                // Switching to another document drops the retiring id's team link.
                string? retiringId = _docId;
                // The team link is cleared only when the id really changes; an override that
                // reuses the same id keeps its link.
                if (retiringId is { Length: > 0 } && retiringId != docIdOverride)
                    GALVORIX.Teams.TeamsStore.Shared?.ClearLink(retiringId);
            }

            // Portable document id: an override keeps the previous id, everything else mints a fresh one.
            _docId = string.IsNullOrEmpty(docIdOverride)
                ? GALVORIX.Services.Pdf.DraftService.NewDocId()
                : docIdOverride;
            _cloudDocumentId = null;

            BeginDocumentHistoryForLoad(bytes, sourcePath, source, wasEncrypted, prepared.History);

            if (!historyStep)
            {
                var store = GALVORIX.Teams.TeamsStore.Shared;
                if (store != null)
                    GALVORIX.Teams.TeamDocumentActions.RestoreLinkFromIndex(this, store);
            }

            _pagesDirty = false;
            // Any crop session points into the previous working bytes and would apply to the wrong
            // document.
            DropCropSession();          // working bytes changed under any open session
            _overlays.Clear();
            _savedMarks.Clear();
            ResetPageIds();
            _openSource = source;

            SelectOverlay(null);
            ApplyNativeMarks(prepared.Marks);
            JoinAdoptedStamps(prepared.Stamps);
            _signaturesPlacedThisSession.Clear();
            ClearPlacedFields();
            ForgetHeldTextEdit();              // the held text edit is per document
            ClearFormEdits();
            // Search results reference the old document.
            CloseFind();

            _search.Open(prepared.WorkingBytes, prepared.SearchPages);
            OpenWordLayer(prepared.WorkingBytes);

            // Volatile writes because these failure counters may be read from render and export
            // work off the UI thread.
            Volatile.Write(ref _recentRenderFailures, 0);
            Volatile.Write(ref _recentExportFailures, 0);

            ApplyFormFields(prepared.FormFields);
            ApplyDigitalSignature(prepared.Signature);

            if (historyStep)
            {
                // A history step stays on its page (clamped).
                PageIndex = Math.Clamp(PageIndex, 0, PageCount - 1);
            }
            else
            {
                // A new document opens at its first page and at the default zoom.
                PageIndex = 0;
                Zoom = 1.0;
            }
            landed?.Invoke();
        }
        finally
        {
            _notAnEdit--;
        }

        if (historyStep)
            HistoryStepLandedForTests?.Invoke();

        // Renders before HasDocument is raised, so bindings that react to it find a rendered
        // current page.
        await RenderCurrentAsync(_renderScale).ConfigureAwait(true);

        OnPropertyChanged(nameof(HasDocument));
        BumpDocumentEpoch();

        if (!historyStep && isDirty)
        {
            // A dirty load is marked only after the swap and render, and the notification runs
            // through NotAnEdit, so adopting an unsaved draft never counts as a new user edit.
            _pagesDirty = true;
            NotAnEdit(OnDirtyChanged);
        }
        else if (!historyStep)
        {
            // Fresh load with no unsaved draft — the chip lands on Saved.
            SaveState = SaveState.Saved;
            OnPropertyChanged(nameof(HasUnsavedMarks));
            OnPropertyChanged(nameof(HasUnsavedChanges));
        }

        RaiseCommandStates();
        RaiseDocumentName();
        // Example: "a.pdf — 1 page" or "a.pdf — 5 pages".
        StatusText = $"{displayName} — {PageCount} page{(PageCount == 1 ? "" : "s")}";
        if (!historyStep)
        {
            _analytics?.Track("document_opened",
                Props(("page_count", PageCount), ("has_form", HasFormFields),
                      ("was_encrypted", wasEncrypted), ("source", source)));
        }

        // Only sources that pass the recents rule are recorded, and documents with no file path
        // never are.
        if (sourcePath != null && GALVORIX.Services.RecentDocuments.IsRecordableOpenSource(source))
            Recents?.Record(sourcePath);

        return true;
    }
}
