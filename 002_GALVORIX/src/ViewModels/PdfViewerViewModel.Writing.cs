using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using Galvorix.Core.Forms;
using Galvorix.Core.Pages;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX.ViewModels;

/// <summary>
/// Writing the document out — save, save as, the flattened copy and the password-protected copy
/// all go through <see cref="WriteCurrentAsync"/> — and the step helpers other partials hand
/// their before and after states to.
/// </summary>
public sealed partial class PdfViewerViewModel
{
    /// <summary>
    /// Writes what is on screen to <paramref name="path"/>: the marks, form values, placed text,
    /// shapes and detected fields baked by the signing service, the bytes published atomically
    /// (temp file, fsync, rename).
    /// With <paramref name="rebind"/> the open document becomes the written file and everything
    /// counts as saved; a copy leaves the open document as it is. A copy is flattened, and with
    /// <paramref name="protectPassword"/> it is also locked with that password.
    /// </summary>
    private async Task WriteCurrentAsync(string path, bool rebind, bool flattenedCopy,
        bool skipSignatureConfirmation = false, bool recordRecent = false, string? protectPassword = null)
    {
        if (!HasDocument || string.IsNullOrEmpty(path))
            return;
        var sourceBytes = _renderer.CurrentBytes;
        if (sourceBytes is null)
            return;
        // Writing over a signed document asks first; the copy made instead of that asks no more.
        if (!skipSignatureConfirmation && !await ConfirmSignaturePreservingSaveAsync(sourceBytes).ConfigureAwait(true))
            return;

        // What is written is taken now, so an edit made while the write runs stays unsaved.
        var marks = _overlays.All.ToList();
        var states = StatesForWrite();
        var formEdits = _formEdits.ToList();
        var placedTexts = PlacedTextsForWriter;
        var shapes = ShapePlanForWriter();
        var history = _documentHistory;
        var recording = rebind ? BeginHistorySave() : null;
        bool published = false;
        IsBusy = true;
        if (rebind)
            SaveState = SaveState.Saving;
        StatusText = "Saving…";
        try
        {
            var output = await _signer.WriteAsync(sourceBytes, marks, formEdits, placedTexts, flattenedCopy, shapes)
                .ConfigureAwait(true);
            byte[] bytes = output.File;
            if (protectPassword is not null)
            {
                // Protect never throws: a copy it can't lock comes back null and nothing is written.
                var locked = await Task.Run(() => PdfProtectionService.Protect(bytes, protectPassword)).ConfigureAwait(true);
                if (locked is null)
                {
                    StatusText = PdfProtectionService.FailureMessage;
                    return;
                }
                bytes = locked;
            }
            if (recording is not null)
                await Task.Run(() => recording.Stage(bytes)).ConfigureAwait(true);
            await PdfSigningService.WriteAtomicAsync(path, bytes).ConfigureAwait(true);
            published = true;

            if (!rebind)
            {
                StatusText = protectPassword is not null
                    ? PdfProtectionService.SuccessMessage
                    : $"Saved a flattened copy as {Path.GetFileName(path)}.";
                return;
            }

            // The written file is the working copy now: its stamps leave the working bytes as the
            // overlays that are already showing them (same stamp ids, so none is joined twice), and
            // the native marks bind to its annotations.
            await LoadWorkingBytesAsync(bytes, []).ConfigureAwait(true);
            RebindNativeMarks(output.Marks, _renderer.CurrentBytes ?? bytes, states);
            MarkMarksSaved(marks, states);
            MarkPlacedTextSaved();
            MarkShapesSaved(shapes);
            FormEditsSaved();
            _pagesDirty = false;
            EndHistorySave(recording, path);
            recording = null;
            DiscardCurrentDraft();

            _currentPath = path;
            _openedDisplayName = Path.GetFileName(path);
            _renamedDisplayName = null;
            if (recordRecent)
                Recents?.Record(path);
            _search.Open(_renderer.CurrentBytes);
            OpenWordLayer(_renderer.CurrentBytes);
            await RenderCurrentAsync(_renderScale).ConfigureAwait(true);
            _ = AfterSaveReadFieldWidgetsAsync();
            RaiseDocumentName();
            StatusText = $"Saved to {Path.GetFileName(path)}.";
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document",
                $"save_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            StatusText = "Couldn't save. Please try again.";
        }
        finally
        {
            // A write that never landed keeps nothing in the history.
            if (recording is not null)
            {
                if (published) EndHistorySave(recording, path);
                else DiscardHistoryRecording(recording, history);
            }
            IsBusy = false;
            if (rebind)
                SaveState = HasUnsavedChanges ? SaveState.Unsaved : SaveState.Saved;
            OnPropertyChanged(nameof(HasUnsavedMarks));
            OnPropertyChanged(nameof(HasUnsavedChanges));
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// One fill's field writes, put on the pending edits: the values shown before it
    /// (<paramref name="restoreBefore"/>, for undo) or the values it chose (the fill and redo).
    /// A value equal to the file's own leaves no pending edit.
    /// </summary>
    private void ApplyInPlace(List<(string Name, FormFieldEdit Before, FormFieldEdit After)> writes, bool restoreBefore)
    {
        foreach (var (name, before, after) in writes)
            ReplaceFormEdit(name, PendingFor(restoreBefore ? before : after));
    }

    /// <summary>
    /// Shows a signature in other pixels (a recolour, or its undo): the placed signature that
    /// was painted from the same captured original as <paramref name="png"/> takes them.
    /// </summary>
    private void ApplyRearranged(byte[] png)
    {
        byte[] OriginalOf(byte[] bytes) => _signatureTints.TryGetValue(bytes, out var tint) ? tint.Captured : bytes;
        var original = OriginalOf(png);
        var target = _selectedOverlay is { ImagePng: { } shown } selected && OriginalOf(shown) == original
            ? selected
            : _overlays.All.FirstOrDefault(o => o.ImagePng is { } b && OriginalOf(b) == original);
        if (target is null)
            return;
        target.ImagePng = png;
        OnPropertyChanged(nameof(SelectedSignatureColor));
        RaiseRepaint();
    }

    /// <summary>
    /// Asks for a new drawing, as <see cref="CaptureSignatureAsync"/> does, and puts it into the selected
    /// signature as one undoable step: same page, top-left corner and width, the height following the
    /// drawing's aspect, kept on the page. A cancelled capture changes nothing; one marked to be saved
    /// goes to the library.
    /// </summary>
    public async Task ReplaceSelectedSignatureAsync()
    {
        if (_selectedOverlay is not { Kind: OverlayKind.Signature } sig || CaptureSignatureProvider is null) return;
        (byte[] Png, double Aspect, bool Save)? captured = await CaptureSignatureProvider().ConfigureAwait(true);
        if (captured is not { } drawn || !_overlays.All.Contains(sig)) return;
        if (drawn.Save) SaveCapturedSignature(drawn.Png);

        var (pageW, pageH) = PageSizePoints(sig.PageIndex);
        if (pageW <= 0) return;
        var before = OverlayDocument.Capture(sig);
        sig.Height = Math.Min(1.0, sig.Width * pageW / (drawn.Aspect <= 0 ? 2.5 : drawn.Aspect) / pageH);
        sig.Y = Math.Clamp(sig.Y, 0.0, 1.0 - sig.Height);
        sig.ImagePng = drawn.Png;
        _overlays.PushMutation(sig.Id, before);
        OnDirtyChanged();
        RaiseCommandStates();
        OnPropertyChanged(nameof(SelectedSignatureColor));
        RaiseRepaint();
        StatusText = "Signature replaced.";
    }

    /// <summary>The field a nudge step leaves selected once it is undone or redone: the one it
    /// lands on, while the nudge was made outside a review.</summary>
    private string? KeepFieldWindow(DetectedField from, DetectedField to, bool keep) => keep ? to.Id : null;

    /// <summary>Puts a detected field back from <paramref name="from"/> to <paramref name="to"/>
    /// (a nudge's undo or redo), selecting <paramref name="select"/> when given. A field removed
    /// since is left alone.</summary>
    private void RestoreFieldAfterDrag(DetectedField from, DetectedField to, string? select)
    {
        if (DetectedFieldEdits.Find(_detectedFields, from.Id) is null)
            return;
        ApplyFieldModel(DetectedFieldEdits.Replace(_detectedFields, to));
        if (select is not null)
            SetSelectedField(select);
    }

    /// <summary>Runs an action on the UI thread, for progress reported from a worker.</summary>
    private static void QueueUiAction(Action action) => BravelyAccountGtk.UiDispatcher.Post(action);

    /// <summary>
    /// Appends the picked PDFs to the working bytes, in the order picked. A file that needs a
    /// password is asked for on the UI thread through <paramref name="ask"/>; without one it is
    /// skipped. Null bytes when nothing was appended.
    /// </summary>
    private static (byte[]? Merged, MergeResult Result) MergePickedPdfs(byte[] working,
        IReadOnlyList<(string Name, byte[] Bytes)> picked, Func<string, bool, Task<string?>>? ask)
    {
        using var doc = PdfReader.Open(new MemoryStream(working, writable: false), PdfDocumentOpenMode.Modify);
        var result = PdfMerge.Append(doc, picked, (name, retry) => ask is null
            ? null
            : BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ask(name, retry)).GetAwaiter().GetResult().GetAwaiter().GetResult());
        if (result.AppendedPages <= 0)
            return (null, result);
        using var buffer = new MemoryStream();
        doc.Save(buffer, closeStream: false);
        return (buffer.ToArray(), result);
    }

    /// <summary>
    /// Everything an opened file brings, read off the UI thread from the working bytes: the
    /// editable model, its own marks, its form fields and its signature. History facts are added
    /// by the caller.
    /// </summary>
    private PreparedDocument BuildPreparedDocument(byte[] bytes, string? sourcePath, string source,
        StampOverlays.Adopted? stamps, byte[] working, PdfRenderService.Prepared renderer) =>
        new PreparedDocument(
            stamps,
            renderer,
            ParseWorkingBytes(working),
            ReadNativeMarksInOrderOrNone(working),
            PdfFormFields.ReadFields(working),
            ReadDigitalSignature(working),
            renderer.Sizes.Count,
            null);
}
