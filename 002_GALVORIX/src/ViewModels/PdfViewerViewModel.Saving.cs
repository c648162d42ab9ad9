/*
 * Runs the save-side work of the PDF viewer: making a scanned document searchable through text
 * recognition, routing undo and redo, printing, saving in place or to a new file, writing
 * flattened or password-protected copies, a debounced autosave of drafts, and offering draft
 * recovery at start. Most paths call CommitLiveEdit before they read the working bytes from
 * _renderer.CurrentBytes. Long runs take a snapshot of _docId and _documentEpoch and compare it
 * after each await. If the document has changed, a late result is set aside and never applied to
 * the wrong document. The _ocrCts and _autosaveCts token sources record which run currently owns
 * the busy state or the pending autosave.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galvorix.Core.Documents;
using Galvorix.Core.Pdf;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Pdf.Ocr;
using BravelyAccountGtk;
using Galvorix.Core.Shapes;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, GALVORIX.Teams.ITeamDocumentSource
{
    /// <summary>
    /// fromFind re-runs the open find query once recognition finishes, and quiet suppresses notices
    /// and the outcome presentation. The flow is: guards, an optional write of pending marks into
    /// the bytes, recognition, a check that the same document is still open, applying the result,
    /// and then either the find re-run or the outcome.
    /// </summary>
    private async Task MakeSearchableCoreAsync(bool fromFind, bool quiet)
    {
        if (!HasDocument)
        {
            return;
        }

        // These snapshots are compared after the awaits below, so a result that arrives after the
        // user opens another document is dropped.
        var docAtStart = _docId;
        var epochAtStart = _documentEpoch;

        MakeSearchableOutcome made;
        (string Query, bool CaseSensitive, bool WholeWord)? findQuery = fromFind && _isFindOpen && !string.IsNullOrEmpty(_findText) ? (_findText, _findCaseSensitive, _findWholeWord) : null;
        // A quiet run returns silently on a restricted document, while a visible run shows a
        // notice and the Restricted outcome with 0 pages.
        if (!_permissions.CanModify)
        {
            if (quiet)
            {
                return;
            }

            Notice = "This document doesn't allow changes, so it can't be made searchable.";
            await this.PresentMakeSearchableOutcomeAsync(MakeSearchableOutcome.Restricted, 0);
            return;
        }

        CommitLiveEdit();
        var sourceBytes = _renderer.CurrentBytes;
        if (sourceBytes == null)
        {
            return;
        }

        // The missing-engine event is tracked in both modes, but only a visible run shows the
        // notice and the Unavailable outcome.
        if (!_ocr.IsAvailable)
        {
            if (quiet)
            {
                _analytics?.Track("ocr_failed", Props(("reason", "no_engine")));
                return;
            }

            Notice = "Text recognition isn't available on this device yet.";
            _analytics?.Track("ocr_failed", Props(("reason", "no_engine")));
            await this.PresentMakeSearchableOutcomeAsync(MakeSearchableOutcome.Unavailable, 0);
            return;
        }

        // The result is false when the document is signed and the user declined, chose to save a
        // copy, or no confirmation provider is set.
        if (!await ConfirmSignaturePreservingSaveAsync(sourceBytes))
        {
            return;
        }

        CancelBackgroundTextRead("make_searchable");
        IsBusy = true;
        if (!quiet)
        {
            Notice = null;
        }

        StatusText = "Recognizing text…";
        _analytics?.Track("ocr_started", Props(("page_count", PageCount)));
        // The run's token source is stored in _ocrCts. If something else replaces or clears it,
        // the finally block below leaves the busy flags alone.
        var cts = new CancellationTokenSource();
        _ocrCts = cts;
        OcrProgress = 0;
        IsOcrRunning = true;
        made = MakeSearchableOutcome.Failed;
        var recognizedPages = 0;
        bool documentLeft = false;
        bool setAside = false;
        try
        {
            PdfSigningService.WriteOutput? beforeOcr = null;
            var ocrStates = StatesForWrite();
            // Dirty placed text, shapes or detected fields, or any native mark, are first written
            // into the bytes so recognition runs over them. beforeOcr keeps the written marks so
            // they can be rebound to the recognized bytes.
            if (PlacedTextDirty || ShapesDirty || DetectedFieldsDirty || _overlays.All.Any(o => o.IsNativeMark))
            {
                beforeOcr = await _signer.WriteAsync(sourceBytes, _overlays.All.ToList(), null, PlacedTextsForWriter, false).ConfigureAwait(true);
                sourceBytes = beforeOcr.Live;
            }

            // This copy of placed texts and shapes is compared element by element after
            // recognition to find edits made while it ran.
            var marksRecognized = (PlacedTexts: _placedTexts.ToArray(), Shapes: _shapes.ToArray());
            // Progress comes as pages done of the total, marshalled to the UI and clamped to 0..1,
            // so overshooting reports can't push the bar past full.
            var result = await _ocr.MakeSearchableAsync(sourceBytes, new OcrProgress((done, total) => QueueUiAction(() => OcrProgress = total > 0 ? Math.Clamp((double)done / total, 0, 1) : 0)), cts.Token).ConfigureAwait(true);
            // letGo is true when _ocrCts no longer holds this run's source, and it only picks the
            // log wording and the analytics reason.
            var letGo = !ReferenceEquals(_ocrCts, cts);
            if (epochAtStart != _documentEpoch || !string.Equals(_docId, docAtStart, StringComparison.Ordinal))
            {
                documentLeft = true;
                DiagnosticLogBuffer.Shared.Info("ocr", letGo
                    ? "Text recognition ended after it was let go of; its result was set aside."
                    : "Text recognition ended after its document was left; its result was set aside.");
                _analytics?.Track("ocr_failed", Props(("reason", letGo ? "let_go" : "document_left")));
                made = MakeSearchableOutcome.Cancelled;
            }
            else if (result.Success && (result.Bytes is null || result.Bytes.Length <= 0))
            {
                StatusText = "No image-only pages needed text recognition.";
                _analytics?.Track("ocr_completed", Props(("page_count", result.PageCount), ("ocr_page_count", 0), ("skipped_page_count", result.SkippedPageCount), ("duration_ms", result.DurationMs)));
                made = MakeSearchableOutcome.AlreadySearchable;
            }
            else if (!result.Success)
            {
                // A "cancelled" reason reports that nothing changed. Any other reason counts as a
                // failure, and a null reason is tracked as recognition_error.
                if (result.FailureReason == "cancelled")
                {
                    StatusText = "Stopped. No pages were changed.";
                    _analytics?.Track("ocr_failed", Props(("reason", "cancelled")));
                    made = MakeSearchableOutcome.Cancelled;
                }
                else
                {
                    StatusText = result.FailureReason == "recognition_error" ? "We couldn't recognize text on this document." : "Couldn't make this document searchable — try again.";
                    _analytics?.Track("ocr_failed", Props(("reason", result.FailureReason ?? "recognition_error")));
                    made = MakeSearchableOutcome.Failed;
                }
            }
            else if (_editor is not null || !_placedTexts.SequenceEqual(marksRecognized.PlacedTexts) || !_shapes.SequenceEqual(marksRecognized.Shapes))
            {
                // The document changed while recognition was running, so its result is set aside.
                setAside = true;
                StatusText = "Text recognition stopped because the document changed. Your changes are kept.";
                _analytics?.Track("ocr_failed", Props(("reason", "document_changed")));
                made = MakeSearchableOutcome.Cancelled;
            }
            else
            {
                // The recognized bytes become the working document, placed text is read back from
                // them, and native marks are rebound using the states captured before the
                // pre-write.
                var ocrd = result.Bytes;
                await _renderer.LoadAsync(ocrd).ConfigureAwait(true);
                await ReadPlacedTextFromWorkingBytesAsync(true, true).ConfigureAwait(true);
                if (beforeOcr is not null)
                {
                    RebindNativeMarks(beforeOcr.Marks, ocrd, ocrStates);
                }

                // In quiet mode, when the document history was opened as these same bytes, the
                // session is not restarted and the dirty change is raised as not-an-edit.
                var standsBefore = quiet && DocumentHistoryOpenedAs(ocrd);
                if (!standsBefore)
                {
                    NoteDocumentHistorySessionRestart();
                }

                // Overlay undo history, the search index, the word layer, form fields and
                // signature detection all describe the old bytes, so each is reset or rebuilt
                // against the new ones.
                _overlays.ClearHistory();
                CloseFind();
                _search.Open(_renderer.CurrentBytes);
                OpenWordLayer(_renderer.CurrentBytes);
                DetectFormFields();
                DetectDigitalSignature();
                _pagesDirty = true;
                if (standsBefore)
                {
                    NotAnEdit(OnDirtyChanged);
                }
                else
                {
                    OnDirtyChanged();
                }

                OnPropertyChanged(nameof(HasDocument));
                // The page index is clamped to the new page count. For example, index 7 with 5
                // pages becomes 4, and 0 pages gives 0.
                PageIndex = Math.Clamp(_pageIndex, 0, Math.Max(0, PageCount - 1));
                await RenderCurrentAsync(_renderScale).ConfigureAwait(true);
                RaiseCommandStates();
                // The epoch is bumped here, after the new bytes are applied, so any other
                // operation holding the old epoch sees the document as changed.
                BumpDocumentEpoch();
                _analytics?.Track("ocr_completed", Props(("page_count", result.PageCount), ("ocr_page_count", result.OcrPageCount), ("skipped_page_count", result.SkippedPageCount), ("duration_ms", result.DurationMs)));
                // Cancellation requested while the result still succeeded means some pages were
                // recognized before stopping, so the message reports partial progress.
                bool stopped = cts.IsCancellationRequested;
                StatusText = result.OcrPageCount > 0
                    ? stopped
                        ? "Stopped. The pages recognized so far are searchable. Save to keep them."
                        : "This document is now searchable. Exported and shared copies are selectable too. Save to keep it."
                    : "No image-only pages needed text recognition.";
                recognizedPages = result.OcrPageCount;
                // NowSearchable requires at least one recognized page. Otherwise the result counts
                // as AlreadySearchable.
                made = result.OcrPageCount > 0 ? MakeSearchableOutcome.NowSearchable : MakeSearchableOutcome.AlreadySearchable;
            }
        }
        catch (OperationCanceledException)
        {
            _analytics?.Track("ocr_failed", Props(("reason", "cancelled")));
            made = MakeSearchableOutcome.Cancelled;
            // After a cancellation, the status text is set only while the same document is still
            // open.
            if (epochAtStart != _documentEpoch || !string.Equals(_docId, docAtStart, StringComparison.Ordinal))
            {
                documentLeft = true;
            }
            else
            {
                StatusText = "Text recognition was cancelled.";
            }
        }
        catch (Exception ex)
        {
            // The exception message is redacted before it is logged.
            DiagnosticLogBuffer.Shared.Warn("ocr", $"make_searchable_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            _analytics?.Track("ocr_failed", Props(("reason", "recognition_error")));
            if (epochAtStart != _documentEpoch || !string.Equals(_docId, docAtStart, StringComparison.Ordinal))
            {
                documentLeft = true;
                made = MakeSearchableOutcome.Cancelled;
            }
            else
            {
                StatusText = "Couldn't make this document searchable — try again.";
                made = MakeSearchableOutcome.Failed;
            }
        }
        finally
        {
            // Only the run that still owns _ocrCts clears the running and busy flags, so a newer
            // run's state is untouched. The source is disposed either way.
            if (ReferenceEquals(_ocrCts, cts))
            {
                IsOcrRunning = false;
                _ocrCts = null;
                IsBusy = false;
            }
            cts.Dispose();
        }

        // Once the document has been left, no find re-run or outcome is shown for it.
        if (documentLeft)
        {
            return;
        }

        // Find is re-run only after a successful outcome. The saved case and whole-word options
        // are restored and announced before the query is applied.
        if (findQuery is { } again && made is MakeSearchableOutcome.NowSearchable or MakeSearchableOutcome.AlreadySearchable)
        {
            _noResultsPolicy.Reset();
            if (!_isFindOpen)
            {
                OpenFind();
            }

            this._findCaseSensitive = again.CaseSensitive;
            this._findWholeWord = again.WholeWord;
            OnPropertyChanged(nameof(FindCaseSensitive));
            OnPropertyChanged(nameof(FindWholeWord));
            // If the text is unchanged, the search is scheduled immediately. Otherwise the query
            // is restored through the FindText property.
            if (string.Equals(_findText, again.Query))
            {
                ScheduleSearch(immediate: true);
            }
            else
            {
                FindText = again.Query;
            }

            return;
        }

        if (quiet)
        {
            // Quiet runs show only a short status. A set-aside run keeps its "document changed"
            // message, and other outcomes clear the text.
            if (!setAside)
            {
                StatusText = made == MakeSearchableOutcome.NowSearchable ? "The scan is searchable." : string.Empty;
            }

            return;
        }

        // Visible runs end by presenting the outcome together with the number of recognized pages.
        await this.PresentMakeSearchableOutcomeAsync(made, recognizedPages);
    }

    /// <summary>
    /// Undo tries each handler in order and stops at the first that acts: a queued history press,
    /// the open Details editor, the document history, and then the session overlay undo.
    /// </summary>
    private Task UndoAsync()
    {
        if (QueueHistoryPress(true))
        {
            return Task.CompletedTask;
        }

        // The Details editor keeps its own session undo.
        if (_editor is not null)
        {
            _editor.Undo();
            return Task.CompletedTask;
        }

        if (TryStepDocumentHistory(true))
        {
            return Task.CompletedTask;
        }

        KeepUnrecordedStateBeforeLeaving();
        // _notAnEdit is raised around the step so changes made by undo are not recorded as new
        // edits. The try/finally keeps the counter balanced if the step throws.
        _notAnEdit++;
        try
        {
            UndoSessionStep();
        }
        finally
        {
            _notAnEdit--;
        }

        return AwaitPendingPageStepAsync();
    }

    /// <summary>
    /// Open crop, shape stream and nudge burst are closed before undoing so they do not extend
    /// across the undo.
    /// </summary>
    private void UndoSessionStep()
    {
        CommitCrop();
        _liveBorderPicture = null;
        CloseShapeStream();
        CloseNudgeBurst();
        // If the undo started a new pending page step, that step is left to report its own status
        // instead of the generic message.
        var priorPageStep = _pendingPageStep;
        if (_overlays.Undo())
        {
            // A selection whose overlay the undo removed is cleared so the UI does not keep a
            // stale overlay.
            if (_selectedOverlay is { } selO && !_overlays.All.Contains(selO))
            {
                SelectedOverlay = null;
            }

            OnDirtyChanged();
            RaiseCommandStates();
            OnPropertyChanged(nameof(SelectedNoteBackgroundIndex));
            OnPropertyChanged(nameof(SelectedNoteHasBackground));
            OnPropertyChanged(nameof(SelectedMarkColorIndex));
            OnPropertyChanged(nameof(SelectedSignatureColor));
            RaiseRepaint();
            RaisePictureBar();
            RaiseShapeBar();
            if (ReferenceEquals(_pendingPageStep, priorPageStep))
            {
                StatusText = _overlays.CanUndo ? "Undid the last change." : "All changes undone.";
            }
        }
    }

    /// <summary>
    /// Redo follows the same order as undo and uses the same _notAnEdit guard. Unlike undo, it does
    /// not clear the selection.
    /// </summary>
    private Task RedoAsync()
    {
        if (QueueHistoryPress(false))
        {
            return Task.CompletedTask;
        }

        // The Details editor's redo belongs to its own session, like its undo.
        if (_editor is not null)
        {
            _editor.Redo();
            return Task.CompletedTask;
        }

        if (TryStepDocumentHistory(false))
        {
            return Task.CompletedTask;
        }

        KeepUnrecordedStateBeforeLeaving();
        _notAnEdit++;
        try
        {
            RedoSessionStep();
        }
        finally
        {
            _notAnEdit--;
        }

        return AwaitPendingPageStepAsync();
    }

    private void RedoSessionStep()
    {
        CommitCrop();
        _liveBorderPicture = null;
        CloseShapeStream();
        CloseNudgeBurst();
        var priorPageStep = _pendingPageStep;
        if (_overlays.Redo())
        {
            OnDirtyChanged();
            RaiseCommandStates();
            OnPropertyChanged(nameof(SelectedNoteBackgroundIndex));
            OnPropertyChanged(nameof(SelectedNoteHasBackground));
            OnPropertyChanged(nameof(SelectedMarkColorIndex));
            OnPropertyChanged(nameof(SelectedSignatureColor));
            RaiseRepaint();
            RaisePictureBar();
            RaiseShapeBar();
            if (ReferenceEquals(_pendingPageStep, priorPageStep))
            {
                StatusText = "Redid the last change.";
            }
        }
    }

    /// <summary>
    /// The provider is injected. When it is null, the print path reports that printing isn't
    /// available.
    /// </summary>
    public Func<PrintRequest, Task<PrintOutcome>>? PrintProvider { get; set; }

    /// <summary>Sends the document to the system print dialog, via the injected provider.</summary>
    private async Task PrintAsync()
    {
        if (!HasDocument)
        {
            return;
        }

        CommitLiveEdit();
        var source = _renderer.CurrentBytes;
        if (source is null)
        {
            return;
        }

        IsBusy = true;
        StatusText = "Opening print dialog…";
        try
        {
            byte[] bytes;
            // Pending marks, form edits and placed text are flattened into the printed bytes.
            // Without pending marks, the working bytes are printed as they are.
            if (HasPendingMarks)
            {
                bytes = await _signer.FlattenAsync(source, _overlays, _formEdits, PlacedTextsForWriter, false).ConfigureAwait(true);
            }
            else
            {
                bytes = source;
            }

            // The bytes are recorded before the provider check, so tests can inspect them even
            // when no provider is set.
            LastPrintBytesForTests = bytes;
            if (PrintProvider is null)
            {
                StatusText = "Printing isn't available here.";
                return;
            }

            var outcome = await PrintProvider(new PrintRequest(bytes, DocumentName ?? "GALVORIX", PageCount, _pageIndex)).ConfigureAwait(true);
            // A cancelled print dialog clears the status, and any outcome other than Printed or
            // Cancelled reports a failure.
            StatusText = outcome switch
            {
                PrintOutcome.Printed => "Sent to the printer.",
                PrintOutcome.Cancelled => string.Empty,
                _ => "Couldn't print. Check the printer, then try again.",
            };
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document", $"print_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            StatusText = "Couldn't open the print dialog.";
        }
        finally
        {
            // Busy is cleared in finally, which also covers the early return when no provider is
            // set.
            IsBusy = false;
        }
    }

    internal byte[]? LastPrintBytesForTests { get; private set; }

    /// <summary>
    /// A failure to detect a signature counts as unsigned, and a missing provider blocks the write.
    /// SaveACopy starts a Save As with confirmation skipped on the UI dispatcher without awaiting
    /// it, and returns false so the current operation stops.
    /// </summary>
    private async Task<bool> ConfirmSignaturePreservingSaveAsync(byte[] sourceBytes)
    {
        bool signed;
        try
        {
            signed = PdfFormFields.HasExistingSignature(sourceBytes);
        }
        catch
        {
            signed = false;
        }

        if (!signed)
        {
            return true;
        }

        if (ConfirmSaveOverSignatureProvider is null)
        {
            return false;
        }

        switch (await ConfirmSaveOverSignatureProvider().ConfigureAwait(true))
        {
            case SignedSaveChoice.SaveACopy:
                _analytics?.Track("form_saved_over_signature", Props(("incremental", false)));
                _ = Task.Run(() => UiDispatcher.InvokeAsync<Task>(async () => await SaveAsAsync(true)));
                return false;
            case SignedSaveChoice.Continue:
                _analytics?.Track("form_saved_over_signature", Props(("incremental", false)));
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Without a current path the document is saved through Save As. Otherwise it is written in
    /// place and stays bound to that file.
    /// </summary>
    private async Task SaveAsync()
    {
        if (!HasDocument)
        {
            return;
        }

        CommitLiveEdit();
        if (string.IsNullOrEmpty(_currentPath))
        {
            await SaveAsAsync().ConfigureAwait(true);
            return;
        }

        await WriteCurrentAsync(_currentPath, rebind: true, flattenedCopy: false).ConfigureAwait(true);
    }

    private Task SaveAsAsync() => SaveAsAsync(skipSignatureConfirmation: false);

    /// <summary>
    /// skipSignatureConfirmation is true on the save-a-copy route from
    /// ConfirmSignaturePreservingSaveAsync. In that case a destination equal to the current file is
    /// refused.
    /// </summary>
    private async Task SaveAsAsync(bool skipSignatureConfirmation)
    {
        if (!HasDocument || SaveFileProvider is null)
        {
            return;
        }

        CommitLiveEdit();
        var dest = await SaveFileProvider(SuggestSavedName()).ConfigureAwait(true);
        if (string.IsNullOrEmpty(dest))
        {
            return;
        }

        if (skipSignatureConfirmation && IsCurrentPath(dest))
        {
            StatusText = "Choose a different filename or folder for the copy.";
            return;
        }

        await WriteCurrentAsync(dest, rebind: true, flattenedCopy: false, skipSignatureConfirmation: skipSignatureConfirmation, recordRecent: true).ConfigureAwait(true);
    }

    /// <summary>
    /// The flattened copy uses rebind false, so the viewer stays on the current file after writing.
    /// </summary>
    private async Task SaveFlattenedCopyAsync()
    {
        if (!HasDocument || SaveFileProvider is null)
        {
            return;
        }

        CommitLiveEdit();
        var dest = await SaveFileProvider(SuggestFlattenedName()).ConfigureAwait(true);
        if (string.IsNullOrEmpty(dest))
        {
            return;
        }

        await WriteCurrentAsync(dest, rebind: false, flattenedCopy: true).ConfigureAwait(true);
    }

    /// <summary>
    /// The password is asked for before the destination, and an empty password cancels. A
    /// destination that is the current file is refused.
    /// </summary>
    private async Task ProtectWithPasswordAsync()
    {
        if (!HasDocument || SaveFileProvider is null || ProtectPasswordProvider is null)
        {
            return;
        }

        CommitLiveEdit();
        var password = await ProtectPasswordProvider().ConfigureAwait(true);
        if (string.IsNullOrEmpty(password))
        {
            return;
        }

        var dest = await SaveFileProvider(SuggestProtectedName()).ConfigureAwait(true);
        if (string.IsNullOrEmpty(dest))
        {
            return;
        }

        if (IsCurrentPath(dest))
        {
            StatusText = "Choose a different filename or folder for the protected copy.";
            return;
        }

        await WriteCurrentAsync(dest, rebind: false, flattenedCopy: true, protectPassword: password).ConfigureAwait(true);
    }

    private string SuggestSavedName() => DocumentBaseName + ".pdf";

    private string SuggestFlattenedName() => $"{DocumentBaseName} (flattened).pdf";

    private string SuggestProtectedName() => PdfProtectionService.ProtectedCopyName(DocumentBaseName);

    /// <summary>
    /// Both paths are made full before an ordinal comparison, so a case difference counts as a
    /// different file. If GetFullPath throws, the raw strings are compared instead.
    /// </summary>
    private bool IsCurrentPath(string path)
    {
        if (string.IsNullOrEmpty(_currentPath))
        {
            return false;
        }

        try
        {
            return string.Equals(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(_currentPath), StringComparison.Ordinal);
        }
        catch
        {
            return string.Equals(path, _currentPath, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// The previous pending autosave is cancelled before the checks, so it stops even when there is
    /// nothing to save. Each call restarts the 1500 ms wait: edits at 0 s and 1 s flush at about
    /// 2.5 s.
    /// </summary>
    private void ScheduleAutosave()
    {
        _autosaveCts?.Cancel();
        if (!HasDocument || _docId is null || !HasUnsavedChanges)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _autosaveCts = cts;
        _ = DebouncedAutosaveAsync(cts.Token);
    }

    internal void CancelPendingAutosaveForTests()
    {
        _autosaveCts?.Cancel();
    }

    private async Task DebouncedAutosaveAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(1500, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The token is checked again after the delay, since cancellation may arrive after the
        // delay has completed.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        await FlushDraftAsync(ct).ConfigureAwait(true);
    }

    /// <summary>
    /// Nothing is written when the document history's draft already holds a newer state.
    /// </summary>
    public async Task FlushDraftAsync(CancellationToken ct = default)
    {
        if (!HasDocument || _docId is null || !HasUnsavedChanges)
        {
            return;
        }

        if (_documentHistory?.DraftHoldsNewerState ?? false)
        {
            return;
        }

        var sourceBytes = _renderer.CurrentBytes;
        if (sourceBytes is null)
        {
            return;
        }

        var history = _documentHistory;
        var recording = BeginHistoryFlush();
        // Marks, form edits and placed text are copied before any await, so edits made during the
        // flush do not change this draft.
        var marks = _overlays.All.ToList();
        var formEdits = _formEdits.ToList();
        var placedTexts = PlacedTextsForWriter;
        bool staged = false;
        try
        {
            var beforeWrite = BeforeDraftWriteForTests;
            if (beforeWrite is not null)
            {
                await beforeWrite().ConfigureAwait(true);
            }

            var baked = await _signer.FlattenMarksAsync(sourceBytes, marks, formEdits, placedTexts, false, ct).ConfigureAwait(true);
            if (recording is not null)
            {
                // The baked bytes are staged into the history recording off the UI thread, and
                // only when BeginHistoryFlush returned a recording.
                await Task.Run(() => recording.Stage(baked), ct).ConfigureAwait(true);
                staged = true;
                AfterHistoryStagedForTests?.Invoke();
            }

            // The draft name is taken from the current file name, then from the renamed display
            // name plus ".pdf", and otherwise is "Untitled.pdf". An empty source is passed as
            // null.
            var name = _currentPath is not null
                ? Path.GetFileName(_currentPath)
                : _renamedDisplayName is not null ? _renamedDisplayName + ".pdf" : "Untitled.pdf";
            var docId = _docId;
            var source = _currentPath ?? "";
            var pages = PageCount;
            await Task.Run(() => _drafts.SaveDraftAsync(docId, baked, name, source.Length > 0 ? source : null, pages, ct), ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so autosave errors never reach the caller.
            DiagnosticLogBuffer.Shared.Warn("persist", "FlushDraftAsync autosave failed; will retry on next edit", ex);
        }
        finally
        {
            // The recording is discarded only when it was never staged and the flush was
            // cancelled. Otherwise it is ended, including when a write failed after staging.
            if (!staged && ct.IsCancellationRequested)
            {
                DiscardHistoryRecording(recording, history);
            }
            else
            {
                EndHistoryFlush(history, recording);
            }
        }
    }

    /// <summary>
    /// The pending debounced autosave is cancelled before the draft is deleted.
    /// </summary>
    private void DiscardCurrentDraft()
    {
        _autosaveCts?.Cancel();
        if (_docId is not null)
        {
            _drafts.DeleteDraft(_docId);
        }
    }

    /// <summary>
    /// Old drafts are pruned first, and pruning errors are ignored. Recovery is offered only when
    /// no document is open or opening and a provider is set.
    /// </summary>
    public async Task OfferDraftRecoveryAsync()
    {
        try
        {
            _drafts.PruneOld(30);
        }
        catch
        {
        }

        if (HasDocument || IsOpeningDocument)
        {
            return;
        }

        if (RecoverDraftProvider is null)
        {
            return;
        }

        // Drafts that belong to a document the host already has open are excluded, and only the
        // first remaining draft is offered.
        var recoverable = _drafts.ListRecoverable()
            .Where(candidate => OpeningHost?.IsDraftOfOpenDocument(candidate.DocId) != true)
            .ToList();
        if (recoverable.Count == 0)
        {
            return;
        }

        var draft = recoverable[0];
        DraftRecoveryChoice choice;
        try
        {
            choice = await RecoverDraftProvider(draft.DisplayName).ConfigureAwait(true);
        }
        catch
        {
            return;
        }

        if (choice == DraftRecoveryChoice.Discard)
        {
            _drafts.DeleteDraft(draft.DocId);
            _analytics?.Track("draft_discarded", null);
            return;
        }

        // OpenOriginal opens the draft's source file only if it still exists, and the draft itself
        // is kept.
        if (choice == DraftRecoveryChoice.OpenOriginal)
        {
            _analytics?.Track("draft_recovery_open_original", null);
            var original = draft.SourcePath;
            if (!string.IsNullOrEmpty(original) && File.Exists(original))
            {
                await OpenPathAsync(original, DraftRecoverySource).ConfigureAwait(true);
            }

            return;
        }

        // A missing or empty working copy cannot be recovered, so its draft is deleted. Otherwise
        // the bytes reopen under the draft's own id and source path.
        var bytes = _drafts.LoadWorkingBytes(draft.DocId);
        if (bytes is null || bytes.Length <= 0)
        {
            _drafts.DeleteDraft(draft.DocId);
            return;
        }

        await OpenBytesAsync(bytes, draft.DisplayName, DraftRecoverySource, draft.SourcePath, draft.DocId).ConfigureAwait(true);
        _analytics?.Track("draft_recovered", null);
    }

    public bool ShouldGuardExit => HasDocument && HasUnsavedChanges;

    /// <summary>
    /// The result is true only when the save cleared the unsaved changes. A Save As the user
    /// cancels leaves the result false.
    /// </summary>
    public async Task<bool> SaveForExitAsync()
    {
        await SaveAsync().ConfigureAwait(true);
        return !HasUnsavedChanges;
    }
}
