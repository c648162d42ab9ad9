using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using Microsoft.Win32;
using GALVORIX.Views;

namespace GALVORIX;

public partial class MainWindow : Window
{
    // Finds the page grid hosted inside a pages-items ContentPresenter, whether it is wrapped in a
    // Border or sits deeper in the container's visual tree.
    private static Grid? FindPageGrid(DependencyObject container)
    {
        // Fast path for the usual item template: a Border as the presenter's first visual child,
        // wrapping the page Grid. Any other shape drops to the recursive scan below.
        if (container is ContentPresenter cp
            && VisualTreeHelper.GetChildrenCount(cp) > 0
            && VisualTreeHelper.GetChild(cp, 0) is Border border
            && border.Child is Grid g)
        {
            return g;
        }

        // Fallback: scan descendants for a Grid with an int stamped in its Tag.
        return FindDescendantGridWithIntTag(container);
    }

    /// <summary>
    /// Depth-first search that returns the first Grid whose Tag holds an int. It checks children in
    /// visual order, so the outermost matching Grid wins, and it returns null when the subtree has
    /// none.
    /// </summary>
    private static Grid? FindDescendantGridWithIntTag(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Grid { Tag: int } g) return g;
            var found = FindDescendantGridWithIntTag(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Width-to-height ratio of a PNG, floored at 0.2 so a very tall image still gets a usable
    /// width. For 600x200 pixels it returns 3.0. A zero height, or bytes that won't decode, also
    /// give 3.0.
    /// </summary>
    private static double MeasureAspect(byte[] png)
    {
        try
        {
            var img = LoadBitmap(png);
            return img.PixelHeight > 0 ? Math.Max(0.2, (double)img.PixelWidth / img.PixelHeight) : 3.0;
        }
        catch { return 3.0; }
    }

    private static BitmapImage LoadBitmap(byte[] png)
    {
        using var ms = new MemoryStream(png);
        var b = new BitmapImage();
        b.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the MemoryStream can be disposed when
        // the method returns. With lazy loading the bitmap would read from a closed stream.
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.StreamSource = ms;
        b.EndInit();
        // A frozen bitmap is read-only and can be used from threads other than the one that
        // created it.
        b.Freeze();
        return b;
    }

    // ---- Organize pages ----
    // Opens the in-app page-organizer sheet on a working copy (NOT on _backingFilePath), so Cancel
    // leaves the open document untouched and Apply loads the working copy via the reload path.
    // Pending annotations are flushed into the working copy FIRST so the sheet's thumbnails reflect
    // the edits.
    private async void OrganizePages_Click(object sender, RoutedEventArgs e)
    {
        // These guards run before anything touches disk or dialogs, so an early return leaves no
        // working copy behind.
        if (_viewOnly) return; // no organizing a signature view
        if (!_renderer.IsLoaded || _renderer.FilePath == null) return;
        // Commit an in-flight sig / text-box drag before serialising placements so we organise the
        // final position rather than a half-applied in-memory delta.
        if (_annotationDragging) CommitAnnotationDrag();

        // Placement mode is cancelled before the signature prompt and the stamp, so a half-placed
        // item is never written into the working copy.
        CancelPlacementMode();

        // Same existing-signature gate as the save paths.
        if (!ConfirmSaveOverSignature()) return;

        // Flush in-flight edits into a working copy the sheet operates on. (For a document with no
        // edits this is a plain copy.)
        string basePath = _renderer.FilePath;
        // The working copy is named after the user's file rather than the recovery or working path
        // the renderer may currently hold.
        string baseName = System.IO.Path.GetFileNameWithoutExtension(_originalFilePath ?? basePath);
        string workingPath = AppPaths.NewWorkingFilePath(baseName);
        try
        {
            // Stamping bakes pending placements, annotations and form edits into the copy, so the
            // organizer shows and keeps them. Without edits, a byte copy is enough.
            if (HasUnsavedEdits)
            {
                _stamper.StampAndSave(basePath, workingPath, _placements, _annotations, _formEdits);
            }
            else
            {
                System.IO.File.Copy(basePath, workingPath, overwrite: true);
            }
        }
        catch (PdfSaveException ex)
        {
            GalvorixDialog.Alert(this, "GALVORIX", ex.Message, null, "OK");
            TryDeleteWorkingFile(workingPath);
            return;
        }
        catch (Exception ex)
        {
            GalvorixDialog.Alert(this, "GALVORIX", "Couldn't prepare the document for organizing. Please try again.", null, "OK");
            DiagnosticLogBuffer.Shared.Warn("persist", "Organize prep (working-copy write) failed.", ex);
            TryDeleteWorkingFile(workingPath);
            return;
        }

        var organize = new OrganizePagesView(workingPath);
        var outcome = await ModalHost.ShowSheetAsync(organize,
            resultValueReader: () => organize.Changed,
            transparentBackground: true,
            width: 720);

        // The organizer must report a real change (Value). Confirming without a change is treated
        // like Cancel and the copy is deleted.
        if (outcome.Confirmed && outcome.Value)
        {
            await ReloadFromWorkingCopyAsync(workingPath);
            AnalyticsService.Instance.TrackPagesOrganized("reorder_delete");
        }
        else
        {
            // Cancelled (or no change applied) — discard the working copy.
            TryDeleteWorkingFile(workingPath);
        }
    }

    // Loads the (organized) working copy into the canvas and resets all the per-document editing
    // state — the old annotation stack and undo history no longer apply.
    private async Task ReloadFromWorkingCopyAsync(string workingPath)
    {
        // On a load failure nothing below runs, so the old document and its edit state stay
        // intact. The working copy is left on disk in that case.
        try { _renderer.Load(workingPath); }
        catch (PdfLoadException lex)
        {
            GalvorixDialog.Alert(this, "GALVORIX", lex.Message, null, "OK");
            return;
        }

        // These edits are already stamped into the working copy. Keeping them would apply them a
        // second time on the next save.
        _placements.Clear();
        _annotations.Clear();
        _formEdits.Clear();
        _history.Clear();
        Deselect();
        _ocrPageWords.Clear();
        // This makes HasUnsavedChanges true even with an empty edit list, so the reordered pages
        // still count as unsaved.
        _documentReorganized = true; // page order changed
        CloseFind();
        SetActiveTool(AnnotationTool.Browse);
        // Form fields are read again because deleting pages can remove every field.
        _documentHasFormFields = _renderer.FilePath != null &&
            PdfAnnotationService.ReadFields(_renderer.FilePath).Any(f => f.Kind != FormFieldKind.Unsupported);
        _currentPage = 0;
        DiagnosticState.SetCurrentPageCount(_renderer.PageCount);
        StatusText.Text = $"{DocumentDisplayName} · {_renderer.PageCount} page"
                          + (_renderer.PageCount == 1 ? "" : "s") + " · pages organized";
        UpdateToolbarEnabled();
        // MarkEdited runs after the state reset, so the indicator and the autosave snapshot
        // reflect the organized file.
        MarkEdited();
        await RenderAllPagesAsync();
        ResolvePageScrollViewer()?.ScrollToTop();
        UpdatePageIndicator();
    }

    private static void TryDeleteWorkingFile(string path)
    {
        // Best-effort cleanup. A locked or already-removed file is ignored.
        try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch { }
    }

    /// <summary>
    /// Confirmation gate before any save that would re-write a document which already contains a
    /// digital signature: the new bytes no longer match the signed byte range, so viewers flag the
    /// signature as not verifiable. The user can still proceed, but the warning is explicit.
    ///
    /// Returns true when there is no existing signature OR the user explicitly chose Continue;
    /// false on Cancel.
    /// </summary>
    private bool ConfirmSaveOverSignature()
    {
        string? path = _renderer.FilePath;
        // A document with no file path has no stored signature to break.
        if (string.IsNullOrEmpty(path)) return true;

        bool hasSignature;
        // If the signature check itself fails, the save goes ahead without a warning rather than
        // being blocked.
        try { hasSignature = PdfAnnotationService.HasExistingSignature(path); }
        catch { hasSignature = false; }
        if (!hasSignature) return true;

        return GalvorixDialog.Confirm(
            this,
            "Replace the existing signature?",
            "This PDF already has a digital signature. Saving your changes will create a new version, "
            + "and the original signature can no longer be verified on it. Continue?",
            "Continue",
            "Cancel",
            false,
            null,
            true);
    }

    // ---- Save (Ctrl+S) ----
    // If the open document is backed by a file, overwrite that file in place. A scanned/imported doc
    // (no backing path) routes to Save As.
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_viewOnly) return; // no editing / saving a signature view
        // Ctrl+S does nothing when there are no pending changes. A document with no backing file
        // always counts as changed, so it still reaches Save As.
        if (!_renderer.IsLoaded || !HasUnsavedChanges || _renderer.FilePath == null) return;
        if (string.IsNullOrEmpty(_backingFilePath))
        {
            await SaveAsAsync(false);
            return;
        }

        // Commit an in-flight sig / text-box drag before serialising placements, otherwise we'd burn
        // the stale pre-drag position.
        if (_annotationDragging) CommitAnnotationDrag();

        // Confirmation comes after the drag commit, so a Cancel leaves a committed drag but
        // nothing written to disk.
        if (!ConfirmSaveOverSignature()) return;

        await PerformSaveAsync(_backingFilePath, flatten: false, rebind: false, isSaveBack: true);
    }

    // ---- Save As (Ctrl+Shift+S) ----
    // Always opens the save dialog and saves with the chosen name, even for a file-backed document.
    private async void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        if (_viewOnly) return; // no copying a signature view
        if (!_renderer.IsLoaded || _renderer.FilePath == null) return;
        // Same in-flight-drag commit as Save.
        if (_annotationDragging) CommitAnnotationDrag();
        await SaveAsAsync(false);
    }

    // ---- Save a flattened copy… ----
    // Save As to a chosen name, flattened. Doesn't rebind the open document — it stays the live,
    // editable one; the flattened copy is a one-way derivative.
    private async void SaveFlattenedCopy_Click(object sender, RoutedEventArgs e)
    {
        if (_viewOnly) return; // no copying a signature view
        if (!_renderer.IsLoaded || _renderer.FilePath == null) return;
        if (_annotationDragging) CommitAnnotationDrag();
        await SaveAsAsync(true);
    }

    // Show a save dialog (from the original file's folder, suggesting "<name>-signed.pdf" — or
    // "<name>-flattened.pdf" when flattening — so the original isn't overwritten), then save to the chosen path.
    private async Task SaveAsAsync(bool flatten)
    {
        if (!ConfirmSaveOverSignature()) return;

        string source = _originalFilePath ?? _renderer.FilePath!; // export from the user's file (not a recovery temp)
        // "-signed" is added only when signature placements are pending. A plain Save As suggests
        // the source name unchanged.
        string suffix = flatten ? "-flattened" : (_placements.Count > 0 ? "-signed" : "");
        string suggested = Path.GetFileNameWithoutExtension(source) + suffix + ".pdf";
        string? folder = Path.GetDirectoryName(source);

        var dlg = new SaveFileDialog
        {
            Title = flatten ? "Save Flattened Copy" : "Save As",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = suggested,
            InitialDirectory = string.IsNullOrEmpty(folder) ? null : folder,
            AddExtension = true,
            DefaultExt = ".pdf",
        };
        // ShowDialog returns bool?, and only an explicit true means a path was chosen.
        if (dlg.ShowDialog(this) != true) return; // dismissed

        // A flattened copy never rebinds. A normal Save As rebinds, so editing continues on the
        // new file.
        await PerformSaveAsync(dlg.FileName, flatten: flatten, rebind: !flatten, isSaveBack: false);
    }

    // Writes the document to dest (off the UI thread), updates status, offers Open.
    //
    // `isSaveBack` marks Ctrl+S / Save (writing back to _backingFilePath), which skips the
    // "Open it now?" prompt; Save As / Save a flattened copy show it.
    private async Task PerformSaveAsync(string dest, bool flatten, bool rebind, bool isSaveBack)
    {
        // `rebind` (used only when not flattening) keeps editing the destination as the new file.
        // A flattened copy never rebinds.
        string source = _renderer.FilePath!;
        // The count is read on the UI thread now because the lists are cleared after the save.
        // Reading it later would always see zero.
        bool hadSignatureStamp = _placements.Count > 0; // captured before the background save begins
        SetSaving(true);
        int formFieldsFilled = 0;
        try
        {
            await Task.Run(() =>
            {
                // This runs on the pool thread against the live lists, so they must not change
                // until the await completes.
                if (HasUnsavedEdits) _stamper.StampAndSave(source, dest, _placements, _annotations, _formEdits);
                else _pageOrganizer.SaveCopy(source, dest);
            });
            formFieldsFilled = _formEdits.Count;
        }
        // PdfSaveException carries a user-worded message; anything else is logged and shown with a
        // generic message. Either way bail out before mutating any state.
        catch (PdfSaveException psex)
        {
            DiagnosticState.RecordExportFailure();
            SetSaving(false);
            GalvorixDialog.Alert(this, "GALVORIX", psex.Message, null, "OK");
            return;
        }
        catch (Exception ex)
        {
            DiagnosticState.RecordExportFailure();
            SetSaving(false);
            DiagnosticLogBuffer.Shared.Error("persist", "PerformSaveAsync: document save failed.", ex);
            GalvorixDialog.Alert(this, "GALVORIX", "The file couldn't be saved. Please try again.", null, "OK");
            return;
        }

        if (formFieldsFilled > 0) AnalyticsService.Instance.TrackFormFilled(formFieldsFilled);
        // The upload is not awaited. The save flow goes on while it runs.
        if (hadSignatureStamp) UploadSignedCopyToCloudAsync(dest);

        // Flatten → a one-way destination copy: KEEP the current placements / undo stack / pending
        // state. Non-flatten → reload from dest and drop the pending state so the indicator reads "Saved".
        if (!flatten)
        {
            // Runs only after a successful write, because the cleared state now lives in dest.
            _placements.Clear();
            _annotations.Clear();
            _formEdits.Clear();
            _history.Clear();
            Deselect();
            _documentReorganized = false; // the copy carries the page reorder
            try
            {
                _renderer.Load(dest);
                PdfWordExtractor.InvalidateAll(); // the reloaded file is a new document — drop cached text
            }
            catch (PdfLoadException lex)
            {
                // A failed reload is only logged. The edits were already cleared, so the canvas
                // may still show the pre-save file.
                DiagnosticLogBuffer.Shared.Warn("persist", "PerformSaveAsync: post-save renderer reload failed (on-disk save is intact).", lex);
            }
            // Save As and Save-back both point the backing and original paths at dest, the full
            // path, so the next Ctrl+S writes there.
            if (rebind || isSaveBack)
            {
                _backingFilePath = Path.GetFullPath(dest);
                _originalFilePath = _backingFilePath;
            }
            // Everything pending is on disk now — the recovery draft is no longer needed.
            if (_docId != null) _draftStore.DeleteDraft(_docId);
        }

        SetSaving(false);
        UpdateToolbarEnabled();
        UpdateSaveIndicator();
        StatusText.Text = flatten
            ? $"Saved a flattened copy to {Path.GetFileName(dest)}."
            : $"Saved to {Path.GetFileName(dest)}.";

        // Save-back is silent — the indicator already reads "Saved". Save As / Save a flattened copy
        // offer to open the written file.
        if (!isSaveBack)
        {
            var open = GalvorixDialog.Confirm(this, "Saved",
                "Your PDF has been saved. Open it now?",
                "Open",
                "Not now",
                false,
                null,
                false);
            if (open)
            {
                try
                {
                    // UseShellExecute opens the PDF with the system's default handler instead of
                    // trying to run it as a program.
                    Process.Start(new ProcessStartInfo { FileName = dest, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn("persist",
                        "Open-in-Finder/shell after save failed.", ex);
                }
            }
        }
    }

    // True when pending edits/organize state exists that a save would persist, or the document has
    // no backing file yet.
    private bool HasUnsavedChanges => _renderer.IsLoaded
        && (HasUnsavedEdits || _documentReorganized || string.IsNullOrEmpty(_backingFilePath));

    private void SetSaving(bool saving)
    {
        _saving = saving;
        UpdateSaveIndicator();
    }

    private void UpdateSaveIndicator()
    {
        if (!_renderer.IsLoaded)
        {
            SaveStateDot.Visibility = Visibility.Collapsed;
            SaveStateLabel.Visibility = Visibility.Collapsed;
            return;
        }
        SaveStateDot.Visibility = Visibility.Visible;
        SaveStateLabel.Visibility = Visibility.Visible;
        // Saving takes precedence, so the label doesn't flicker to "Unsaved" while the write is in
        // progress.
        if (_saving)
        {
            SaveStateLabel.Text = "Saving…";
            SaveStateDot.Fill = (Brush)FindResource("GalvorixTextMutedBrush");
        }
        else if (HasUnsavedChanges)
        {
            SaveStateLabel.Text = "Unsaved changes";
            SaveStateDot.Fill = (Brush)FindResource("GalvorixAccentBrush");
        }
        else
        {
            SaveStateLabel.Text = "Saved";
            SaveStateDot.Fill = (Brush)FindResource("GalvorixTextMutedBrush");
        }
    }

    // Doc changed → refresh the indicator and (debounced) autosave.
    private void MarkEdited()
    {
        UpdateSaveIndicator();
        ScheduleAutosave();
    }

    private void ScheduleAutosave()
    {
        if (_suppressAutosave || !_renderer.IsLoaded || _docId == null) return;
        if (!HasUnsavedChanges) return; // nothing worth snapshotting
        // One timer is reused. Stop and restart push the 1.5 s window back on every edit, so a
        // burst of edits produces one flush. The handler is removed before being added so it is
        // attached only once.
        _autosaveDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        _autosaveDebounce.Stop();
        _autosaveDebounce.Tick -= AutosaveTick;
        _autosaveDebounce.Tick += AutosaveTick;
        _autosaveDebounce.Start();
    }

    private async void AutosaveTick(object? sender, EventArgs e)
    {
        // The timer is one-shot in effect: each edit starts it again.
        _autosaveDebounce?.Stop();
        await FlushAutosaveAsync();
    }

    private DraftViewState CaptureViewState()
    {
        double off = 0;
        try { off = ResolvePageScrollViewer()?.VerticalOffset ?? 0; } catch { }
        // Keeps the index within the range of existing pages. With no pages it gives 0.
        int idx = Math.Clamp(_currentPage, 0, Math.Max(0, _pages.Count - 1));
        return new DraftViewState { PageIndex = idx, ZoomPercent = _zoomPercent, ScrollOffset = off };
    }

    // Restore a saved view (page / zoom / scroll) after a recovery reopen. Zoom first (it re-measures
    // pages), then the page/scroll once the new layout has loaded (Loaded priority).
    private async Task RestoreViewStateAsync(DraftViewState? vs)
    {
        if (vs == null) return;
        // A zoom of 0 or less is treated as not recorded.
        try { if (vs.ZoomPercent > 0 && vs.ZoomPercent != _zoomPercent) await ApplyZoomAsync(vs.ZoomPercent); } catch { }
        // Loaded priority waits until layout after the zoom has run, so the page positions and
        // ExtentHeight are current.
        await Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // Page 0 is skipped because the document already opens at the top.
                if (vs.PageIndex > 0 && vs.PageIndex < _pages.Count) ScrollToPage(vs.PageIndex);
                if (vs.ScrollOffset > 0)
                {
                    var sv = ResolvePageScrollViewer();
                    // The offset is clamped to the extent, in case content is shorter than when
                    // the draft was written.
                    sv?.ScrollToVerticalOffset(Math.Min(vs.ScrollOffset, sv.ExtentHeight));
                }
            }
            catch { }
        }), DispatcherPriority.Loaded);
    }

    private async Task FlushAutosaveAsync()
    {
        // These checks run again at flush time because state may have changed during the 1.5 s
        // debounce.
        if (_suppressAutosave || !_renderer.IsLoaded || _docId == null) return;
        if (!HasUnsavedChanges) return; // a save already captured everything on disk — nothing to recover
        string? source = _renderer.FilePath;
        if (string.IsNullOrEmpty(source)) return;
        string docId = _docId;
        // Snapshot copies taken on the UI thread, so the background stamp never reads lists that
        // later edits change.
        var placements = new List<StampPlacement>(_placements);
        var annotations = new List<PdfAnnotationItem>(_annotations);
        var formEdits = new List<FormFieldEdit>(_formEdits);
        bool hasEdits = placements.Count > 0 || annotations.Count > 0 || formEdits.Count > 0;

        // The backing file's modification time, or 0 when there is none, lets recovery see whether
        // the original changed after the draft was written.
        var manifest = new DraftManifest
        {
            DisplayName = DocumentDisplayName,
            PageCount = _renderer.PageCount,
            AppVersion = Constants.AppVersion,
            Source = new DraftSource
            {
                Kind = string.IsNullOrEmpty(_backingFilePath) ? "none" : "file",
                Ref = _backingFilePath,
                SourceMtimeUnix = SafeMtimeUnix(_backingFilePath)
            },
            ViewState = CaptureViewState()
        };

        try
        {
            byte[] bytes = await Task.Run(() =>
            {
                if (hasEdits)
                {
                    // Stamping goes to a throwaway working file so the source is never modified.
                    // The finally block deletes that file even when stamping fails.
                    string stamped = AppPaths.NewWorkingFilePath(Path.GetFileNameWithoutExtension(source));
                    try
                    {
                        _stamper.StampAndSave(source, stamped, placements, annotations, formEdits);
                        return File.ReadAllBytes(stamped);
                    }
                    finally { TryDeleteWorkingFile(stamped); }
                }
                // With no edits, for example a reorganize only, the current file already holds the
                // state to recover.
                return File.ReadAllBytes(source);
            });
            _draftStore.SaveDraft(docId, bytes, manifest);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("persist",
                "FlushAutosaveAsync: autosave/crash-recovery snapshot flush failed.", ex);
        }
    }

    private static long SafeMtimeUnix(string? path)
    {
        try
        {
            // Returns 0 for no path, a missing file or an I/O error. Callers treat 0 as unknown.
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? 0L
                : new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds();
        }
        catch { return 0L; }
    }

    // On a startup with no document open, offer a recent unsaved draft (at most once).
    private async Task OfferRecoveryIfAnyAsync()
    {
        try
        {
            if (_recoveryOffered) return;
            // Stale drafts are pruned before checking whether a document is loaded, so pruning
            // happens even when no offer is shown.
            _draftStore.PruneStale(30);
            if (_renderer.IsLoaded) return;

            var candidates = _draftStore.RecoveryCandidates();
            if (candidates.Count == 0) return;
            // The first candidate is treated as the most recent draft. Only that one is offered.
            var latest = candidates[0];
            var nameRef = string.IsNullOrWhiteSpace(latest.DisplayName) ? "your document" : $"\"{latest.DisplayName}\"";
            bool sourceExists = latest.SourceKind == "file"
                                && !string.IsNullOrEmpty(latest.SourceRef)
                                && File.Exists(latest.SourceRef);

            // Set before ShowDialog because the modal loop can pump messages that start this
            // method again.
            _recoveryOffered = true; // set before showing the dialog so the offer can't appear twice
            var dlg = new GALVORIX.Views.RecoveryDialog(nameRef, sourceExists) { Owner = this };
            dlg.ShowDialog();
            if (dlg.Choice == GALVORIX.Views.RecoveryChoice.Discard)
            {
                _draftStore.DeleteDraft(latest.DocId);
                return;
            }
            if (dlg.Choice == GALVORIX.Views.RecoveryChoice.OpenOriginalOrLater)
            {
                if (sourceExists)
                {
                    try { await OpenDocumentAsync(latest.SourceRef!, rebind: true, displayNameOverride: null, source: OpenSource.OsOpenWith); }
                    catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("persist", $"RecoveryDialog: open original failed for '{latest.SourceRef}'", ex); }
                }
                return;
            }

            // Grab the edited bytes into memory before opening them from a fresh working copy.
            var edited = _draftStore.ReadWorkingBytes(latest.DocId);
            // An empty or unreadable draft can't be recovered, so it is deleted instead of being
            // offered again.
            if (edited == null || edited.Length == 0)
            {
                _draftStore.DeleteDraft(latest.DocId);
                return;
            }
            // Autosave stays off while opening, so the open can't overwrite this draft or start a
            // new one. Both the success path and the catch turn it back on.
            _suppressAutosave = true;
            string displayName = string.IsNullOrWhiteSpace(latest.DisplayName) ? "Recovered" : latest.DisplayName;
            string tempPath = AppPaths.NewWorkingFilePath(displayName);
            SignatureStampService.WriteOutputAtomic(edited, tempPath);
            await OpenDocumentAsync(tempPath, rebind: false, displayNameOverride: displayName,
                source: OpenSource.Recovery);
            // Assigned after OpenDocumentAsync, which would otherwise leave its own id, so later
            // autosaves update the recovered draft.
            _docId = latest.DocId; // keep autosaving the same draft
            // File.Exists is checked again because the source may have been removed while the
            // dialog was open.
            if (latest.SourceKind == "file" && !string.IsNullOrEmpty(latest.SourceRef) && File.Exists(latest.SourceRef))
            {
                _backingFilePath = Path.GetFullPath(latest.SourceRef);
                _originalFilePath = _backingFilePath;
            }
            // This ensures HasUnsavedChanges is true even when the recovered draft had no pending
            // edit lists.
            _documentReorganized = true; // a recovered session always counts as unsaved
            _suppressAutosave = false;
            UpdateSaveIndicator();
            ScheduleAutosave();
            StatusText.Text = $"Recovered unsaved edits to {displayName}.";
            await RestoreViewStateAsync(_draftStore.ReadManifest(latest.DocId)?.ViewState);
        }
        catch (Exception ex)
        {
            _suppressAutosave = false;
            DiagnosticLogBuffer.Shared.Warn("persist", "OfferRecoveryIfAnyAsync: crash-recovery offer flow failed.", ex);
        }
    }

    // Pre-replace confirm for edits / organize changes. Returns false if the user cancels or the save didn't go through.
    // Three-button dialog. Save resolves to PerformSaveAsync on the backing file or to SaveAsAsync
    // when there's no backing path yet (a scanned / imported doc); Don't Save flushes the debounced
    // autosave so crash-recovery still has a snapshot; Cancel aborts (caller bails out).
    private async Task<bool> ConfirmDiscardUnsavedAsync()
    {
        // With nothing pending it returns true without asking the user.
        if (!HasUnsavedChanges) return true;
        var choice = GalvorixDialog.ConfirmThreeWay(
            this,
            "Unsaved changes",
            "Save your changes before continuing?",
            "Save",
            "Don't Save",
            "Cancel",
            isDestructive: false);
        if (choice == GalvorixDialogChoice.Cancel) return false;
        if (choice == GalvorixDialogChoice.Alternate)
        {
            // The pending debounce is stopped and the flush runs now, so the draft is written
            // before the caller replaces the document.
            _autosaveDebounce?.Stop();
            await FlushAutosaveAsync();
            return true;
        }
        // choice == Primary → save first.
        if (!string.IsNullOrEmpty(_backingFilePath))
        {
            if (!ConfirmSaveOverSignature()) return false;
            await PerformSaveAsync(_backingFilePath, flatten: false, rebind: false, isSaveBack: true);
        }
        else
        {
            await SaveAsAsync(false); // scanned/imported doc — open the Save dialog
        }
        // A Save As dialog that was dismissed, or a failed save, leaves changes pending, so this
        // returns false and the caller stops.
        return !HasUnsavedChanges; // a cancelled save leaves pending state intact
    }

    // ---- Import photos (file-open, multi-select) / Scan from other device (in-app sheet) ----
    // Both feed their PDF bytes through OpenScannedBytesAsync.

    private async void ImportPhotos_Click(object sender, RoutedEventArgs e)
    {
        // Standard open dialog, multi-select, image extensions. Order is the dialog's selection order.
        var dialog = new OpenFileDialog
        {
            Title = "Import photos",
            Filter = "Images (*.jpg;*.jpeg;*.png;*.heic;*.heif;*.bmp;*.gif;*.tif;*.tiff;*.webp)|*.jpg;*.jpeg;*.png;*.heic;*.heif;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files (*.*)|*.*",
            Multiselect = true,
            CheckFileExists = true,
        };
        bool? result = dialog.ShowDialog(this);
        if (result != true || dialog.FileNames.Length == 0) return;

        StatusText.Text = "Building your document from photos…";
        try
        {
            // Read every picked image's bytes off the UI thread, in dialog order. Files that can't be
            // read are left out.
            var images = new List<byte[]>(dialog.FileNames.Length);
            foreach (var path in dialog.FileNames)
            {
                // Each read runs on its own, one after another, to keep selection order.
                // Unreadable files are skipped silently, and the builder's SkippedCount covers
                // only images that fail to decode.
                try { images.Add(await Task.Run(() => File.ReadAllBytes(path))); }
                catch { }
            }

            var built = await new ImagesToPdfService().BuildAsync(images);
            bool anyHeic = dialog.FileNames.Any(f =>
                f.EndsWith(".heic", StringComparison.OrdinalIgnoreCase) ||
                f.EndsWith(".heif", StringComparison.OrdinalIgnoreCase));

            // When nothing could be turned into a page, no document is opened and the idle status
            // text is restored.
            if (built.PageCount == 0)
            {
                StatusText.Text = "Open a PDF to get started.";
                GalvorixDialog.Alert(this, "GALVORIX",
                    anyHeic
                        ? "None of those images could be imported. HEIC photos need the system HEIF support installed — or export them as JPEG/PNG and try again."
                        : "None of those images could be imported. Try JPEG or PNG files.",
                    null,
                    "OK");
                return;
            }

            // Skip count surfaces inline in the status line.
            if (built.SkippedCount > 0)
                StatusText.Text = anyHeic
                    ? $"Imported {built.PageCount} page(s); {built.SkippedCount} image(s) couldn't be read " +
                      "(HEIC needs the system HEIF support, or export as JPEG/PNG)."
                    : $"Imported {built.PageCount} page(s); {built.SkippedCount} image(s) couldn't be read.";

            // Source stamped ImportPhotos so the open is attributed correctly.
            await OpenScannedBytesAsync(built.Bytes, displayName: "Imported.pdf", source: OpenSource.ImportPhotos);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("capture", "ImportPhotos open path failed.", ex);
            StatusText.Text = "Open a PDF to get started.";
            GalvorixDialog.Alert(this, "GALVORIX", "Couldn't import those photos. Please try again.", null, "OK");
        }
    }

    private async void ScanFromPhone_Click(object sender, RoutedEventArgs e)
    {
        var scan = new ScanFromPhoneView();
        // "Scan something" sheet. ResultBytes reads back the captured pages PDF on Save.
        var outcome = await ModalHost.ShowSheetAsync(scan,
            resultValueReader: () => scan.ResultBytes,
            transparentBackground: false,
            width: 520);
        // A null or empty result is ignored, just like a cancel.
        if (outcome.Confirmed && outcome.Value is { Length: > 0 } bytes)
            await OpenScannedBytesAsync(bytes, displayName: "Scan.pdf", source: OpenSource.Scan);
    }

    // Callers pass a display name for the tab strip + status bar (e.g. "Scan.pdf", "Imported.pdf")
    // so it doesn't show the working-copy filename.
    private async Task OpenScannedBytesAsync(byte[] pdfBytes, string displayName,
        OpenSource source = OpenSource.Scan)
    {
        // Empty input opens nothing, with no message.
        if (pdfBytes == null || pdfBytes.Length == 0) return;

        // Auto-OCR every scanned/imported PDF before the editor sees it, when OCR is available. On
        // any failure ship the original bytes un-OCR'd. The pipeline result's Bytes replaces pdfBytes
        // so the editor opens an already-searchable file; the PageWords map primes the OCR selection
        // overlay.
        Dictionary<int, IReadOnlyList<OcrWord>> ocrWords = new();
        if (OcrService.IsAvailable)
        {
            try
            {
                StatusText.Text = "Recognizing text in your scan…";
                var pipelineResult = await Task.Run(() =>
                    RunOcrPipeline(pdfBytes, progress: null, CancellationToken.None));
                // OCR bytes are used only when at least one page was recognized. Otherwise the
                // original bytes are kept.
                if (pipelineResult.OcrPageCount > 0)
                {
                    pdfBytes = pipelineResult.Bytes;
                    foreach (var kv in pipelineResult.PageWords)
                        ocrWords[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("ocr",
                    "Scan OCR (best-effort) pass failed; proceeding with un-OCR'd bytes.", ex);
            }
        }

        string tempPath = AppPaths.NewWorkingFilePath(Path.GetFileNameWithoutExtension(displayName));
        // Scanned bytes have no file of their own, so they are written to a working path first.
        // rebind: false leaves them without a backing path, which routes Save to Save As.
        try { SignatureStampService.WriteOutputAtomic(pdfBytes, tempPath); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("persist", "OpenScannedBytes: working-copy materialize failed.", ex);
            GalvorixDialog.Alert(this, "GALVORIX", "Couldn't open the scan. Please try again.", null, "OK");
            return;
        }
        await OpenDocumentAsync(tempPath, rebind: false, displayNameOverride: displayName, source: source);

        // The words are primed after the open, because opening a document can reset _ocrPageWords.
        if (ocrWords.Count > 0)
        {
            // Prime _ocrPageWords with the pipeline's word boxes so the overlay paints them directly,
            // without a second extraction pass.
            foreach (var kv in ocrWords) _ocrPageWords[kv.Key] = kv.Value;

            RedrawOcrSelectionOverlay(0);
        }
    }
}
