using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GALVORIX.Teams;
using Galvorix.Core.Documents;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Pdf;
using Galvorix.Core.Shapes;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;

namespace GALVORIX.ViewModels;

/// <summary>
/// The viewer window's logic — file commands, navigation, the working buffer and the marks
/// placed on the pages.
/// </summary>
public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    private async Task ShowHistoryStateAsync(DocumentHistory history, int index, byte[] bytes, bool back, long generation)
    {
        // Captured before the load so that, if the load throws after the renderer already switched
        // bytes, the tab can be put back on the state that was showing.
        byte[] shownBefore = _renderer.CurrentBytes;
        string? path = _currentPath;
        string? opened = _openedDisplayName;
        string? renamed = _renamedDisplayName;
        string? docId = _docId;
        string? cloudId = _cloudDocumentId;
        bool fromDesktop = OpenedFromDesktop;
        var openSource = _openSource;
        // What the load hands back at this state: the saved file, a state of its own, or one
        // with newer work kept ahead of it.
        var outcome = history.OutcomeOf(index);
        bool landed;
        try
        {
            landed = await LoadDocumentCoreAsync(
                bytes,
                path,
                opened ?? DocumentName ?? "Untitled.pdf",
                HistorySource,
                wasEncrypted: false,
                isDirty: outcome != DocumentHistory.StepOutcome.SavedFile,
                docIdOverride: docId,
                // A step through history restores a state of a document that already
                // exists, so an open that comes in while it is rendering must not
                // supersede it, and a history that moved on while reading lands nothing.
                stillCurrent: () => _documentHistory == history && history.Generation == generation,
                // The history moves only once the load has swapped the document in, so a step
                // that never lands leaves the history index untouched.
                landed: () => history.DidStep(index));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only when this history is still the current one and the renderer already shows
            // different bytes: what is shown is marked dirty, because it no longer matches the
            // file.
            if (_documentHistory == history && _renderer.CurrentBytes != shownBefore)
                MarkStepDirty(true);
            Beep();
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "Opening a state of the document's history failed; the history stays where it was.", ex);
            return;
        }
        // Not landed means the history was swapped while reading, so no draft is written and the
        // status and command states are left alone.
        if (!landed)
        {
            DiagnosticLogBuffer.Shared.Info(HistorySource, "A step through the document's history did not land: the document changed while it was read.");
            return;
        }
        // Only the saved file itself counts as saved.
        MarkStepDirty(outcome != DocumentHistory.StepOutcome.SavedFile);

        // The draft write after a step is guarded for as long as it runs, not only
        // until it starts.
        var writing = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Published before the write starts so anything awaiting _historyStepDraftWrite waits for
        // the whole write, not just for it to begin.
        _historyStepDraftWrite = writing.Task;
        try
        {
            await KeepDraftAfterStepAsync(history, outcome, bytes);
        }
        finally
        {
            // Set in finally so a waiter is released even when the draft write throws.
            writing.TrySetResult();
        }
        RaiseDocumentName();
        RaiseCommandStates();
        StatusText = back ? "Went back to an earlier version." : "Went forward to a later version.";
        DiagnosticLogBuffer.Shared.Info(HistorySource, back
            ? "Stepped back through the document's history."
            : "Stepped forward through the document's history.");
    }

    private void MarkStepDirty(bool dirty)
    {
        _pagesDirty = dirty;
        OnPropertyChanged(nameof(HasUnsavedMarks));
        OnPropertyChanged(nameof(HasUnsavedChanges));
        // While a save is running its own state wins; otherwise the state follows whether anything
        // is unsaved in an open document.
        if (_saveState != SaveState.Saving)
            SaveState = HasUnsavedChanges && HasDocument ? SaveState.Unsaved : SaveState.Saved;
    }

    /// <summary>
    /// After a step through the history: drop the draft when nothing changed, otherwise
    /// write the shown state (or the newest equivalent one) as the draft. Off the UI thread:
    /// reading a state back can be expensive.
    /// </summary>
    private async Task KeepDraftAfterStepAsync(DocumentHistory history, DocumentHistory.StepOutcome outcome, byte[] shown)
    {
        string? docId = _docId;
        // The viewer with no document has no id to key a draft by.
        if (docId is null)
            return; // Nothing to write into (the empty viewer).
        if (outcome == DocumentHistory.StepOutcome.SavedFile)
        {
            // A step back to the saved file leaves the document as saved, so a draft would only
            // duplicate the file.
            _drafts.DeleteDraft(docId);
            return;
        }
        if (BeforeStepDraftWriteForTests is { } beforeWrite)
            await beforeWrite().ConfigureAwait(true);
        // Only a state with newer work ahead reads back the newest index, so the draft keeps that
        // work; any other outcome writes the bytes that were shown.
        Func<byte[]>? newest = outcome == DocumentHistory.StepOutcome.NewerWorkAhead && history.NewestIndex is { } k
            ? history.StateReader(k)
            : null;
        // Name, path and page count are taken on the UI thread before Task.Run, since they are
        // view-model state.
        string draftName = DocumentName ?? "Untitled.pdf";
        string? source = _currentPath;
        int pages = PageCount;
        try
        {
            await Task.Run(async () =>
            {
                // A reader that yields null means there is nothing to write, and the draft is left
                // as it is.
                byte[]? draft = newest is not null ? newest() : shown;
                if (draft is not null)
                    await _drafts.SaveDraftAsync(docId, draft, draftName, source, pages).ConfigureAwait(false);
            }).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn(HistorySource, "The draft could not be written after a step through the document's history.", ex);
        }
    }

    /// <summary>Whether any mark differs from how it was last recorded as saved — its page,
    /// its state, or whether it exists at all.</summary>
    private bool MarksDirty
    {
        get
        {
            // Counted as well as matched: a saved mark that was deleted only shows up as a count
            // that is lower than the saved one.
            int live = 0;
            foreach (var o in _overlays.All)
            {
                live++;
                // A mark with no saved entry is new; a different page or captured state means it
                // was moved or edited.
                if (!_savedMarks.TryGetValue(o.Id, out var then)
                    || then.Page != o.PageIndex || then.State != OverlayDocument.Capture(o))
                    return true;
            }
            // Every live mark matched, so any difference in count can only come from deleted
            // marks.
            return live != _savedMarks.Count;
        }
    }

    /// <summary>Record every live mark, as it sits now, as saved.</summary>
    private void MarkMarksSaved()
    {
        _savedMarks.Clear();
        foreach (var o in _overlays.All)
            _savedMarks[o.Id] = (o.PageIndex, OverlayDocument.Capture(o));
    }

    /// <summary>Record the states the save wrote.</summary>
    private void MarkMarksSaved(IEnumerable<PdfOverlay> marks, IReadOnlyDictionary<Guid, OverlayDocument.OverlayState> states)
    {
        _savedMarks.Clear();
        // The state the save wrote is preferred; a mark the save did not report is captured as it
        // is now.
        foreach (var o in marks)
            _savedMarks[o.Id] = (o.PageIndex,
                states.TryGetValue(o.Id, out var s) ? s : OverlayDocument.Capture(o));
    }

    // A mark the viewer holds that the file does not carry as a native annotation.
    private static bool IsModelOnlyMark(PdfOverlay o) => !o.IsNativeMark;

    /// <summary>Whether the model holds anything a save would change — a mark placed since
    /// load, moved, deleted, or edited, form edits, placed text, shapes or detected fields.</summary>
    public bool HasPendingMarks =>
        MarksDirty || _overlays.All.Any(IsModelOnlyMark) || _formEdits.Count > 0
        || PlacedTextDirty || ShapesDirty || DetectedFieldsDirty;

    // A quick byte-level check before a real parse: true only means "worth a real parse".
    // Object streams hide their contents from a byte scan, so their presence counts too.
    internal static bool MightHoldMarks(byte[] bytes)
    {
        // A match on any of these names only means a parse is worth doing; no match means the file
        // certainly holds none of these mark types in plain bytes.
        var span = bytes.AsSpan();
        return span.IndexOf("/FreeText"u8) >= 0 ||
               span.IndexOf("/Highlight"u8) >= 0 ||
               span.IndexOf("/Ink"u8) >= 0 ||
               span.IndexOf("/Square"u8) >= 0 ||
               span.IndexOf("/ObjStm"u8) >= 0;
    }

    /// <summary>The notes, highlights and drawings a document carries of its own. Returns
    /// nothing when there are none.</summary>
    internal static List<PdfOverlay> ReadNativeMarks(byte[] bytes) =>
        [.. ReadNativeMarksInOrder(bytes).Select(x => x.overlay)];

    internal static List<(PdfOverlay overlay, int ordinal)> ReadNativeMarksInOrder(byte[] bytes)
    {
        var overlays = new List<(PdfOverlay overlay, int ordinal)>();
        // Skips opening the PDF at all for files the byte scan rules out, which is the common
        // case.
        if (!MightHoldMarks(bytes))
            return overlays;

        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(
            new MemoryStream(bytes, false), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        int ordinal = 0;
        foreach (var mark in MarkReader.Read(doc))
        {
            // The ordinal is taken before the page check so marks keep the position they were read
            // in, even when some in between are skipped.
            int sourceOrdinal = ordinal++;
            // A mark pointing outside the page range is dropped rather than failing the whole
            // read.
            if (mark.PageIndex < 0 || mark.PageIndex >= doc.PageCount)
                continue;
            if (NativeMarks.FromMark(mark, PageGeometry.Read(doc.Pages[mark.PageIndex]),
                    PlacedTextFonts.MarkCatalog) is { } overlay)
                overlays.Add((overlay, sourceOrdinal));
        }
        return overlays;
    }

    /// <summary>
    /// Read the file's own marks on a worker thread and put them in place of the native
    /// marks the viewer holds; model-only marks stay as they are.
    /// </summary>
    private async Task ReloadNativeMarksAsync()
    {
        // Read from the bytes, not from the renderer's open document.
        byte[]? bytes = _renderer.CurrentBytes;
        // Parsing happens on a worker thread; ConfigureAwait(true) brings the apply back to the UI
        // thread that owns the overlays.
        var inOrder = bytes is null
            ? []
            : await Task.Run(() => ReadNativeMarksInOrderOrNone(bytes)).ConfigureAwait(true);
        ApplyNativeMarks(inOrder);
    }

    // A failure to read the marks keeps what is on screen rather than failing the open.
    private static List<(PdfOverlay overlay, int ordinal)> ReadNativeMarksInOrderOrNone(byte[] bytes)
    {
        try
        {
            return ReadNativeMarksInOrder(bytes);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("marks", "Reading the notes, highlights and drawings of the working document failed.", ex);
            // An empty list means every native mark is removed on apply, while model-only marks
            // stay.
            return [];
        }
    }

    private void ApplyNativeMarks(List<(PdfOverlay overlay, int ordinal)> inOrder)
    {
        var fromFile = inOrder.Select(x => x.overlay).ToList();
        // Each native overlay by the order it was read in from the document.
        _nativeByOrdinal = inOrder.ToDictionary(x => x.ordinal, x => x.overlay);

        // The native overlays are replaced by the ones just read; everything that is not
        // native is untouched.
        foreach (var old in _overlays.All.Where(o => o.IsNativeMark).ToList())
            _overlays.Remove(old.Id);
        // The selection would point at an overlay that was just removed.
        if (_selectedOverlay is { IsNativeMark: true })
            SelectOverlay(null);

        _overlays.AddFromFile(fromFile);
        InvalidateInkMasks();
        // The marks that were just read are what the file holds, so they become the saved
        // baseline.
        MarkMarksSaved();
        RaiseRepaint();
    }

    /// <summary>The document bytes with the file's marks hidden — null when the bytes
    /// cannot hold any.</summary>
    internal static byte[]? HideNativeMarks(byte[] bytes)
    {
        // Null tells the caller the shown bytes can be used as they are, with no copy needed.
        if (!MightHoldMarks(bytes))
            return null;
        return MarkDisplay.ScreenCopy(bytes, null);
    }

    /// <summary>Capture how every live model mark sits on screen now, for
    /// <see cref="RebindNativeMarks"/>.</summary>
    private Dictionary<Guid, OverlayDocument.OverlayState> StatesForWrite() =>
        _overlays.All.ToDictionary(o => o.Id, OverlayDocument.Capture);

    /// <summary>
    /// Bind the native marks to what the writer laid down in the saved bytes. A mark the
    /// binding does not find loses its source and state.
    /// </summary>
    private void RebindNativeMarks(IReadOnlyList<Mark> written, byte[] liveBytes,
        IReadOnlyDictionary<Guid, OverlayDocument.OverlayState> states)
    {
        MarkBinding bound;
        try
        {
            // When binding fails, the sources and states are left as they were rather than
            // cleared.
            bound = MarkBinding.AfterSave(written, liveBytes);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("marks", "Binding the marks to the saved document failed; they are matched by content.", ex);
            return;
        }

        foreach (var o in _overlays.Known)
        {
            if (!o.IsNativeMark)
                continue;
            // Both a bound source and a captured state are needed; with either missing the mark is
            // unbound, so it is no longer tied to the saved bytes.
            if (bound.Sources.TryGetValue(o.Id, out var source) && states.TryGetValue(o.Id, out var state))
            {
                o.NativeSource = source;
                o.NativeState = state;
            }
            else
            {
                o.NativeSource = null;
                o.NativeState = null;
            }
        }
    }

    /// <summary>
    /// The model-only marks kept on the page the operation put them on, by the given map.
    /// A page deleted out from under one drops it.
    /// </summary>
    private List<PdfOverlay> ModelOnlyMarksAfter(Func<int, int?> map)
    {
        var kept = new List<PdfOverlay>();
        foreach (var o in _overlays.All.Where(IsModelOnlyMark))
        {
            // A null from the map means the page was deleted, so the mark is dropped with it.
            if (map(o.PageIndex) is not { } page)
                continue;
            o.PageIndex = page;
            kept.Add(o);
        }
        return kept;
    }

    /// <summary>
    /// The document as the writer composes it, for a page operation to work on: the live
    /// copy when the model-only marks are to follow, the file copy otherwise.
    /// </summary>
    private async Task<byte[]> PageOperationBytesAsync(byte[] sourceBytes, bool modelOnlyMarksFollow)
    {
        var written = await _signer.WriteAsync(
            sourceBytes, [.. _overlays.All], _formEdits, PlacedTextsForWriter, flattenedCopy: false);
        // Live carries the model-only marks burned in; File leaves them out so they can follow the
        // pages as overlays instead.
        return modelOnlyMarksFollow ? written.Live : written.File;
    }

    /// <summary>After any page operation: the model-only marks follow their pages by
    /// <paramref name="map"/>, everything else is dropped and the native marks are re-read
    /// from the new page structure.</summary>
    private async Task AfterPageOperationAsync(Func<int, int?>? map)
    {
        DropCropSession();
        // With no map, for example after an operation that cannot be followed, every model-only
        // mark is dropped.
        var kept = map is null ? [] : ModelOnlyMarksAfter(map);
        SelectOverlay(null);
        NoteDocumentHistorySessionRestart();
        // Kept marks were already remapped above; clearing first drops every other mark and the
        // undo registrations tied to the old page order.
        _overlays.Clear();        // Nothing registered against the old structure.
        _savedMarks.Clear();      // Its states belong to the old structure.
        _overlays.AddFromFile(kept);
        await ReloadNativeMarksAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Turn the model-only marks with their pages: each mark whose page's rotation changed
    /// is rewritten from the page geometry before and after.
    /// </summary>
    private void TurnModelOnlyMarksWithTheirPages(Func<int, int?> map, IReadOnlyDictionary<int, PageGeometry.Box> before)
    {
        foreach (var o in _overlays.All.Where(IsModelOnlyMark))
        {
            // Marks whose page is gone, or whose page had no geometry recorded before, are left
            // alone.
            if (map(o.PageIndex) is not { } page || !before.TryGetValue(o.PageIndex, out var from))
                continue;
            var to = PageBoxOf(page);
            // Only a change in rotation needs the mark rewritten; a move alone is already handled
            // by the index map.
            if (from.Rotation == to.Rotation)
                continue;
            TurnWithItsPage(o, from, to);
        }
    }

    private void TurnWithItsPage(PdfOverlay o, PageGeometry.Box from, PageGeometry.Box to)
    {
        // Before Turn replaces them: the tint is keyed by the shown bytes.
        var shownBefore = o.ImagePng;
        PageTurns.Turn(o, from, to, PlacedTextFonts.MarkCatalog);

        // The tint moves only when the turn produced new image bytes, since tints are looked up by
        // those bytes.
        if (o.Kind == OverlayKind.Image && shownBefore is not null && shownBefore != o.ImagePng)
            CarrySignatureTint(shownBefore, o.ImagePng, PageTurns.QuarterTurns(from.Rotation, to.Rotation));
    }

    /// <summary>
    /// The <c>PageIndex</c> mapping for moving the page at <paramref name="from"/> to
    /// <paramref name="to"/> — the moved page goes to its new slot, the ones passed over
    /// shift by one, everything else stays.
    /// </summary>
    internal static Func<int, int?> MoveMap(int from, int to) => i =>
        i == from ? to
        : from < to && i > from && i <= to ? i - 1
        : to < from && i >= to && i < from ? i + 1
        : i;

    /// <summary>The <c>PageIndex</c> mapping for deleting the page at <paramref name="index"/>
    /// — the marks on it go with it, the ones after it shift down by one.</summary>
    internal static Func<int, int?> DeleteMap(int index) => i =>
        i == index ? null
        : i > index ? i - 1
        : i;

    /// <summary>The annotation type a deleted mark of the given kind records — ink for a
    /// drawing, highlight for a highlight, none for anything else.</summary>
    public static string? DeletedAnnotationType(OverlayKind kind) => kind switch
    {
        OverlayKind.Freehand  => "ink",
        OverlayKind.Highlight => "highlight",
        _                     => null,
    };

    /// <summary>The index into <see cref="AnnotationPalette"/> of the selected markup's
    /// colour — null when no markup is selected, -1 when the colour is not in the palette.</summary>
    public int? SelectedMarkColorIndex
    {
        get
        {
            var o = _selectedOverlay;
            if (o is not { Kind: OverlayKind.Freehand or OverlayKind.Highlight })
                return null;
            // Alpha is masked off on both sides, so a highlight's transparency does not stop its
            // colour matching a palette entry.
            uint rgb = (o.Kind == OverlayKind.Highlight ? o.HighlightColor : o.InkArgb) & 0xFFFFFFu;
            for (int i = 0; i < AnnotationPalette.Length; i++)
            {
                if ((AnnotationPalette[i] & 0xFFFFFFu) == rgb)
                    return i;
            }
            return -1;
        }
    }

    /// <summary>Carry a signature's tint over to the bytes its turned page shows, turning
    /// the captured original with it.</summary>
    private void CarrySignatureTint(byte[] from, byte[]? to, int quarterTurns)
    {
        // An untinted signature has nothing to carry over.
        if (to is null || !_signatureTints.TryGetValue(from, out var tint))
            return;
        if (PageTurns.TurnedPng(tint.Captured, quarterTurns) is { } turned)
            _signatureTints.AddOrUpdate(to, new SignatureTint(turned.Item1, tint.Color));
    }

    /// <summary>The colour a signature was tinted with, by its shown bytes — black when it
    /// carries no tint.</summary>
    internal string SignatureColorOf(PdfOverlay signature)
    {
        var bytes = signature.ImagePng;
        return bytes is not null && _signatureTints.TryGetValue(bytes, out var tint)
            ? tint.Color
            : "black";
    }

    // Repainting with a new colour replaces the last tint rather than compositing onto it.
    private void RememberSignatureTint(byte[] shown, byte[]? captured, string color)
    {
        // The same reference means the colour is the captured original itself, for example black,
        // so no tint entry is recorded.
        if (shown != captured)
            _signatureTints.AddOrUpdate(shown, new SignatureTint(captured, color));
    }

    /// <summary>The selected signature's colour, as an id (<see cref="SignatureColors"/>) —
    /// null when nothing a recolour applies to is selected.</summary>
    public string? SelectedSignatureColor
    {
        get
        {
            var o = _selectedOverlay;
            if (o?.Kind != OverlayKind.Signature)
                return null;
            var bytes = o.ImagePng;
            return bytes is not null && _signatureTints.TryGetValue(bytes, out var tint)
                ? tint.Color
                : "black";
        }
    }

    /// <summary>Repaint the selected signature in <paramref name="color"/> as one undoable
    /// step. Built from the captured original, never the placed copy, so each repaint works
    /// from the black original. Black is the original itself. Returns whether the colour
    /// is now applied.</summary>
    public bool RecolorSelectedSignature(string color)
    {
        var sig = _selectedOverlay;
        // Only a signature overlay that is still live, not busy, and given a known colour id can be
        // recoloured.
        if (sig is not { Kind: OverlayKind.Signature } || sig.ImagePng is not { } shown
            || !_overlays.All.Contains(sig) || _isBusy || !SignatureColors.All.Contains(color))
            return false;

        // The tint lives in the placed bytes; repaint from the captured original.
        var painting = _signatureTints.TryGetValue(shown, out var t) ? t.Captured : shown;
        if ((_signatureTints.TryGetValue(shown, out var current) ? current.Color : "black") == color)
            return true; // The same colour: a tap on the swatch already in use is a no-op.

        // Black is the captured original itself; any other colour is painted onto that original,
        // never onto an already tinted copy.
        var png = color == "black" ? painting : SignatureColors.Recolored(painting, color);
        if (png is null)
            return false;
        // Keyed by the new bytes so SelectedSignatureColor and a later repaint find the original
        // again.
        if (png != painting)
            _signatureTints.AddOrUpdate(png, new SignatureTint(painting, color));

        ApplyRearranged(png);
        // The change itself is this step — not a move and not a resize appended to on the next one.
        _overlays.PushCustom(() => ApplyRearranged(shown), () => ApplyRearranged(png), "signature-color");
        CloseNudgeBurst();
        OnDirtyChanged();
        RaiseCommandStates();
        StatusText = "Signature color changed.";
        return true;
    }

    public bool RecolorSelectedMark(int index)
    {
        var o = _selectedOverlay;
        if (o is not { Kind: OverlayKind.Freehand or OverlayKind.Highlight }
            || !_overlays.All.Contains(o)
            || index < 0 || index >= AnnotationPalette.Length
            || _isBusy || !HasDocument)
            return false;
        // Picking the colour the mark already has changes nothing and pushes no undo step.
        if (SelectedMarkColorIndex == index)
            return true;

        var before = OverlayDocument.Capture(o);
        uint rgb = AnnotationPalette[index] & 0xFFFFFFu;
        if (o.Kind == OverlayKind.Highlight)
            o.HighlightColor = rgb | (o.HighlightColor & 0xFF000000u);
        else
            o.InkArgb = rgb | 0xFF000000u;

        // The state captured before the change is what undo goes back to.
        _overlays.PushMutation(o.Id, before);
        CloseNudgeBurst();
        OnDirtyChanged();
        RaiseCommandStates();
        RaiseRepaint();                                 // Highlights paint in the surfaces, not the overlay view.
        OnPropertyChanged(nameof(SelectedMarkColorIndex));
        StatusText = o.Kind == OverlayKind.Highlight
            ? "Highlight recolored."
            : "Drawing recolored.";
        return true;
    }

    /// <summary>Finish an open nudge step, so the next move starts a fresh undo step.</summary>
    private void CloseNudgeBurst()
    {
        _nudgeBurst.Close();
        _nudgeStep = null;
    }

    /// <summary>
    /// Move the selected placement one step in an arrow direction: a detected field, placed
    /// text, a shape or a mark, in that order. Returns false (nothing selected, no document,
    /// find or an editor open, a crop in progress, a tool that does not select) so the
    /// window lets the key bubble.
    /// </summary>
    public bool NudgeSelection(NudgeArrow arrow, bool coarse)
    {
        if (!HasDocument || _isFindOpen || _editor != null || _crop != null)
            return false;
        if (SelectedDetectedField is { } field)
            return NudgeField(field, arrow, coarse);
        // Tools that draw or place new items keep the arrow keys for themselves, except when a
        // detected field is selected.
        if (_tool is not (ViewerTool.None or ViewerTool.SignatureField or ViewerTool.AddText))
            return false;
        if (_selectedPlacedText is { } text && _placedTexts.Contains(text))
            return NudgePlacedText(text, arrow, coarse);
        if (SelectedShape is { } shape)
            return NudgeShape(shape, arrow, coarse);
        var o = _selectedOverlay;
        return o is not null && _overlays.All.Contains(o) && NudgeOverlay(o, arrow, coarse);
    }

    /// <summary>The linear map from page space to the shown page's view directions, with
    /// the view's y axis pointing up.</summary>
    internal Affine PageToViewYUp(int pageIndex)
    {
        var box = PageBoxOf(pageIndex);
        var origin = NativeMarks.FromUser(new PointD(0d, 0d), box);
        var alongX = NativeMarks.FromUser(new PointD(1d, 0d), box);
        var alongY = NativeMarks.FromUser(new PointD(0d, 1d), box);
        // The y terms are negated to turn the view's downward y into upward y; the translation is
        // zero because only directions are mapped.
        return new Affine(
            alongX.Item1 - origin.Item1, -(alongX.Item2 - origin.Item2),
            alongY.Item1 - origin.Item1, -(alongY.Item2 - origin.Item2),
            0d, 0d);
    }

    /// <summary>The arrow-nudge step for one page, in page space, so each arrow moves the
    /// selection the way it points on the shown page.</summary>
    internal PointD NudgeDelta(int pageIndex, NudgeArrow arrow, bool coarse) =>
        MarkNudge.PageDelta(arrow, coarse, PageToViewYUp(pageIndex));
}
