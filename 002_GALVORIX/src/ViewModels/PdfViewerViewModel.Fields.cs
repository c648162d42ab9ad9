using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;
using Galvorix.Core.Color;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX.ViewModels;

/// <summary>Recognized and placed fields — picking, dragging, filling, reading back.</summary>
public sealed partial class PdfViewerViewModel
{
    /// <summary>Settle pending work and ask about unsaved changes before the app quits; false keeps it open.</summary>
    public async Task<bool> ConfirmQuitAsync()
    {
        // A live edit is committed and pending recognition and draft writes are awaited before
        // HasUnsavedChanges is read, because each of them can change it.
        CommitLiveEdit();
        await SettleRecognitionAsync().ConfigureAwait(true);
        await WaitForStepDraftWriteAsync().ConfigureAwait(true);
        if (!HasDocument || !HasUnsavedChanges) return true;

        // With no provider, quitting takes the DontSave path. The draft is flushed and the app
        // closes. Closing a document in the same situation refuses instead.
        var choice = ConfirmQuitUnsavedProvider is null
            ? CloseUnsavedChoice.DontSave
            : await ConfirmQuitUnsavedProvider().ConfigureAwait(true);
        if (choice == CloseUnsavedChoice.Save) return await SaveForExitAsync().ConfigureAwait(true);
        if (choice == CloseUnsavedChoice.Cancel) return false;

        // A failed flush is only logged. The quit still goes ahead, since the user chose not to
        // save.
        try
        {
            await FlushDraftAsync(default).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("draft",
                $"flush_on_quit_failed docId={_docId} exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}",
                ex);
        }
        return true;
    }

    /// <summary>Close the open document once any unsaved changes have been dealt with.</summary>
    private async Task CloseDocumentAsync()
    {
        if (!HasDocument) return;
        SessionTrail.Mark("document",
            $"close start unsaved={(HasUnsavedChanges ? 1 : 0)} pages={PageCount} rss={SessionTrail.ResidentMb()}");
        CommitLiveEdit();
        // A false answer leaves the document open, and the host is not told it closed.
        if (!await ConfirmLeaveUnsavedAsync().ConfigureAwait(true)) return;
        ClearDocument();
        SessionTrail.Mark("document", "close cleared");
        OpeningHost?.DocumentClosed(this);
    }

    /// <summary>Whether the current document may be left — saved, kept as a draft, or unchanged.</summary>
    private async Task<bool> ConfirmLeaveUnsavedAsync()
    {
        await SettleRecognitionAsync().ConfigureAwait(true);
        await WaitForStepDraftWriteAsync().ConfigureAwait(true);
        if (!HasDocument || !HasUnsavedChanges) return true;
        // With no way to ask, the document stays open rather than dropping its changes.
        if (ConfirmCloseUnsavedProvider is null) return false;

        var choice = await ConfirmCloseUnsavedProvider().ConfigureAwait(true);
        if (choice == CloseUnsavedChoice.Save) return await SaveForExitAsync().ConfigureAwait(true);
        if (choice == CloseUnsavedChoice.Cancel) return false;

        try
        {
            await FlushDraftAsync(default).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("draft",
                $"flush_on_close_failed docId={_docId} exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}",
                ex);
        }
        return true;
    }

    /// <summary>Open a file from the Recent list, dropping it from the list when it is gone.</summary>
    public async Task OpenRecentAsync(string path)
    {
        // Does nothing while the viewer is busy.
        if (string.IsNullOrWhiteSpace(path) || _isBusy) return;
        CommitLiveEdit();
        if (!File.Exists(path))
        {
            ForgetMissingRecent(path);
            return;
        }
        // When OpenedElsewhereAsync reports true, this viewer does not open the path itself.
        if (await OpenedElsewhereAsync(path, v => v.OpenPathAsync(path, "recent")).ConfigureAwait(true))
        {
            // The file can disappear while it is being opened, so it is checked again afterwards.
            if (!File.Exists(path)) ForgetMissingRecent(path);
            return;
        }
        await OpenPathAsync(path, "recent").ConfigureAwait(true);
        if (!File.Exists(path)) ForgetMissingRecent(path);
    }

    /// <summary>Open a file handed over by the desktop.</summary>
    public async Task OpenExternalPathAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        CommitLiveEdit();
        if (await OpenedElsewhereAsync(path, v => v.OpenPathAsync(path, DesktopOpenSource)).ConfigureAwait(true))
            return;
        await OpenPathAsync(path, DesktopOpenSource).ConfigureAwait(true);
    }

    private void ForgetMissingRecent(string path)
    {
        Recents?.Remove(path);
        StatusText = "That file was moved or deleted, so it was removed from Recent.";
    }

    /// <summary>Drop the open document and everything that belongs to it.</summary>
    private void ClearDocument()
    {
        // Rendering and autosave are cancelled before the renderer is disposed and the state below
        // is reset.
        _renderCts?.Cancel();
        _autosaveCts?.Cancel();
        EndDocumentHistory();
        ClearPending();
        _renderer.Dispose();
        _currentPath = null;
        _openedDisplayName = null;
        _renamedDisplayName = null;
        OpenedFromDesktop = false;
        // The link is keyed by _docId, so it must be cleared before _docId is nulled.
        if (!string.IsNullOrEmpty(_docId))
            TeamsStore.Shared?.ClearLink(_docId);
        _docId = null;
        _cloudDocumentId = null;
        _pagesDirty = false;
        ResetPlacedText();
        DropCropSession();
        _overlays.Clear();
        _savedMarks.Clear();
        ResetPageIds();
        _openSource = null;
        SelectOverlay(null);
        ClearPlacedFields();
        ForgetHeldTextEdit();
        _pendingSignaturePng = null;
        _pendingSignatureAspect = 0;
        ClearFormEdits();
        CloseFind();
        _search.Open((byte[]?)null);
        OpenWordLayer(null);
        SetFormFields(Array.Empty<FormFieldInfo>());
        ClearDigitalSignature();
        Permissions = PdfPermissions.All;
        Tool = ViewerTool.None;
        PageIndex = 0;
        Zoom = 1;
        PagePng = null;
        SaveState = SaveState.Saved;
        // Notifications are raised only after all state is reset, so listeners see the empty
        // document.
        OnPropertyChanged(nameof(HasDocument));
        OnPropertyChanged(nameof(HasUnsavedMarks));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(PageLabel));
        RaiseCommandStates();
        StatusText = "Open a PDF to get started.";
    }

    private void RaiseCommandStates()
    {
        OpenCommand.RaiseCanExecuteChanged();
        _rotateLeftCommand?.RaiseCanExecuteChanged();
        _rotateRightCommand?.RaiseCanExecuteChanged();
        ((RelayCommand)PrintCommand).RaiseCanExecuteChanged();
        SaveCommand.RaiseCanExecuteChanged();
        SaveAsCommand.RaiseCanExecuteChanged();
        SaveFlattenedCopyCommand.RaiseCanExecuteChanged();
        ProtectWithPasswordCommand.RaiseCanExecuteChanged();
        ScanFromPhoneCommand.RaiseCanExecuteChanged();
        ImportPhotosCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
        PrevPageCommand.RaiseCanExecuteChanged();
        ZoomInCommand.RaiseCanExecuteChanged();
        ZoomOutCommand.RaiseCanExecuteChanged();
        ZoomFitCommand.RaiseCanExecuteChanged();
        UndoCommand.RaiseCanExecuteChanged();
        RedoCommand.RaiseCanExecuteChanged();
        CaptureSignatureCommand.RaiseCanExecuteChanged();
        SendForSignatureCommand.RaiseCanExecuteChanged();
        CloseDocumentCommand.RaiseCanExecuteChanged();
        FillFormCommand.RaiseCanExecuteChanged();
        OrganizePagesCommand.RaiseCanExecuteChanged();
        MergePdfsCommand.RaiseCanExecuteChanged();
        MakeSearchableCommand.RaiseCanExecuteChanged();
        MakeSearchableFromFindCommand.RaiseCanExecuteChanged();
        OpenFindCommand.RaiseCanExecuteChanged();
        NewDocumentCommand.RaiseCanExecuteChanged();
        InsertBlankPageCommand.RaiseCanExecuteChanged();
        InsertImageCommand.RaiseCanExecuteChanged();
        RaiseFieldCommandStates();
    }

    private void OnSignSessionPhaseChanged(string phase)
    {
        _activeSignSessionPhase = phase;
    }

    /// <summary>Counts and states that go along with a diagnostic report.</summary>
    public IReadOnlyDictionary<string, object> BuildDiagnosticExtra()
    {
        var extra = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["open_document_count"] = HasDocument ? 1 : 0,
            ["signature_library_count"] = SafeSignatureCount(),
            ["recent_render_failures"] = Volatile.Read(ref _recentRenderFailures),
            ["recent_export_failures"] = Volatile.Read(ref _recentExportFailures),
        };
        // Reported as enabled only when a sync service exists and the account is signed in.
        extra["cloud_sync_enabled"] = _signatureSync is not null && _account is { IsSignedIn: true };
        if (HasDocument)
            extra["current_page_count"] = PageCount;
        // Copied to a local so the check and the use see the same value.
        var phase = _activeSignSessionPhase;
        if (!string.IsNullOrEmpty(phase))
            extra["active_sign_session_phase"] = phase;
        return extra;
    }

    private int SafeSignatureCount()
    {
        try
        {
            return _signatures.Count();
        }
        catch
        {
            return 0;
        }
    }

    public void TrackThemeChanged(bool isLight, string surface = "pdf_toolbar")
    {
        _analytics?.Track("theme_changed", Props(("theme", isLight ? "light" : "dark"), ("surface", surface)));
    }

    private static Dictionary<string, object> Props(params (string Key, object Value)[] kv)
    {
        var props = new Dictionary<string, object>(kv.Length);
        // A repeated key keeps its last value.
        foreach (var (key, value) in kv)
            props[key] = value;
        return props;
    }

    /// <summary>The detected fields or the selection among them changed — the screen may need to look again.</summary>
    public event Action? DetectedFieldsChanged;

    /// <summary>A detect run ended with nothing new to show; the host should say so once.</summary>
    public Func<bool, Task<bool>>? DetectFieldsNothingFoundProvider { get; set; }

    /// <summary>Scroll so this page and this rectangle, in points, are in view.</summary>
    public event Action<int, RectD>? FieldScrollRequested;

    /// <summary>
    /// The detected fields on the loaded document, in PDF points. Empty until a reading has run.
    /// </summary>
    public IReadOnlyList<DetectedField> DetectedFields => _detectedFields;

    /// <summary>True once a document's widgets have been read, even when there are none.</summary>
    /// <remarks>
    /// A reading that found no fields leaves an empty list, and an empty list is also what the
    /// viewer starts with; this tells the two apart.
    /// </remarks>
    public bool FieldModelValid => _fieldModelValid;

    /// <summary>
    /// The fields the form already has, in the form's own coordinates. Empty when the document has
    /// no AcroForm or has not been read.
    /// </summary>
    public IReadOnlyList<FormWidget> FileWidgets => _fileWidgets;

    /// <summary>Whether the field model has been read and the field editor covers this page.</summary>
    public bool IsFieldEditablePage(int pageIndex) =>
        _fieldModelValid && pageIndex >= 0 && pageIndex < PageCount && PlacedTextPageBox(pageIndex).Item2 == 0;

    /// <summary>What the writer takes — <c>null</c> until a reading has run, because <i>empty</i> and <i>not yet known</i> are not the same save.</summary>
    internal IReadOnlyList<DetectedField>? DetectedFieldsForWriter =>
        _fieldModelValid ? _detectedFields.ToList() : null;

    /// <summary>Whether the detected fields differ from the baseline taken at the last reading or save.</summary>
    private bool DetectedFieldsDirty
    {
        get
        {
            // Before the first reading there is nothing to compare against, so the fields never
            // count as dirty.
            if (!_fieldModelValid) return false;
            // The compare is by reference and by position, so it counts an edit that swaps in a
            // new record with equal values as a change. For example a baseline [a, b] against [b,
            // a] is dirty.
            if (_detectedFields.Count != _detectedFieldBaseline.Count) return true;
            for (var i = 0; i < _detectedFields.Count; i++)
                if (!ReferenceEquals(_detectedFields[i], _detectedFieldBaseline[i])) return true;
            return false;
        }
    }

    /// <summary>
    /// Whether these bytes could hold a form widget worth parsing.
    /// </summary>
    /// <remarks>
    /// A widget carries the <c>/Widget</c> name, unless it sits in a compressed object stream, where
    /// only <c>/ObjStm</c> is visible. The answer only decides whether a parse runs.
    /// </remarks>
    internal static bool MightHoldWidgets(byte[] bytes)
    {
        // A plain byte search, so it can report true for bytes that hold no widget. That only
        // costs a parse.
        var span = bytes.AsSpan();
        return span.IndexOf("/Widget"u8) >= 0 || span.IndexOf("/ObjStm"u8) >= 0;
    }

    /// <summary>Read one document in full; null on failure, which the caller turns into "nothing".</summary>
    internal static FieldRead? ReadFields(PdfDocument doc, byte[] bytes)
    {
        try
        {
            // With no widget markers in the bytes, this returns an empty reading rather than null,
            // so the model still becomes valid with no fields.
            if (!MightHoldWidgets(bytes)) return new FieldRead([], [], new Dictionary<(int, int), FieldBorder>());
            var detected = DetectedFieldReader.Read(doc);
            var widgets = DetectedFieldReader.ReadWidgets(doc);
            return new FieldRead(detected, widgets, ReadBorders(doc, widgets));
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("fields",
                "Reading form fields from the working document failed; they are left as they are.", ex);
            // Null makes ApplyFieldRead mark the model invalid, and the writer is then handed null
            // instead of an empty list.
            return null;
        }
    }

    /// <summary>What each form widget draws around itself — its width and its colour.</summary>
    /// <remarks>
    /// The width comes from the border-style dictionary or the legacy <c>/Border</c> array, the
    /// colour from <c>/C</c>. Only widgets that carry a width are in the result.
    /// </remarks>
    private static IReadOnlyDictionary<(int Page, int Annot), FieldBorder> ReadBorders(
        PdfDocument doc, IReadOnlyList<FormWidget> widgets)
    {
        var borders = new Dictionary<(int, int), FieldBorder>();
        foreach (var w in widgets)
        {
            // Detected widgets have not been written to the file, so there is no annotation to
            // read a border from.
            if (w.IsDetected) continue;
            try
            {
                var annots = doc.Pages[w.PageIndex].Elements.GetArray("/Annots");
                // The widget's annotation index is checked against the page's /Annots, so a stale
                // index is skipped instead of throwing.
                if (annots is null || w.AnnotIndex >= annots.Elements.Count) continue;
                if (annots.Elements.GetDictionary(w.AnnotIndex) is not PdfDictionary annot) continue;

                var width = 0d;
                // A /BS without a readable /W counts as width 1. In the legacy /Border array the
                // width is the third entry.
                if (annot.Elements.GetDictionary("/BS") is PdfDictionary border)
                    width = PlacedTextReader.TryNumber(border.Elements["/W"], out var v) ? v : 1;
                else if (annot.Elements["/Border"] is PdfArray legacy && legacy.Elements.Count >= 3
                         && PlacedTextReader.TryNumber(legacy.Elements[2], out var legacyWidth))
                    width = legacyWidth;
                // A zero or missing width means no border, and the widget is left out of the
                // result.
                if (width <= 0) continue;

                var colour = Rgb24.Black;
                if (annot.Elements["/C"] is PdfArray colorArray)
                {
                    var parts = new List<double>();
                    foreach (var part in colorArray.Elements)
                        if (PlacedTextReader.TryNumber(part, out var p)) parts.Add(Math.Clamp(p, 0, 1));
                    // Colour from /C by component count: one is grey, three are RGB, four are CMYK
                    // turned into RGB as (1 - c)(1 - k). For example [0, 1, 1, 0] gives (255, 0,
                    // 0). An empty or odd-length array keeps black.
                    colour = parts.Count switch
                    {
                        1 => new Rgb24(B(parts[0]), B(parts[0]), B(parts[0])),
                        3 => new Rgb24(B(parts[0]), B(parts[1]), B(parts[2])),
                        4 => new Rgb24(B((1 - parts[0]) * (1 - parts[3])),
                                       B((1 - parts[1]) * (1 - parts[3])),
                                       B((1 - parts[2]) * (1 - parts[3]))),
                        _ => colour,
                    };
                }
                borders[(w.PageIndex, w.AnnotIndex)] = new FieldBorder(width, colour);

                // Scales 0..1 to a byte, with halves rounding up. For example 0.5 gives 127.5,
                // which becomes 128.
                static byte B(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255, MidpointRounding.AwayFromZero);
            }
            catch
            {
                // A widget whose border entries cannot be read goes without one.
            }
        }
        return borders;
    }

    /// <summary>
    /// Replace the model with a fresh reading and say so.
    /// </summary>
    /// <remarks>
    /// The baseline resets here, so the dirty compare reads the new model as the saved state.
    /// </remarks>
    private void ApplyFieldRead(FieldRead? read)
    {
        // A gesture in flight was built against the old model; end it first.
        EndFieldGesture?.Invoke();

        _detectedFields.Clear();
        _fieldStacks.Clear();
        if (read is not null)
        {
            _detectedFields.AddRange(read.Model);
            _fileWidgets = read.Widgets;
            _fieldBorders = read.Borders;
            _fieldModelValid = true;
        }
        else
        {
            _fileWidgets = [];
            _fieldBorders = new Dictionary<(int, int), FieldBorder>();
            _fieldModelValid = false;
        }
        // The baseline is a copy of the list, so edits to the live list do not move it.
        _detectedFieldBaseline = new List<DetectedField>(_detectedFields);
        // A selection whose field is gone from the new reading is dropped.
        if (_selectedFieldId is not null
            && DetectedFieldEdits.Find(_detectedFields, _selectedFieldId) is null)
            _selectedFieldId = null;
        OnPropertyChanged(nameof(SelectedDetectedField));
        AfterFieldChange(checkReview: true);
    }

    /// <summary>
    /// Read what the saved file now holds and lay the widgets over what is showing.
    /// </summary>
    /// <remarks>
    /// Detected fields are not refreshed — only the baseline moves to them. The widgets and their
    /// borders are read again from the saved bytes on a worker thread.
    /// </remarks>
    private async Task AfterSaveReadFieldWidgetsAsync()
    {
        // Baseline first: the changes the writer just applied are already on the screen, and
        // "Save" does not go amber against what the writer was just handed.
        _detectedFieldBaseline = new List<DetectedField>(_detectedFields);

        var saved = _renderer.CurrentBytes;
        // Without a valid model there is nothing to lay widgets over, so only the baseline moves.
        if (saved is null || !_fieldModelValid) return;
        try
        {
            var read = await Task.Run(() =>
            {
                // Import mode opens the saved bytes only for reading, and the stream over them is
                // not writable.
                using var doc = PdfReader.Open(new MemoryStream(saved, writable: false), PdfDocumentOpenMode.Import);
                return ReadFields(doc, saved);
            }).ConfigureAwait(true);
            // A second save finishing meanwhile has its own pass under way; laying this one's
            // placement over those bytes would put yesterday's rects on today's file.
            if (read is null || saved != _renderer.CurrentBytes) return;
            _fileWidgets = read.Widgets;
            _fieldBorders = read.Borders;
            // The stacks are built from the widgets, so the cache must be cleared when they
            // change.
            _fieldStacks.Clear();
            NotAnEdit(() => AfterFieldChange(checkReview: false));
        }
        catch (Exception ex)
        {
            // The widgets keep what was read before the save.
            DiagnosticLogBuffer.Shared.Warn("fields",
                "Reading the fields back after a save failed; they show as they were.", ex);
        }
    }

    /// <summary>
    /// Forget everything the recognition pass and the last reading found — it was about the old bytes.
    /// </summary>
    private void ResetFields()
    {
        EndFieldGesture?.Invoke();
        // The detect run is cancelled first, so its result is not applied on top of the reset
        // model.
        _detectCts?.Cancel();
        // The review-ended event reports the field count, so it has to run before the list is
        // cleared.
        if (_reviewShown && IsReviewingFields)
            TrackField("field_review_ended", FieldAnalytics.ReviewEnded(_detectedFields.Count));
        _reviewShown = false;
        _detectedFields.Clear();
        _detectedFieldBaseline = new List<DetectedField>();
        _fileWidgets = [];
        _fieldBorders = new Dictionary<(int, int), FieldBorder>();
        _fieldStacks.Clear();
        _fieldModelValid = false;
        _selectedFieldId = null;
        ClearRulesCache();
        OnPropertyChanged(nameof(SelectedDetectedField));
        DetectedFieldsChanged?.Invoke();
        RaiseFieldCommandStates();
    }

    /// <summary>Asks the view to end any field gesture in flight.</summary>
    /// <remarks>Raised before the field model is replaced: a release after that would commit against a model that has gone.</remarks>
    public event Action? EndFieldGesture;

    /// <summary>One page's stacks — for the overlay, which has no document to read.</summary>
    /// <remarks>
    /// Built on first use per page, because the overlay only ever asks about the one it is laying
    /// out. The cache is cleared alongside the model, which is the only place it changes.
    /// </remarks>
    public FieldStack FieldStackFor(int pageIndex)
    {
        // Built lazily and cached until the model clears _fieldStacks.
        if (!_fieldStacks.TryGetValue(pageIndex, out var stack))
            _fieldStacks[pageIndex] = stack = FieldStack.Build(pageIndex, _fileWidgets, _detectedFields);
        return stack;
    }

    /// <summary>The value a group shows <b>as an author edit</b> — the value of its last pending edit, or the file's.</summary>
    /// <remarks>
    /// The edit list is oldest-first, so the last matching one is the current value.
    /// </remarks>
    public string AuthorValue(string fullName)
    {
        // Checkbox edits are skipped here, so a text value is never taken from them.
        for (var i = _formEdits.Count - 1; i >= 0; i--)
            if (_formEdits[i].Kind != FormFieldKind.CheckBox && _formEdits[i].Name == fullName)
                return _formEdits[i].StringValue;
        // When no edit matches, this falls back to the file value, which is empty when no widget
        // has that name.
        return FileAuthorValue(fullName);
    }

    /// <summary>The file's value for an author field — from the first widget that carries that name.</summary>
    private string FileAuthorValue(string fullName) =>
        _fileWidgets.FirstOrDefault(w => !w.IsDetected && w.FullName == fullName)?.Value ?? "";

    /// <summary>
    /// What to lay a picker over — one per widget that takes a click in place.
    /// </summary>
    /// <remarks>
    /// Rebuilt every paint rather than cached: the model and the selection both move. The stacks
    /// themselves come from a cache that only changes with the model.
    /// </remarks>
    public IReadOnlyList<FieldPaint> FieldsToPaint(int pageIndex)
    {
        // Nothing to paint on a page the field editor does not cover.
        if (!IsFieldEditablePage(pageIndex)) return [];
        var stack = FieldStackFor(pageIndex);
        var editing = _editor?.Field;
        var reviewing = IsReviewingFields;
        var paints = new List<FieldPaint>();
        foreach (var w in stack.Widgets)
        {
            if (!w.TakesInPlaceEditor) continue;
            // A detected widget has not been written yet, so what it should look like is
            // decided by its own type rather than by anything a document says.
            if (w.DetectedField is { } field)
            {
                // The detected widget being typed into is flagged through IsBeingTyped.
                var looksLikeFile = editing?.DetectedFieldId == field.Id;
                paints.Add(new FieldPaint(w, field.Rect, FieldLookKind.Outlined, null, null,
                    field.Format, field.Value,
                    IsBeingTyped: looksLikeFile, IsSelected: _selectedFieldId == field.Id));
            }
            else if (w.Author is { } author)
            {
                // Several widgets can share one name and value, so the box must match too. Only
                // the widget being typed into is marked.
                var looksLikeFile = editing?.AuthorName == author.FullName && editing.Box == author.Rect;
                // A widget with no border entry gets a default with width 0, which paints with no
                // border.
                _fieldBorders.TryGetValue((author.PageIndex, author.AnnotIndex), out var border);
                paints.Add(new FieldPaint(w, author.Rect, FieldLook.For(author, reviewing), author.Background,
                    border.Width > 0 ? border : null, author.Format, AuthorValue(author.FullName),
                    IsBeingTyped: looksLikeFile, IsSelected: false));
            }
        }
        return paints;
    }

    /// <summary>
    /// A copy of the bytes with the widgets the client draws hidden from the renderer.
    /// </summary>
    /// <remarks>
    /// The renderer draws every appearance a document carries and this client draws the fields
    /// itself, so both would answer — the copy keeps a field from showing twice. Only widgets on
    /// unrotated pages are hidden. Null when nothing was hidden.
    /// </remarks>
    internal static byte[]? HideClientDrawnFields(byte[] bytes)
    {
        if (!MightHoldWidgets(bytes)) return null;
        using var doc = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.Modify);
        // Rotations are read once up front for the widget filter.
        var rotations = new int[doc.PageCount];
        for (var p = 0; p < doc.PageCount; p++)
            rotations[p] = PageGeometry.NormalizeRotation(doc.Pages[p].Rotate);
        var hidden = FieldDisplay.Hide(doc,
            w => FieldDisplay.ClientDrawsLikeTheMac(w)
                 && w.PageIndex >= 0 && w.PageIndex < rotations.Length
                 && rotations[w.PageIndex] == 0);
        // When nothing was hidden, null spares the caller a re-saved copy.
        if (hidden == 0) return null;
        using var output = new MemoryStream();
        doc.Save(output, closeStream: false);
        return output.ToArray();
    }

    /// <summary>The copy the renderer holds, without pending form edits.</summary>
    private static PlacedTextDisplay.ScreenCopy BuildScreenCopy(byte[] bytes) =>
        BuildScreenCopy(bytes, []);

    /// <summary>
    /// The copy the renderer holds, with the pending form edits applied so the page shows the
    /// values picked but not yet saved.
    /// </summary>
    private static PlacedTextDisplay.ScreenCopy BuildScreenCopy(byte[] original,
        IReadOnlyList<FormFieldEdit> pendingFormEdits)
    {
        var bytes = original;
        if (pendingFormEdits.Count > 0)
        {
            // If applying the edits fails, the page falls back to the saved values instead of
            // failing the copy.
            try { bytes = WithFormEdits(original, pendingFormEdits); }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("fields",
                    "Showing the picked form values failed; the page shows the saved ones.", ex);
                bytes = original;
            }
        }

        var copy = BuildScreenCopyOf(bytes);
        // A reference compare: equal means no edits were applied, so a null copy is a valid
        // answer.
        if (bytes == original) return copy;
        // Edits were applied, so the copy must carry them even when nothing else was hidden.
        if (copy is not null) return copy;
        int pages;
        // If the page count cannot be read, the copy reports 0 pages.
        try { pages = PDFtoImage.Conversion.GetPageCount(bytes); } catch { pages = 0; }
        return new PlacedTextDisplay.ScreenCopy(bytes, pages, []);
    }

    /// <summary>The bytes with the given form edits applied.</summary>
    private static byte[] WithFormEdits(byte[] bytes, IReadOnlyList<FormFieldEdit> edits)
    {
        using var doc = PdfReader.Open(new MemoryStream(bytes, writable: false), PdfDocumentOpenMode.Modify);
        PdfFormFields.ApplyFieldEdits(doc, edits);
        using var output = new MemoryStream();
        doc.Save(output, closeStream: false);
        return output.ToArray();
    }

    private static PlacedTextDisplay.ScreenCopy? BuildScreenCopyOf(byte[] bytes)
    {
        var copy = BuildPlacedTextScreenCopy(bytes);
        byte[]? withFields = null;
        try { withFields = HideClientDrawnFields(copy?.Bytes ?? bytes); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("fields",
                "Hiding the fields this app draws failed; the renderer draws them too.", ex);
        }
        // The shapes this app draws itself are hidden from the renderer too, on top of whatever
        // has already been hidden, whether or not the placed-text copy could be built.
        withFields = HideOurShapes(withFields ?? copy?.Bytes ?? bytes) ?? withFields;
        // The notes, highlights and drawings this app draws come out of the renderer's path
        // in the same pass.
        try { withFields = HideNativeMarks(withFields ?? copy?.Bytes ?? bytes) ?? withFields; }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("marks",
                "Hiding the notes, highlights and drawings this app draws failed; the renderer draws them too.",
                ex);
        }
        // When nothing was hidden at all, the placed-text copy or null is returned as it is.
        if (withFields is null) return copy;
        // The placed-text copy keeps its other data and takes the further-hidden bytes.
        if (copy is not null) return copy with { Bytes = withFields };
        int pages;
        try { pages = PDFtoImage.Conversion.GetPageCount(bytes); } catch { pages = 0; }
        return new PlacedTextDisplay.ScreenCopy(withFields, pages, []);
    }

    /// <summary>
    /// The picked detected field, or <c>null</c> when nothing is picked or the field model has not
    /// been read.
    /// </summary>
    public DetectedField? SelectedDetectedField
    {
        get
        {
            var id = _selectedFieldId;
            // The id is copied once, so the null check and the lookup use the same value.
            if (id is null || !_fieldModelValid) return null;
            return DetectedFieldEdits.Find(_detectedFields, id);
        }
    }
}
