using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;
using Galvorix.Core.Pages;
using BravelyAccountGtk;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace GALVORIX.ViewModels;

/// <summary>The main window's view model: owns the open document, the placed overlays, and page
/// navigation.</summary>
public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    /// <summary>Reloads the saved signatures into <c>Library</c>.</summary>
    private void ReloadLibrary()
    {
        var loaded = _signatures.List();
        var signers = new SavedSignature[loaded.Count];
        for (var i = 0; i < loaded.Count; i++) signers[i] = loaded[i];
        Library = signers;
    }

    /// <summary>Reads the fields out of the open document.</summary>
    private void DetectFormFields() => ApplyFormFields(PdfFormFields.ReadFields(_renderer.CurrentBytes));

    /// <summary>Takes an already-read field list, leaving out the in-place fields.</summary>
    private void ApplyFormFields(IReadOnlyList<FormFieldInfo> read)
        => SetFormFields(read.Where(f => !IsInPlaceFieldName(f.Name)).ToList());

    /// <summary>Reads the document signature back off the form dictionary, so the view can show who
    /// already signed.</summary>
    private void DetectDigitalSignature() => ApplyDigitalSignature(ReadDigitalSignature(_renderer.CurrentBytes));

    /// <summary>Parses the signature facts off the document bytes.</summary>
    private static DigitalSignatureFacts? ReadDigitalSignature(byte[]? bytes)
    {
        // Empty or null bytes mean no signature; no parse is tried.
        if (bytes is null || bytes.Length <= 0) return null;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // Import mode is enough because the document is only read. A parse failure is logged
            // and counted as no signature.
            using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
            var form = PdfFormFields.FormOf(document) as PdfDictionary;
            var fields = form?.Elements.GetArray("/Fields");
            if (fields is null) return null;

            // Only the first field with a signature value is reported; later signed fields are
            // ignored.
            foreach (var item in fields.Elements)
            {
                var field = FindSignatureDictionary(ResolveDictionary(item));
                if (field is null) continue;
                var contactInfo = SignatureString(field, "/ContactInfo");
                return new DigitalSignatureFacts(
                    SignatureString(field, "/Name"),
                    SignatureString(field, "/Email", "/E") ?? (LooksLikeEmail(contactInfo) ? contactInfo : null),
                    SignatureString(field, "/M"));
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("pdf", "DetectDigitalSignature parse failed: " + ex.Message, ex);
        }
        return null;
    }

    /// <summary>Puts a parsed signature on the properties, clearing any earlier one.</summary>
    private void ApplyDigitalSignature(DigitalSignatureFacts? facts)
    {
        ClearDigitalSignature();
        if (facts is null) return;
        SignerName = facts.Name;
        SignerEmail = facts.Email;
        SignedAt = facts.SignedAt;
        HasDigitalSignature = true;
    }

    private void ClearDigitalSignature()
    {
        HasDigitalSignature = false;
        SignerName = null;
        SignerEmail = null;
        SignedAt = null;
    }

    /// <summary>The dictionary that carries a signed field's signing data: a signature field's
    /// <c>/V</c>, searched for through the field's <c>/Kids</c>.</summary>
    private static PdfDictionary? FindSignatureDictionary(PdfDictionary? field)
    {
        if (field is null) return null;
        // The /Sig name is compared ordinally and needs /V; when /V does not resolve to a
        // dictionary, the search goes on into /Kids.
        if (string.Equals(SafeName(field, "/FT"), "/Sig", StringComparison.Ordinal) && field.Elements.ContainsKey("/V"))
        {
            var value = ResolveDictionary(field.Elements["/V"]);
            if (value is not null) return value;
        }

        var kids = field.Elements.GetArray("/Kids");
        if (kids is null) return null;
        foreach (var kid in kids.Elements)
        {
            var found = FindSignatureDictionary(ResolveDictionary(kid));
            if (found is not null) return found;
        }
        return null;
    }

    private static PdfDictionary? ResolveDictionary(PdfItem? item)
        => (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;

    private static string? SafeName(PdfDictionary dict, string key)
    {
        // A name that cannot be read gives null, so an odd entry never stops the search.
        try { return dict.Elements.ContainsKey(key) ? dict.Elements.GetName(key) : null; }
        catch { return null; }
    }

    private static string? SignatureString(PdfDictionary dict, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!dict.Elements.ContainsKey(key)) continue;
            var value = dict.Elements.GetString(key);
            // Blank values are skipped and the next key is tried; a value that is found comes back
            // trimmed.
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return null;
    }

    /// <summary>True when a free-text contact value looks like an email address. Parsing only, so a
    /// bad read simply leaves the email empty instead of showing a wrong value.</summary>
    private static bool LooksLikeEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var atSign = value.IndexOf('@');
        return atSign > 0 && atSign < value.Length - 1 && value.IndexOf('.', atSign) > atSign + 1;
    }

    private void SetFormFields(IReadOnlyList<FormFieldInfo> fields)
    {
        // Unsupported and read-only fields are left out; the in-place fields are
        // filtered where the fields enter the VM.
        _formFields = fields.Where(f => f.Kind != FormFieldKind.Unsupported && !f.ReadOnly).ToArray();
        OnPropertyChanged(nameof(HasFormFields));
        OnPropertyChanged(nameof(FormFieldCount));
        OnPropertyChanged(nameof(FillFormButtonLabel));
        FillFormCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Opens the field dialog and keeps what it comes back with.</summary>
    private async Task FillFormAsync()
    {
        if (!HasDocument || !HasFormFields || FillFormProvider is null) return;

        var edits = await FillFormProvider(_formFields, _formEdits);
        if (edits is null) return; // Cancel — nothing applies.

        // Only the fields the document actually has.
        var known = edits.Where(e => _formFields.Any(f => f.Name == e.Name)).ToList();

        // Every field the pending edits or the dialog name, each once. A field's
        // value as the file brought it is held the first time the field is seen.
        var seen = _formEdits.Where(e => _formFields.Any(f => f.Name == e.Name)).Select(e => e.Name)
            .Concat(known.Select(k => k.Name)).Distinct(StringComparer.Ordinal).ToList();
        var writes = new List<(string Name, FormFieldEdit Before, FormFieldEdit After)>();
        foreach (var name in seen)
        {
            var wasQueued = known.LastOrDefault(e => e.Name == name);
            // A field named only by a pending edit takes its kind from that edit; one named by the
            // dialog takes the kind from the dialog's last edit for that name.
            var kind = (wasQueued ?? PendingEdit(name)).Kind;
            // The value the file brought is held only the first time a field is seen; later fills
            // never replace it, so it stays the value as first loaded.
            if (!_heldFormValues.ContainsKey(name) && FileValueOf(name, kind) is { } brought)
                _heldFormValues[name] = brought;
            var shownBefore = ShownValueOf(name, kind);
            // Without a dialog edit, the file's value is written back, which puts the field back
            // to what the file brought when the dialog dropped it.
            var nowQueued = wasQueued ?? FileValueOf(name, kind);
            // Fields whose shown value would not change add no write, so a dialog closed without
            // changes adds no undo step.
            if (nowQueued is not null && !SameValue(shownBefore, nowQueued))
                writes.Add((name, shownBefore, nowQueued));
        }

        if (writes.Count > 0)
        {
            // The writes are applied once here; the undo entry keeps the same list, so redo writes
            // the same After values and undo restores the Before values.
            ApplyInPlace(writes, false);
            _overlays.PushCustom(() => ApplyInPlace(writes, true), () => ApplyInPlace(writes, false), "form-fill");
        }

        // The count covers every pending edit, including ones from earlier fills, not just this
        // one.
        if (_formEdits.Count > 0)
        {
            var n = _formEdits.Count;
            StatusText = $"{n} form field{(n == 1 ? "" : "s")} filled. Save to keep the values.";
        }
    }

    /// <summary>Reports that the reader filled in a form when any field edits are pending.</summary>
    private void TrackFormFilledIfEdited()
    {
        if (_formEdits.Count > 0)
            _analytics?.Track("form_filled", Props(("field_count", _formEdits.Count)));
    }

    /// <summary>Hands the open document to the rearranging panel and rebuilds the document from what
    /// it keeps.</summary>
    private async Task OrganizePagesAsync()
    {
        if (!HasDocument || OrganizePagesProvider is null) return;

        CommitLiveEdit();
        var sourceBytes = _renderer.CurrentBytes;
        if (sourceBytes is null) return; // No document is open.
        // A false answer leaves the document as it was, before any busy state is set.
        if (!await ConfirmSignaturePreservingSaveAsync(sourceBytes)) return; // The owner said no.

        IsBusy = true;
        StatusText = "Preparing pages…";
        byte[] live, file;
        try
        {
            var result = await _signer.WriteAsync(sourceBytes, _overlays.All.ToList(),
                _formEdits, PlacedTextsForWriter, false);
            live = result.Live;
            // The file bytes go to the panel only when a model-only mark is placed; otherwise the
            // panel gets null.
            file = _overlays.All.Any(IsModelOnlyMark) ? result.File : null;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document",
                "organize_pages_flatten_failed exception=" + ex.GetType().FullName
                + " message=" + LogRedaction.Redact(ex.Message), ex);
            IsBusy = false;
            StatusText = "Couldn't open the page organizer. Please try again.";
            return;
        }
        finally
        {
            // The finally clears the busy state on both paths, so the panel opens with the window
            // idle.
            IsBusy = false;
        }

        var panel = new OrganizePagesViewModel(_pages, live, PageCount, _currentPath is null
            ? "document" : Path.GetFileNameWithoutExtension(_currentPath), file);
        panel.PageMoved = method => _analytics?.Track("page_moved", Props(("method", method)));
        panel.PageDeleted = () => _analytics?.Track("page_deleted", null);
        panel.DocumentSplit = pages => _analytics?.Track("document_split", Props(("pages", pages)));
        panel.PageRotated = direction => _analytics?.Track("page_rotated",
            Props(("direction", PageRotate.EventDirection(direction)), ("source", RotateFromOrganize)));
        await OrganizePagesProvider(panel);
        if (panel.SplitCount > 0)
            // Fires once; the number of pieces rides along.
            _analytics?.Track("pages_split", Props(("piece_count", panel.SplitCount)));
        // An unchanged page set or empty result bytes leaves the document alone; only the status
        // line is set back to the name and page count.
        if (!panel.PagesChanged || panel.ResultBytes is not { Length: > 0 } resultBytes)
        {
            StatusText = HasDocument
                ? $"{(_currentPath is null ? "document" : Path.GetFileName(_currentPath))} — {PageCount} page{(PageCount == 1 ? "" : "s")}"
                : StatusText; // Closed while the panel was open.
            return;
        }
        IsBusy = true;
        StatusText = "Updating pages…";
        try
        {
            // Page boxes are read before the document changes: the map says which old
            // page a new one came from.
            var boxesBefore = Enumerable.Range(0, PageCount).ToDictionary(i => i, PageBoxOf);
            var organizedStamps = await LoadWorkingBytesAsync(resultBytes,
                _overlays.All.Select(o => o.StampId));
            await ReadPlacedTextFromWorkingBytesAsync(false, false);
            // Model-only marks are turned using the page map and the boxes from before, so this
            // has to run after the load and before the page operation finishes.
            TurnModelOnlyMarksWithTheirPages(panel.PageMap, boxesBefore);
            await AfterPageOperationAsync(panel.PageMap);
            JoinAdoptedStamps(organizedStamps);
            ResetPageIds(); // Pages moved, so a re-dropped page is no longer where it was.
            // Edits are cleared before the fields are read again, because names and values came
            // from the replaced bytes.
            ClearFormEdits(); // Every form field belonged to the document being replaced.
            CloseFind(); // The layer indexes pages that just moved or left.
            _search.Open(_renderer.CurrentBytes);
            OpenWordLayer(_renderer.CurrentBytes);
            DetectFormFields();
            DetectDigitalSignature();
            _pagesDirty = true;
            OnDirtyChanged();
            OnPropertyChanged(nameof(HasDocument));
            // The old index is clamped to the new count, for example index 7 after pages drop to 5
            // gives 4, and 0 when no pages are left.
            PageIndex = Math.Clamp(_pageIndex, 0, Math.Max(0, PageCount - 1));
            OnPropertyChanged(nameof(PageLabel));
            await RenderCurrentAsync(_renderScale);
            RaiseCommandStates();
            BumpDocumentEpoch();
            _analytics?.Track("pages_reorganized", Props(("page_count", PageCount)));
            StatusText = $"Pages updated — {PageCount} page{(PageCount == 1 ? "" : "s")}. Save to keep the changes.";
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document",
                "organize_pages_apply_failed exception=" + ex.GetType().FullName
                + " message=" + LogRedaction.Redact(ex.Message), ex);
            StatusText = "Couldn't update the pages. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Asks the user what to do with the outcome of a make-searchable run — set by
    /// the window. Returns true when Find should reopen.</summary>
    public Func<MakeSearchableOutcome, int, Task<bool>>? MakeSearchableResultProvider { get; set; }

    /// <summary>Shows the result prompt for any run that was not cancelled, then reopens Find when
    /// the user asked for it.</summary>
    private async Task PresentMakeSearchableOutcomeAsync(MakeSearchableOutcome outcome, int recognizedPages)
    {
        var provider = MakeSearchableResultProvider;
        if (provider is null || outcome is MakeSearchableOutcome.Cancelled) return;
        bool reopen;
        // The provider runs on the UI thread because it may show a modal and touch widgets; the
        // outer await gets the inner Task and the second await waits for the user's answer. Any
        // failure in the prompt ends here without reopening Find.
        try
        {
            // On the UI thread: a provider may show a modal and touch widgets.
            reopen = await (await UiDispatcher.InvokeAsync<Task<bool>>(() => provider(outcome, recognizedPages))
                .ConfigureAwait(false)).ConfigureAwait(false);
        }
        catch
        {
            return;
        }
        if (reopen && outcome is MakeSearchableOutcome.NowSearchable)
            OpenFind();
    }

    /// <summary>
    /// Runs text recognition over the open document so its text can be found and selected.
    /// </summary>
    private Task MakeSearchableAsync() => MakeSearchableAsync(fromFind: false);

    /// <summary>
    /// The one way a recognition pass starts, so the recorded task settles when the
    /// pass settles.
    /// </summary>
    private async Task MakeSearchableAsync(bool fromFind, bool quiet)
    {
        // RunContinuationsAsynchronously keeps code awaiting _recognition from running inline
        // inside TrySetResult. The task is recorded before the pass starts, so a settle that
        // begins during the pass waits for this pass and not an earlier one.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _recognition = done.Task;
        // The finally settles the recorded task even when the pass throws, so
        // SettleRecognitionAsync never waits on a pass that has already ended.
        try { await MakeSearchableCoreAsync(fromFind, quiet); }
        finally { done.TrySetResult(); }
    }

    private Task MakeSearchableAsync(bool fromFind) => MakeSearchableAsync(fromFind, quiet: false);

    /// <summary>
    /// Settles whatever recognition is in flight before the file is let go of.
    /// Bounded: a wait that outlives the limit is logged by name and let go of.
    /// </summary>
    private async Task SettleRecognitionAsync()
    {
        CancelBackgroundTextRead("document_left");
        if (IsOcrRunning) CancelMakeSearchable();
        var pass = _recognition;
        // A finished pass returns at once and the time limit never starts.
        if (pass.IsCompleted) return;
        // Reference equality on purpose: Task has no == overload.
#pragma warning disable CA1508
        if (ReferenceEquals(await Task.WhenAny(pass, Task.Delay(_recognitionStopLimit)).ConfigureAwait(true), pass))
            return;
#pragma warning restore CA1508
        DiagnosticLogBuffer.Shared.Warn("ocr",
            $"recognition_stop_timeout limit_ms={(long)_recognitionStopLimit.TotalMilliseconds}", null);
        // Reached only when the limit ran out first; the pass may still finish later on its own.
        LetGoOfRecognition();
    }

    /// <summary>Overrides the bounded wait's limit. Test seam only.</summary>
    internal TimeSpan RecognitionStopLimitForTests { set => _recognitionStopLimit = value; }

    /// <summary>How many times the limit was hit and the task let go of. Test seam.</summary>
    internal int RecognitionLetGoesForTests { get; private set; }

    /// <summary>
    /// Detaches from a pass that outlived the stop's limit: the wait is dropped and,
    /// when recognition still shows as running, the busy state is cleared.
    /// </summary>
    private void LetGoOfRecognition()
    {
        RecognitionLetGoesForTests++;
        // Un-await the pass: nothing should be holding a window open for it.
        _recognition = Task.CompletedTask;
        // If a cancellation already cleared the running state, the busy flag and status are left
        // alone so a newer message is not overwritten.
        if (!IsOcrRunning) return; // already settled elsewhere — nothing to tell
        // Drop the cancel source WITHOUT cancelling it.
        _ocrCts = null;
        IsOcrRunning = false;
        IsBusy = false;
        StatusText = "Text recognition stopped.";
    }
}
