/*
 * Keeps two kinds of document state in step with the on-screen document: pending form field values
 * and a persistent document history that lets undo and redo run past the in-session overlay stack.
 * Form edits live in _formEdits, at most one per field name. Each change there rebuilds a filtered
 * display list and re-renders the page images. After a save they move into _heldFormValues. Guide
 * targets for snapping are gathered per page from placed text, overlays, placed fields and shapes,
 * in one coordinate space per page. History work runs in a fixed order: it begins on load, is told
 * about edits, flushes and saves, and ends on close or sign-out. Failures there are logged and
 * leave undo limited to the session rather than stopping the viewer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using Galvorix.Core.Documents;
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Pdf;
using Galvorix.Core.Shapes;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel
{
    /// <summary>
    /// Builds the value a field shows now. A checkbox uses its pending checkbox edit if there is
    /// one. Otherwise it uses the file's CurrentChecked, and false when the name has no field info.
    /// A pending edit of another kind is ignored here.
    /// </summary>
    private FormFieldEdit ShownValueOf(string name, FormFieldKind kind)
    {
        switch (kind)
        {
            // Text and choice values come from CurrentText and CurrentExport, which may already
            // include pending edits, so only the checkbox branch looks up PendingEdit itself.
            case FormFieldKind.Text:
                return new FormFieldEdit { Name = name, Kind = kind, StringValue = CurrentText(name) };
            case FormFieldKind.CheckBox:
                FormFieldEdit? pending = PendingEdit(name);
                return new FormFieldEdit
                {
                    Name = name,
                    Kind = kind,
                    BoolValue = pending != null && pending.Kind == FormFieldKind.CheckBox
                        ? pending.BoolValue
                        : _fieldInfos.TryGetValue(name, out FormFieldInfo? info) && info.CurrentChecked,
                };
            default:
                return ValueEdit(name, kind, CurrentExport(name));
        }
    }

    /// <summary>
    /// Gives the value stored in the file for a field, taken from _fieldInfos. It returns null when
    /// the name is unknown, so callers can tell "no such field" from an empty value.
    /// </summary>
    private FormFieldEdit? FileValueOf(string name, FormFieldKind kind)
    {
        if (!_fieldInfos.TryGetValue(name, out FormFieldInfo? info))
            return null;
        switch (kind)
        {
            case FormFieldKind.Text:
                return new FormFieldEdit { Name = name, Kind = kind, StringValue = info.CurrentText };
            case FormFieldKind.CheckBox:
                return new FormFieldEdit { Name = name, Kind = kind, BoolValue = info.CurrentChecked };
            default:
                return ValueEdit(name, kind, info.CurrentExport);
        }
    }

    /// <summary>
    /// Turns a choice export into an edit. Example: Radio with export null gives StringValue "Off"
    /// with ClearsValue set. A list with export "A" gives StringValue "A" and ClearsValue unset.
    /// </summary>
    private static FormFieldEdit ValueEdit(string name, FormFieldKind kind, string? export)
    {
        if (!IsNoChoice(kind, export))
            return new FormFieldEdit { Name = name, Kind = kind, StringValue = export };
        return new FormFieldEdit
        {
            Name = name,
            Kind = kind,
            StringValue = kind == FormFieldKind.Radio ? "Off" : string.Empty,
            ClearsValue = true,
        };
    }

    /// <summary>
    /// Null or empty counts as no choice for every kind, but "Off" only for radios. A list whose
    /// export is "Off" counts as a real choice.
    /// </summary>
    private static bool IsNoChoice(FormFieldKind kind, string? export) =>
        string.IsNullOrEmpty(export) || (kind == FormFieldKind.Radio && export == "Off");

    /// <summary>
    /// Compares using a's kind only. Text treats null and empty as equal. Any two no-choice values
    /// are equal whatever their strings, so radio "Off" matches radio "".
    /// </summary>
    private static bool SameValue(FormFieldEdit a, FormFieldEdit b)
    {
        switch (a.Kind)
        {
            case FormFieldKind.Text:
                return string.Equals(a.StringValue ?? "", b.StringValue ?? "", StringComparison.Ordinal);
            case FormFieldKind.CheckBox:
                return a.BoolValue == b.BoolValue;
            default:
                return IsNoChoice(a.Kind, a.StringValue)
                    ? IsNoChoice(b.Kind, b.StringValue)
                    : string.Equals(a.StringValue, b.StringValue, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Drops pending edits, the display list and held values together, so nothing from the previous
    /// document leaks into rendering.
    /// </summary>
    private void ClearFormEdits()
    {
        _formEdits.Clear();
        _formEditsForDisplay = Array.Empty<FormFieldEdit>();
        _heldFormValues.Clear();
    }

    /// <summary>
    /// Keeps saved edits as held values keyed by name before clearing the pending list. A later
    /// edit with the same name overwrites an earlier one.
    /// </summary>
    private void FormEditsSaved()
    {
        foreach (FormFieldEdit edit in _formEdits)
            _heldFormValues[edit.Name] = edit;
        _formEdits.Clear();
        _formEditsForDisplay = Array.Empty<FormFieldEdit>();
    }

    /// <summary>
    /// Removing by name first keeps one pending edit per field. A null edit just withdraws it.
    /// </summary>
    private void ReplaceFormEdit(string name, FormFieldEdit? edit)
    {
        _formEdits.RemoveAll(e => e.Name == name);
        if (edit != null)
            _formEdits.Add(edit);
        OnDirtyChanged();
        RaiseCommandStates();
        // The refresh task is stored so tests can await it through FormDisplayRefreshForTests.
        _formDisplayRefresh = RefreshFormDisplayAsync();
    }

    internal Task FormDisplayRefreshForTests => _formDisplayRefresh ?? Task.CompletedTask;

    internal byte[] RenderBytesForTests => _renderer.RenderBytesForTests;

    public int PageImagesVersion { get; private set; }

    /// <summary>
    /// The display list is rebuilt before the HasDocument check, so it matches _formEdits even when
    /// no document is open. It leaves out text edits for fields edited in place.
    /// </summary>
    private async Task RefreshFormDisplayAsync()
    {
        _formEditsForDisplay = _formEdits
            .Where(e => e.Kind != FormFieldKind.Text || !IsInPlaceFieldName(e.Name))
            .ToArray();
        if (!HasDocument)
            return;
        try
        {
            // A false result from the rebuild means no new images, so the version stays unchanged
            // and no repaint is raised.
            if (!await _renderer.RebuildScreenCopyAsync(default).ConfigureAwait(true))
                return;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("fields", "Showing a picked form value failed.", ex);
            return;
        }
        // Bumping PageImagesVersion and raising its change tells bound views to fetch fresh page
        // images.
        PageImagesVersion++;
        OnPropertyChanged(nameof(PageImagesVersion));
        RaiseRepaint();
    }

    /// <summary>
    /// The flag is stored in PlacedTextPreferences through SmartGuides. Setting the same value does
    /// nothing: no change notification and no analytics event.
    /// </summary>
    public bool AlignmentGuidesEnabled
    {
        get => SmartGuides.IsEnabled(PlacedTextPreferences);
        set
        {
            if (value == AlignmentGuidesEnabled)
                return;
            SmartGuides.SetEnabled(PlacedTextPreferences, value);
            OnPropertyChanged(nameof(AlignmentGuidesEnabled));
            _analytics?.Track("alignment_guides_toggled", Props(("on", (object)value)));
        }
    }

    /// <summary>
    /// Uses the page box and rotation kept in _ptPageBoxes when known. Otherwise it uses the page
    /// size at rotation 0, with a non-positive width or height replaced by 612 or 792 points.
    /// </summary>
    public GuideSpace GuideSpaceFor(int pageIndex)
    {
        if (_ptPageBoxes.TryGetValue(pageIndex, out (RectD Box, int Rotation) box))
            return GuideSpace.For(box.Box, box.Rotation);
        var (width, height) = PageSizePoints(pageIndex);
        return GuideSpace.For(new RectD(0d, 0d, width > 0d ? width : 612d, height > 0d ? height : 792d), 0);
    }

    /// <summary>
    /// A snapping drag is built only when the caller asks for snapping and guides are enabled.
    /// Otherwise drag stays null and the move proceeds without guides. The normalized start box is
    /// converted into page space first.
    /// </summary>
    public GuidedMarkMove StartGuidedMarkMove(
        int pageIndex, (double, double, double, double) startNorm,
        double pressPx, double pressPy, double widthPx, double heightPx,
        object identity, bool snaps, GuideModifiers atPress)
    {
        GuideSpace space = GuideSpaceFor(pageIndex);
        AlignmentGuideDrag? drag = null;
        if (snaps && AlignmentGuidesEnabled)
        {
            drag = AlignmentGuideDrag.Box(
                space.FromNormalized(startNorm.Item1, startNorm.Item2, startNorm.Item3, startNorm.Item4),
                null,
                space.Page,
                space.Scale(widthPx),
                GuideTargetsForPage(pageIndex, space),
                new object[] { identity },
                atPress);
        }
        return new GuidedMarkMove(space, startNorm, pressPx, pressPy, widthPx, heightPx, drag);
    }

    /// <summary>
    /// Example: field 3 gives "field:3". This is the identity its guide target carries, so a moving
    /// field can pass the same string.
    /// </summary>
    public static string GuideFieldIdentity(int fieldIndex) => "field:" + fieldIndex.ToString();

    /// <summary>
    /// Collects targets on the given page from four sources. On rotated pages, placed text and
    /// shape boxes are mapped with FromUser, and placed text loses its baseline. Overlays and
    /// fields are stored normalized and go through FromNormalized in every case.
    /// </summary>
    public IReadOnlyList<GuideTarget> GuideTargetsForPage(int pageIndex, GuideSpace space)
    {
        var targets = new List<GuideTarget>();
        foreach (PlacedTextGroup group in _placedTexts)
        {
            if (group.PageIndex != pageIndex)
                continue;
            GuideTarget target = GuideTarget.ForPlacedText(group, PlacedTextCatalog);
            targets.Add(space.Rotation != 0
                ? target with { Box = space.FromUser(target.Box), Baseline = null }
                : target);
        }
        foreach (PdfOverlay overlay in _overlays.ForPage(pageIndex))
        {
            targets.Add(new GuideTarget(
                GuideKindOf(overlay),
                space.FromNormalized(overlay.X, overlay.Y, overlay.Width, overlay.Height),
                null, overlay.Id, false));
        }
        // Placed fields are added as Stamp targets, identified by GuideFieldIdentity.
        foreach (var (index, field) in PlacedFieldsForPage(pageIndex))
        {
            targets.Add(new GuideTarget(
                GuideTargetKind.Stamp,
                space.FromNormalized(field.X, field.Y, field.W, field.H),
                null, GuideFieldIdentity(index), false));
        }
        foreach (ShapeModel shape in _shapes)
        {
            if (shape.PageIndex != pageIndex)
                continue;
            GuideTarget target = ShapeGuides.Target(shape, false);
            targets.Add(space.Rotation != 0
                ? target with { Box = space.FromUser(target.Box) }
                : target);
        }
        return targets;
    }

    /// <summary>
    /// Overlay kinds not listed here map to Other.
    /// </summary>
    public static GuideTargetKind GuideKindOf(PdfOverlay overlay) => overlay.Kind switch
    {
        OverlayKind.Signature => GuideTargetKind.Stamp,
        OverlayKind.Image => GuideTargetKind.Stamp,
        OverlayKind.TextNote => GuideTargetKind.PlacedText,
        OverlayKind.TextEdit => GuideTargetKind.PlacedText,
        OverlayKind.Whiteout => GuideTargetKind.Cover,
        OverlayKind.Highlight => GuideTargetKind.Markup,
        OverlayKind.Freehand => GuideTargetKind.Ink,
        _ => GuideTargetKind.Other,
    };

    /// <summary>
    /// Only signatures, images, text notes and text edits snap when moved, since only they map to
    /// Stamp or PlacedText.
    /// </summary>
    public static bool OverlaySnapsWhenMoved(PdfOverlay overlay) =>
        GuideKindOf(overlay) is GuideTargetKind.Stamp or GuideTargetKind.PlacedText;

    /// <summary>
    /// Null turns history off for later loads. A non-null store is pruned at once, and if pruning
    /// fails the store is still kept.
    /// </summary>
    public DocumentHistoryStore? HistoryStore
    {
        get => _historyStore;
        set
        {
            _historyStore = value;
            if (value == null)
                return;
            try
            {
                value.PruneStale(null);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                DiagnosticLogBuffer.Shared.Warn(HistorySource, "The launch clean-up of document histories failed; the next launch tries again.", ex);
            }
        }
    }

    /// <summary>
    /// Puts the history folder, named HistorySource, next to the drafts root rather than inside it.
    /// </summary>
    public static string DefaultHistoryRoot() =>
        Path.Combine(Path.GetDirectoryName(DraftService.DefaultRoot())!, HistorySource);

    /// <summary>
    /// The only argument given is a warning sink, so the store's problems reach the diagnostic log.
    /// </summary>
    public static DocumentHistoryStore CreateHistoryStore() =>
        new DocumentHistoryStore(
            DefaultHistoryRoot(),
            null,
            null,
            (sentence, ex) => DiagnosticLogBuffer.Shared.Warn(HistorySource, sentence, ex),
            null);

    /// <summary>
    /// Uses the given store or builds the default one. Failures are logged so start-up continues.
    /// </summary>
    public static void RemoveProvisionalHistoryLeftovers(DocumentHistoryStore? store = null)
    {
        try
        {
            (store ?? CreateHistoryStore()).RemoveProvisionalLeftovers();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "The launch clean-up of documents' histories failed; the next launch tries again.", ex);
        }
    }

    public void EndDocumentHistoryForQuit() => EndDocumentHistory();

    private int UndoDepth => _overlays.UndoDepth;

    /// <summary>
    /// Stays true while a step is in flight, so Undo stays enabled and further presses can be
    /// queued through QueueHistoryPress.
    /// </summary>
    private bool CanUndoThroughHistory =>
        _historyStepInFlight || (_documentHistory?.CanStepBack ?? false);

    private bool CanRedoThroughHistory =>
        _historyStepInFlight || (_documentHistory?.CanStepForward ?? false);

    /// <summary>
    /// Each overlay push is reported to the history with the depth before it. The sign-out handler
    /// is kept in a field and runs ForgetAccountHistories through the UI dispatcher rather than
    /// inline.
    /// </summary>
    private void InitDocumentHistory(BravelyAccountService? account)
    {
        _overlays.StepPushed += depthBefore =>
            WithDocumentHistory(h => h.DidPush(depthBefore));
        if (account != null)
        {
            _signedOutAccountHandler = leaving =>
                BravelyAccountGtk.UiDispatcher.Post(() => ForgetAccountHistories(leaving));
            account.SignedOutAccount += _signedOutAccountHandler;
        }
    }

    /// <summary>
    /// Does nothing without a history. A failing call is logged and the history stays attached.
    /// </summary>
    private void WithDocumentHistory(Action<DocumentHistory> act)
    {
        DocumentHistory? history = _documentHistory;
        if (history == null)
            return;
        try
        {
            act(history);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "The document's history could not follow an edit; undo reaches no further than this session.", ex);
        }
    }

    /// <summary>
    /// A load that came from the history itself is skipped, so stepping does not restart the
    /// history. Any previous history is ended first. The owner comes from the test hook, otherwise
    /// from the account id.
    /// </summary>
    private void BeginDocumentHistoryForLoad(byte[] bytes, string? sourcePath, string? source, bool wasEncrypted, HistoryFacts? facts)
    {
        if (_historyStore == null || source == HistorySource)
            return;
        EndDocumentHistory();
        try
        {
            string? owner = HistoryOwnerForTests?.Invoke() ?? _account?.BravelyAccountId;
            // For a recovered draft, a file path with missing facts counts as protected. The file
            // hash is passed only when the facts say unprotected and the file stamp has not
            // changed since they were read.
            if (source == DraftRecoverySource)
            {
                bool isProtected = sourcePath != null && (facts == null || facts.FileIsProtected);
                string? fileSha256 =
                    sourcePath != null && facts != null && !facts.FileIsProtected &&
                    facts.FileStamp == DocumentHistoryStore.FileStamp.Of(sourcePath)
                        ? facts.FileSha256
                        : null;
                _documentHistory = new DocumentHistory(_historyStore, sourcePath, isProtected, null, owner, fileSha256);
                _documentHistory.Recovered(bytes);
            }
            else
            {
                // A normal load counts as protected when it was encrypted or has any restricted
                // permission. The opened bytes and their hash start the history.
                bool isProtected = wasEncrypted || _permissions != PdfPermissions.All;
                _documentHistory = new DocumentHistory(_historyStore, sourcePath, isProtected, bytes, owner, facts?.OpenedSha256);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure the field is reset, so no half-built history receives edits.
            _documentHistory = null;
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "The document's history could not be opened; undo reaches no further than this session.", ex);
        }
    }

    /// <summary>
    /// Returns null for history loads and for documents without a path. A normal load hashes the
    /// bytes it opened.
    /// </summary>
    private static HistoryFacts? ReadHistoryFacts(byte[] bytes, string? sourcePath, string? source)
    {
        if (source == HistorySource || sourcePath == null)
            return null;
        if (source != DraftRecoverySource)
            return new HistoryFacts(DocumentHistoryStore.Sha256Hex(bytes), false, null, null);

        // The stamp is taken before the read, so a file changed later will not match it in
        // BeginDocumentHistoryForLoad.
        DocumentHistoryStore.FileStamp? stamp = DocumentHistoryStore.FileStamp.Of(sourcePath);
        try
        {
            byte[] fileBytes = File.ReadAllBytes(sourcePath);
            PdfOpenOutcome outcome = PdfDecryptor.OpenBytes(fileBytes);
            // Any encryption, password outcome or restricted permission marks the file protected,
            // and a protected file gets no hash.
            bool isProtected = outcome.Kind != PdfOpenKind.Unencrypted || outcome.WasEncrypted ||
                outcome.Permissions != PdfPermissions.All;
            return new HistoryFacts(null, isProtected, isProtected ? null : DocumentHistoryStore.Sha256Hex(fileBytes), stamp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "The recovered document's file could not be read; no history is kept for it.", ex);
            // An unreadable file is treated as protected, but its stamp is still kept.
            return new HistoryFacts(null, true, null, stamp);
        }
    }

    /// <summary>
    /// Clears the field before Close, so the history is detached even if Close throws.
    /// </summary>
    private void EndDocumentHistory()
    {
        DocumentHistory? history = _documentHistory;
        _documentHistory = null;
        if (history == null)
            return;
        try
        {
            history.Close();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "The document's history could not be closed; its next open tidies it.", ex);
        }
    }

    /// <summary>
    /// Abandons the open history only when the leaving account owns it. Removing that account's
    /// stored histories runs either way.
    /// </summary>
    private void ForgetAccountHistories(string leaving)
    {
        DocumentHistory? history = _documentHistory;
        if (history != null && history.Owner == leaving)
        {
            _documentHistory = null;
            try
            {
                history.Abandon();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                DiagnosticLogBuffer.Shared.Warn(HistorySource, "The open document's history could not be stopped at sign-out.", ex);
            }
            RaiseCommandStates();
        }
        try
        {
            _historyStore?.RemoveHistoriesOf(leaving);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "The signed-out account's document histories could not all be removed; the launch clean-up removes them in 30 days.", ex);
        }
    }

    /// <summary>
    /// Edits made inside NotAnEdit are not reported, since the counter is above zero.
    /// </summary>
    private void NoteDocumentHistoryEdit()
    {
        if (_notAnEdit > 0)
            return;
        WithDocumentHistory(h => h.ContentChanged(UndoDepth));
    }

    /// <summary>
    /// A counter rather than a flag lets calls nest. The finally restores it even when change
    /// throws.
    /// </summary>
    private void NotAnEdit(Action change)
    {
        _notAnEdit++;
        try
        {
            change();
        }
        finally
        {
            _notAnEdit--;
        }
    }

    private void NoteDocumentHistorySessionRestart() =>
        WithDocumentHistory(h => h.SessionRestarted(UndoDepth));

    /// <summary>
    /// Returns false when there is no history or the call fails, so the caller cannot tell the two
    /// apart.
    /// </summary>
    private bool DocumentHistoryOpenedAs(byte[] bytes)
    {
        DocumentHistory? history = _documentHistory;
        if (history == null)
            return false;
        try
        {
            return history.OpenedAs(bytes);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "The document's history could not take the searchable scan as the document it opened as.", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns null, offering nothing to the history, while a gesture, a crop or a background text
    /// read is active.
    /// </summary>
    private DocumentHistory.Recording? BeginHistoryFlush()
    {
        if (_mutationActive || _crop != null)
            return null;
        if (_textReadCts != null)
            return null;
        try
        {
            return _documentHistory?.BeginFlush(UndoDepth);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "A draft flush could not be offered to the document's history.", ex);
            return null;
        }
    }

    /// <summary>
    /// The history is passed in because _documentHistory may have been replaced during the flush.
    /// Command states are refreshed only if it is still the current one.
    /// </summary>
    private void EndHistoryFlush(DocumentHistory? history, DocumentHistory.Recording? recording)
    {
        if (history == null || recording == null)
            return;
        try
        {
            history.EndFlush(recording);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "A draft flush could not be kept in the document's history.", ex);
        }
        if (history == _documentHistory)
            RaiseCommandStates();
    }

    /// <summary>
    /// Records the undo depth and edit count at the moment the save starts.
    /// </summary>
    private DocumentHistory.Recording? BeginHistorySave()
    {
        try
        {
            return _documentHistory?.BeginSave(UndoDepth, _documentHistory.EditCount);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "A save could not be offered to the document's history.", ex);
            return null;
        }
    }

    /// <summary>
    /// Uses the given history if any, otherwise the current one. Failures are logged and the staged
    /// state is left for launch clean-up.
    /// </summary>
    private void DiscardHistoryRecording(DocumentHistory.Recording? recording, DocumentHistory? history = null)
    {
        if (recording == null)
            return;
        try
        {
            (history ?? _documentHistory)?.Discard(recording);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "A staged state could not be removed; the launch clean-up does.", ex);
        }
    }

    private void EndHistorySave(DocumentHistory.Recording? recording, string dest)
    {
        if (recording == null)
            return;
        WithDocumentHistory(h => h.EndSave(recording, dest));
    }

    /// <summary>
    /// When the screen state is not yet recorded, cancels any pending autosave and starts a draft
    /// flush without awaiting it.
    /// </summary>
    private void KeepUnrecordedStateBeforeLeaving()
    {
        if (_documentHistory?.NeedsRecording != true)
            return;
        _autosaveCts?.Cancel();
        _ = FlushDraftAsync(default);
    }

    /// <summary>
    /// Returns false when no step is running, so the caller handles the press itself. Otherwise the
    /// press is handled: it is queued (true means back) while fewer than 32 are waiting, and
    /// dropped silently beyond that.
    /// </summary>
    private bool QueueHistoryPress(bool back)
    {
        if (!_historyStepInFlight)
            return false;
        if (_historyPressesWaiting.Count < 32)
            _historyPressesWaiting.Enqueue(back);
        return true;
    }

    /// <summary>
    /// Steps the stored history only when no editor is open and the in-session overlay stack is
    /// spent in that direction. The running step is kept in _historyStep.
    /// </summary>
    private bool TryStepDocumentHistory(bool back)
    {
        if (_editor != null)
            return false;
        if (back ? _overlays.CanUndo : _overlays.CanRedo)
            return false;
        DocumentHistory? history = _documentHistory;
        if (history == null || !(back ? history.CanStepBack : history.CanStepForward))
            return false;
        _historyStep = StepDocumentHistoryAsync(back);
        return true;
    }

    internal Func<string?>? HistoryOwnerForTests { get; set; }

    internal Action? AfterHistoryStagedForTests { get; set; }

    internal Func<Task>? BeforeDraftWriteForTests { get; set; }

    internal Func<Task>? BeforeStepDraftWriteForTests { get; set; }

    private Task WaitForStepDraftWriteAsync() => _historyStepDraftWrite;

    internal DocumentHistory? DocumentHistoryForTests => _documentHistory;

    internal void SignedOutForTests(string leaving) => ForgetAccountHistories(leaving);

    /// <summary>
    /// Loops until no step runs, nothing is queued and the step task is done. The yield lets
    /// replayed presses start their own steps.
    /// </summary>
    internal async Task HistorySettledForTestsAsync()
    {
        while (_historyStepInFlight || _historyPressesWaiting.Count > 0 || !_historyStep.IsCompleted)
        {
            await _historyStep.ConfigureAwait(true);
            await Task.Yield();
        }
    }

    private bool GestureInProgress => _mutationActive || _crop != null;

    public event Action? KeepViewForHistoryStep;

    internal Action? HistoryStepReadForTests { get; set; }

    internal Action? HistoryStepLandedForTests { get; set; }

    private async Task WaitForHistoryStepAsync()
    {
        while (_historyStepInFlight || !_historyStep.IsCompleted)
            await _historyStep.ConfigureAwait(true);
    }

    /// <summary>
    /// A step is refused while another runs, while busy or during OCR. A background text read is
    /// cancelled first so it cannot race the document swap.
    /// </summary>
    private async Task StepDocumentHistoryAsync(bool back)
    {
        DocumentHistory? history = _documentHistory;
        if (history == null || _historyStepInFlight || _isBusy || IsOcrRunning || !HasDocument)
            return;
        CancelBackgroundTextRead("history_step");
        _historyStepInFlight = true;
        RaiseCommandStates();
        try
        {
            // Waits for pending recordings, then flushes the unrecorded state to a draft, so the
            // version being left can be returned to.
            await history.RecordingsSettled().ConfigureAwait(true);
            if (history.NeedsRecording)
            {
                _autosaveCts?.Cancel();
                await FlushDraftAsync(default).ConfigureAwait(true);
                await history.RecordingsSettled().ConfigureAwait(true);
            }
            // If the history or document changed during the waits, the step is dropped.
            if (history != _documentHistory || !HasDocument)
                return;
            if (history.HasUnrecordedEdit)
            {
                Beep();
                StatusText = "This version couldn't be kept, so Undo stops here.";
                DiagnosticLogBuffer.Shared.Info(HistorySource, "A step through the document's history was refused: the state on screen could not be kept.");
                return;
            }
            // A null target means there is nothing further in that direction.
            int? target = back ? history.StepBackTarget() : history.StepForwardTarget();
            if (target is not int index)
                return;
            // The generation is read before the state bytes are loaded off the UI thread and is
            // passed on, so ShowHistoryStateAsync can tell whether the history moved meanwhile.
            long generation = history.Generation;
            Func<byte[]?>? reader = history.StateReader(index);
            byte[]? bytes = reader == null ? null : await Task.Run(reader).ConfigureAwait(true);
            if (bytes == null || bytes.Length <= 0)
            {
                // The beep and warning are given only if this history is still current.
                if (history == _documentHistory)
                {
                    Beep();
                    DiagnosticLogBuffer.Shared.Warn(HistorySource, "A state of the document's history could not be read; the document stays as it is.", null);
                }
                return;
            }
            // The view marks the spot being left before the step's document replaces it.
            KeepViewForHistoryStep?.Invoke();
            await ShowHistoryStateAsync(history, index, bytes, back, generation).ConfigureAwait(true);
        }
        finally
        {
            // Clearing the flag before replay lets each queued press act again. The loop stops as
            // soon as a replayed press sets _historyStepInFlight, and the remaining presses are
            // left for that step's own finally.
            _historyStepInFlight = false;
            RaiseCommandStates();
            while (!_historyStepInFlight && _historyPressesWaiting.Count > 0)
            {
                if (_historyPressesWaiting.Dequeue())
                    await UndoAsync().ConfigureAwait(true);
                else
                    await RedoAsync().ConfigureAwait(true);
            }
        }
    }
}
