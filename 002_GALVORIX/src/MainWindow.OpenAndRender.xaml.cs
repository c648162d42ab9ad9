/*
 * Opens a PDF into the main window, renders its pages lazily, gates the toolbar on the document's
 * permissions, and keeps snapshot-based undo/redo plus zoom and page navigation. OpenDocumentAsync
 * reads the bytes, classifies them with PdfDecryptor.OpenBytes, and loads the renderer by one of
 * several routes. It then resets every per-document collection and calls RenderAllPagesAsync,
 * which rebuilds the page view models and schedules RenderVisibleWindow. RenderVisibleWindow
 * renders the visible pages plus a small margin, and an LRU list keeps the number of held bitmaps
 * bounded. _renderGeneration is bumped on each full re-render, so any page render that finishes
 * after a zoom change or a new open discards its result. Undo and Redo exchange EditSnapshot
 * copies with _history, and ApplySnapshot re-syncs the selection, toolbar, save indicator and
 * autosave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Scan;
using GALVORIX.Services.Signing;
using GALVORIX.Views;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using AnalyticsService = Bravely.Core.AnalyticsService;
using AnalyticsUtils = Bravely.Core.AnalyticsUtils;

namespace GALVORIX
{
    public partial class MainWindow : Window
    {
        // ==================== Drop / open helpers ====================

        /// <summary>
        /// Only a single dropped, existing .pdf file is accepted: multiple files or other extensions yield null.
        /// </summary>
        private static string? SingleDroppedPdfPath(DragEventArgs e)
        {
            // Checked before GetData so a drag carrying text or other non-file data returns null
            // without a failed cast.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return null;
            // A payload that isn't a string array, or that holds any count other than one, is
            // rejected: dragging two PDFs together yields null rather than opening the first.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length != 1)
                return null;
            var path = files[0];
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            // Only the extension is checked, case-insensitively, so "Report.PDF" passes; the
            // content is classified later when OpenDocumentAsync reads the bytes.
            if (!path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                return null;
            return path;
        }

        /// <summary>
        /// Any OpenSource not listed, including FilePicker itself, falls through to the
        /// "file_picker" token.
        /// </summary>
        private static string OpenSourceToken(OpenSource source) =>
            source switch
            {
                OpenSource.OsOpenWith  => "os_open_with",
                OpenSource.DragDrop    => "drag_drop",
                OpenSource.Scan        => "scan",
                OpenSource.ImportPhotos => "import_photos",
                OpenSource.Recovery    => "recovery",
                _                       => "file_picker",
            };

        // displayName / isBackingFile describe a synthesized source like a recovery copy in app data (a real
        // file, but not where the user saved), the scratch image PDF an import converts, or the Recovery
        // scratch — never the user's file. Defaults stay the normal open-from-disk behaviour.
        private async Task OpenDocumentAsync(string path, bool isBackingFile = true, string? displayName = null, OpenSource source = OpenSource.FilePicker)
        {
            // The discard confirmation comes first, so declining it leaves the current document
            // and its edits untouched. Placement mode and any running OCR are stopped before the
            // document is replaced; the token source is copied to a local so the null check and
            // Cancel act on the same instance.
            if (!await ConfirmDiscardUnsavedAsync()) return;
            CancelPlacementMode();
            if (_ocrInFlight)
            {
                var ocrCts = _ocrCts;
                if (ocrCts is not null && !ocrCts.IsCancellationRequested)
                    ocrCts.Cancel();
            }

            byte[] fileBytes;
            try
            {
                // The read runs on a thread-pool thread. Any read exception, whether a locked file
                // or a missing path, is reported to the user as a damaged PDF.
                fileBytes = await Task.Run(() => File.ReadAllBytes(path));
            }
            catch
            {
                DiagnosticState.RecordRenderFailure();
                GalvorixDialog.Alert(this, "GALVORIX", "This PDF appears to be damaged and can't be opened.", null, "OK");
                return;
            }

            // Classification happens off the UI thread and shows no UI; every dialog below runs
            // back on the UI thread after the await.
            PdfOpenOutcome outcome = await Task.Run(() => PdfDecryptor.OpenBytes(fileBytes));   // synchronous, no dialogs
            bool wasEncrypted = false;
            bool ownerRestricted = false;
            // Reset before branching so that only the view-only branch can leave it true for the
            // new document.
            _viewOnly = false;

            switch (outcome.Kind)
            {
                // Files the structured open rejects get a render probe on the raw bytes; a
                // positive page count loads them from memory with full permissions, since no
                // permission data came out of the structured open.
                case PdfOpenKind.NotAPdf:
                    // A file the structured open rejects may still render: load from bytes if it does.
                    if (await Task.Run(() => PdfRenderService.ProbeRenderablePageCount(fileBytes)) > 0)
                    {
                        try { _renderer.LoadDecrypted(fileBytes, path); }
                        catch (PdfLoadException)
                        {
                            DiagnosticState.RecordRenderFailure();
                            GalvorixDialog.Alert(this, "GALVORIX", "That file isn't a PDF we can open.", null, "OK");
                            return;
                        }
                        _permissions = PdfPermissions.All;
                    }
                    else
                    {
                        DiagnosticState.RecordRenderFailure();
                        GalvorixDialog.Alert(this, "GALVORIX", "That file isn't a PDF we can open.", null, "OK");
                        return;
                    }
                    break;

                // Same probe-and-load fallback as NotAPdf, differing only in the message shown
                // when the probe finds no renderable page or the load throws.
                case PdfOpenKind.Damaged:
                    // Last-resort renderability probe (memory only). Some odd but openable files
                    // fail the structured open yet still render — try them before giving up.
                    if (await Task.Run(() => PdfRenderService.ProbeRenderablePageCount(fileBytes)) > 0)
                    {
                        try { _renderer.LoadDecrypted(fileBytes, path); }
                        catch (PdfLoadException)
                        {
                            DiagnosticState.RecordRenderFailure();
                            GalvorixDialog.Alert(this, "GALVORIX", "This PDF appears to be damaged and can't be opened.", null, "OK");
                            return;
                        }
                        _permissions = PdfPermissions.All;
                    }
                    else
                    {
                        DiagnosticState.RecordRenderFailure();
                        GalvorixDialog.Alert(this, "GALVORIX", "This PDF appears to be damaged and can't be opened.", null, "OK");
                        return;
                    }
                    break;

                case PdfOpenKind.PasswordRequired:
                {
                    // The modal-sheet unlock. Cancel (no result) leaves the app on the Empty state, untouched.
                    AnalyticsService.Instance.TrackDocumentPasswordRequired();
                    // The callback returns false for a password that doesn't decrypt and stores
                    // the outcome only on success, so after the sheet closes a non-null unlocked
                    // means a verified password.
                    byte[] encrypted = fileBytes;
                    PdfOpenOutcome? unlocked = null;
                    var unlockView = new PasswordView(pw =>
                    {
                        if (!PdfDecryptor.TryDecrypt(encrypted, pw, out var r))
                            return false;
                        unlocked = r;
                        return true;
                    });
                    bool accepted = await ModalHost.ShowSheetAsync(unlockView, dismissOnBackdrop: true, maxWidth: 440);
                    // Both conditions are needed: the sheet may be dismissed from its backdrop
                    // without a successful unlock having set the outcome.
                    if (!accepted || unlocked is null) return;              // cancelled — stay on the Empty state
                    wasEncrypted = true;
                    AnalyticsService.Instance.TrackDocumentUnlocked();

                    // The decrypted bytes go to a scratch file that the renderer loads; on failure
                    // LoadDecryptedWorkingCopy has already logged and alerted, so this just
                    // returns.
                    if (!LoadDecryptedWorkingCopy(unlocked, path)) return;
                    _permissions = unlocked.Permissions;
                    break;
                }

                case PdfOpenKind.Unencrypted:
                    // View-only documents load straight from ViewOnlyBytes in memory, with no
                    // scratch file; a null buffer is treated as an open failure.
                    if (outcome.IsViewOnly)
                    {
                        byte[]? viewBytes = outcome.ViewOnlyBytes;
                        if (viewBytes is null)
                        {
                            DiagnosticState.RecordRenderFailure();
                            GalvorixDialog.Alert(this, "GALVORIX", "This PDF couldn't be opened.", null, "OK");
                            return;
                        }
                        // Removes any decrypted scratch left by the previous document, because
                        // this route creates no new one to replace it.
                        CleanupDecryptedScratch();
                        try
                        {
                            _renderer.LoadDecrypted(viewBytes, path);
                        }
                        catch (PdfLoadException)
                        {
                            DiagnosticState.RecordRenderFailure();
                            GalvorixDialog.Alert(this, "GALVORIX", "This PDF couldn't be opened.", null, "OK");
                            return;
                        }
                        // _viewOnly later hides form-field and signature reads and disables every
                        // editing control in UpdateToolbarEnabled.
                        _viewOnly = true;
                        _permissions = outcome.Permissions;   // mostly nothing — enforcement below
                    }
                    else if (outcome.IsOwnerRestricted)
                    {
                        // User password "" with an owner password and a stripping permission set: open an unlocked working copy, then record
                        // the RESTRICTIVE grant — never a silent self-promotion to full access.
                        if (outcome.DecryptedBytes is null || !LoadDecryptedWorkingCopy(outcome, path))
                            return;
                        // Marks the open so _originalFilePath points at the user's file rather
                        // than the decrypted scratch copy the renderer holds.
                        ownerRestricted = true;
                        _permissions = outcome.Permissions;
                    }
                    else
                    {
                        CleanupDecryptedScratch();
                        // The plain case loads directly from the user's path; the loader's own
                        // message is shown because it describes the failure.
                        try { _renderer.Load(path); }
                        catch (PdfLoadException ex)
                        {
                            DiagnosticState.RecordRenderFailure();
                            GalvorixDialog.Alert(this, "GALVORIX", ex.Message, null, "OK");
                            return;
                        }
                        _permissions = outcome.Permissions;
                    }
                    break;
            }

            // Reached only when one of the branches above loaded a document; every failure path
            // has already returned.
            DiagnosticState.SetActiveDocument(_renderer.PageCount);

            // For encrypted or owner-restricted opens the renderer's FilePath is the decrypted
            // scratch file, so the user's full path is used instead; synthesized sources get a
            // display path such as Documents\Scan.pdf.
            _originalFilePath = isBackingFile
                ? (wasEncrypted || ownerRestricted)
                      ? System.IO.Path.GetFullPath(path)
                      : _renderer.FilePath!
                : ScratchDisplayPath(displayName);
            // Null for synthesized sources, so nothing treats the recovery copy or import scratch
            // as the user's file.
            _backingFilePath = isBackingFile ? System.IO.Path.GetFullPath(path) : null;
            // A fresh id per open keys the autosave drafts, so drafts from the previous document
            // aren't reused.
            _docId = DraftStore.NewDocId();
            // All edit, history, selection, OCR and search state is cleared before rendering, so
            // overlays never redraw items from the previous document onto the new pages.
            _documentReorganized = false;
            _placements.Clear();
            _annotations.Clear();
            _formEdits.Clear();
            _history.Clear();
            Deselect();
            _ocrPageWords.Clear();
            CloseFind();
            // Cached word extraction belongs to the previous file and is dropped with it.
            PdfWordExtractor.InvalidateAll();
            _cloudDocumentId = null;
            SetActiveTool(AnnotationTool.Browse);
            // The form-fill button only applies when there's at least one supported field; unchanged
            // PDFs (the common case) never see it.
            _documentHasFormFields = !_viewOnly && _renderer.FilePath is not null
                && PdfAnnotationService.ReadFields(_renderer.FilePath).Any(f => f.Kind != FormFieldKind.Unsupported);
            // Read from the renderer's file, which is the decrypted scratch copy for unlocked
            // documents; view-only documents skip both the field read and the signature read.
            _existingSignatureStatus = !_viewOnly && _renderer.FilePath is not null
                ? ReadExistingSignatureStatus(_renderer.FilePath) : null;

            // Each open starts at the first page and 100% zoom, whatever the previous document
            // used.
            _currentPage = 0;
            _zoomPercent = 100;
            ZoomIndicator.Text = "100%";

            EmptyState.Visibility = Visibility.Collapsed;
            // The page count is pluralized, giving "1 page" but "12 pages", and view-only
            // documents get an explanatory suffix.
            StatusText.Text = $"{DocumentDisplayName} · {_renderer.PageCount} page{(_renderer.PageCount == 1 ? "" : "s")}" + (_viewOnly ? " · View only — this protected document can't be edited or shared here" : "");
            // Toolbar state is set before the render await, so controls reflect the new
            // permissions while pages are still loading.
            UpdateToolbarEnabled();
            await RenderAllPagesAsync();
            ResolvePageScrollViewer()?.ScrollToTop();
            UpdatePageIndicator();
            UpdateSaveIndicator();

            // A synthesized document exists nowhere the user chose, so a draft is scheduled
            // immediately rather than waiting for the first edit.
            if (!isBackingFile)
                ScheduleAutosave();

            AnalyticsService.Instance.TrackDocumentOpened(_renderer.PageCount, wasEncrypted, OpenSourceToken(source));
        }

        /// <summary>
        /// Builds a display path only; nothing is written there. A blank name becomes "Scan.pdf",
        /// "Receipt" becomes "Receipt.pdf", and if the Documents folder can't be resolved the bare
        /// file name is returned.
        /// </summary>
        private static string ScratchDisplayPath(string? displayName)
        {
            var name = string.IsNullOrWhiteSpace(displayName) ? "Scan.pdf" : displayName!;
            if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                name += ".pdf";
            string folder;
            try
            {
                folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            catch
            {
                folder = "";
            }
            return string.IsNullOrEmpty(folder) ? name : System.IO.Path.Combine(folder, name);
        }

        /// <summary>
        /// Writes the decrypted bytes to a new scratch file and loads the renderer from them, so
        /// the renderer's FilePath points at that file. Any exception logs, deletes the partial
        /// scratch, alerts and returns false, and callers return without further UI.
        /// </summary>
        private bool LoadDecryptedWorkingCopy(PdfOpenOutcome unlocked, string originalPath)
        {
            // Deletes the previous scratch first so that _decryptedScratchPath never loses track
            // of a file on disk.
            CleanupDecryptedScratch();
            try
            {
                var decryptedPath = AppPaths.NewDecryptedScratchPath(
                    System.IO.Path.GetFileNameWithoutExtension(originalPath));
                File.WriteAllBytes(decryptedPath, unlocked.DecryptedBytes!);
                // Recorded before the load so a load failure's cleanup can still find and delete
                // the file just written.
                _decryptedScratchPath = decryptedPath;
                _renderer.LoadDecrypted(unlocked.DecryptedBytes!, decryptedPath);
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticState.RecordRenderFailure();
                DiagnosticLogBuffer.Shared.Error("persist", "TryUnlockAndLoadDecryptedAsync: decrypted load failed.", ex);
                CleanupDecryptedScratch();
                GalvorixDialog.Alert(this, "GALVORIX", "This PDF couldn't be opened. Please try again.", null, "OK");
                return false;
            }
        }

        private void CleanupDecryptedScratch()
        {
            // Safe to call repeatedly: after one deletion the path is null and later calls return
            // at once.
            if (string.IsNullOrEmpty(_decryptedScratchPath)) return;
            TryDeleteWorkingFile(_decryptedScratchPath);
            _decryptedScratchPath = null;
        }

        // ==================== Rendering ====================

        private async Task RenderAllPagesAsync()
        {
            // Called after zoom changes too, so a window with no document must do nothing here.
            if (!_renderer.IsLoaded) return;

            // Bumping the generation makes every in-flight or queued render from the previous
            // layout drop its result when it completes.
            var generation = ++_renderGeneration;
            // Zoom maps to render DPI linearly: 100% gives 96 DPI and 150% gives 144.
            int dpi = ZoomToDpi(_zoomPercent);
            int count = _renderer.PageCount;

            // Cached bitmaps are discarded wholesale, then one placeholder per page is added with
            // its pixel size at the new DPI, so the list lays out at full height before any pixels
            // exist.
            _renderedLru.Clear();
            _renderInFlight.Clear();
            _pages.Clear();
            for (int i = 0; i < count; i++)
            {
                var (pw, ph) = _renderer.GetPagePixelSize(i, dpi);
                _pages.Add(new PageViewModel { PageIndex = i, DisplayWidth = pw, DisplayHeight = ph });
            }

            // The signature count is appended only when there are placements, for example "· 2
            // signatures".
            StatusText.Text = $"{DocumentDisplayName} · {count} page{(count == 1 ? "" : "s")}" + (_placements.Count > 0 ? $" · {_placements.Count} signature{(_placements.Count == 1 ? "" : "s")}" : "");

            // Deferred to Loaded priority so the page skeletons are laid out before the
            // visible window is measured and rendered.
            await Dispatcher.BeginInvoke(
                new System.Action(() => RenderVisibleWindow(generation)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RenderVisibleWindow(int generation)
        {
            // A stale generation means a newer RenderAllPagesAsync has rebuilt _pages, so this
            // deferred call must not render into the new list.
            if (!_renderer.IsLoaded || generation != _renderGeneration)
                return;

            var (first, last) = VisiblePageRange();
            if (first < 0) return;

            // Two pages of margin on each side, clamped to the list: visible pages 5–6 of 20
            // render 3–8, and visible page 0 renders 0–2.
            first = Math.Max(0, first - 2);
            last = Math.Min(_pages.Count - 1, last + 2);

            for (int i = first; i <= last; i++)
                EnsurePageRendered(i, generation);

            // Trimming runs after the window is queued, with the window itself exempt from
            // eviction.
            TrimRenderedLru(first, last);
        }

        private void EnsurePageRendered(int pageIndex, int generation)
        {
            if (pageIndex < 0 || pageIndex >= _pages.Count) return;
            // An already-rendered page is only moved to the front of the LRU list, so scrolling
            // back over it costs no render.
            if (_pages[pageIndex].Image is not null)
            {
                TouchRenderedLru(pageIndex);
                return;
            }
            // Add returns false when the index is already present, which stops duplicate renders
            // of one page while scroll events fire repeatedly.
            if (!_renderInFlight.Add(pageIndex))
                return; // already rendering

            int dpi = ZoomToDpi(_zoomPercent);
            // Fire-and-forget: the task catches its own render exceptions, and the generation
            // captured now decides whether its result is kept.
            _ = RenderPageOnDemandAsync(pageIndex, dpi, 1.0, generation);
        }

        /// <summary>
        /// The bitmap is produced on a thread-pool thread, and the display size becomes pixel size
        /// times dipScale; callers in this file pass 1.0.
        /// </summary>
        private async Task RenderPageOnDemandAsync(int pageIndex, int dpi, double dipScale, int generation)
        {
            BitmapSource? bmp = null;
            try
            {
                bmp = await Task.Run(() => _renderer.RenderPage(pageIndex, dpi));
            }
            catch (Exception ex)
            {
                DiagnosticState.RecordRenderFailure();
                DiagnosticLogBuffer.Shared.Warn("render", $"RenderPageOnDemandAsync: page {pageIndex} render failed.", ex);
                // Page skeleton remains.
            }
            finally
            {
                // Cleared in finally, so a failed render doesn't block a retry the next time the
                // page comes into view.
                _renderInFlight.Remove(pageIndex);
            }

            // After the await the layout may have changed: a new generation or a shorter page list
            // means the bitmap belongs to a discarded layout and is dropped.
            if (generation != _renderGeneration || pageIndex >= _pages.Count) return;
            if (bmp is null) return;

            var vm = _pages[pageIndex];
            vm.Image = bmp;
            vm.DisplayWidth = bmp.PixelWidth * dipScale;
            vm.DisplayHeight = bmp.PixelHeight * dipScale;
            TouchRenderedLru(pageIndex);

            // Overlay positions depend on the page's displayed size, so markers, search highlights
            // and OCR selection are redrawn once real pixels arrive.
            RedrawAllMarkers(0);
            if (_isFindOpen) RedrawSearchHighlights(0);
            if (_ocrPageWords.Count > 0) RedrawOcrSelectionOverlay(0);
        }

        private void TouchRenderedLru(int pageIndex)
        {
            // The most recently used page sits at the head. Find is a linear scan, so an index
            // appears at most once in the list.
            var node = _renderedLru.Find(pageIndex);
            if (node is not null)
                _renderedLru.Remove(node);
            _renderedLru.AddFirst(pageIndex);
        }

        /// <summary>Evicts the least-recently-used rendered pages (skipping the visible
        /// window) so memory stays bounded on arbitrarily long, continuously-scanned docs.</summary>
        private void TrimRenderedLru(int keepFirst, int keepLast)
        {
            // Each pass walks from the tail, the least recent end, toward the head and evicts the
            // first page outside [keepFirst, keepLast]. For example, with keep window 10–14, a
            // tail of 12 then 3 evicts 3 and keeps 12.
            while (_renderedLru.Count > MaxRenderedPages)
            {
                var node = _renderedLru.Last;
                bool evicted = false;
                while (node is not null)
                {
                    int p = node.Value;
                    var prev = node.Previous;
                    if (p < keepFirst || p > keepLast)
                    {
                        // Only an in-range index has its image cleared and its node removed; the
                        // page keeps its placeholder size, so layout doesn't jump.
                        if (p >= 0 && p < _pages.Count)
                        {
                            _pages[p].Image = null;
                            _renderedLru.Remove(node);
                            evicted = true;
                            break;
                        }
                    }
                    node = prev;
                }
                // Stops when every remaining candidate is inside the keep window or out of range;
                // otherwise the outer loop would never end.
                if (!evicted) break; // every rendered page is inside the visible window
            }
        }

        /// <summary>Returns (firstIndex, lastIndex) of pages intersecting the ScrollViewer
        /// viewport, or (-1, -1) if not yet measurable. Pure layout geometry — no rendering.</summary>
        private (int, int) VisiblePageRange()
        {
            var sv = ResolvePageScrollViewer();
            // (-1, -1) tells RenderVisibleWindow to skip rendering until the list has a
            // ScrollViewer and pages.
            if (sv is null || _pages.Count == 0) return (-1, -1);

            double top = 0;
            // Before the viewport is measured its height is 0, so the window's height stands in as
            // the visible extent.
            double bottom = sv.ViewportHeight > 0 ? sv.ViewportHeight : ActualHeight;

            int first = -1, last = -1;
            for (int i = 0; i < _pages.Count; i++)
            {
                // Virtualized items without a realized container are skipped; only realized,
                // visible containers can be measured.
                if (PagesList.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container || !container.IsVisible)
                    continue;

                double y;
                double h;
                try
                {
                    // TransformToAncestor throws when the container isn't currently under the
                    // ScrollViewer, for example during recycling, and that item is then skipped.
                    var transform = container.TransformToAncestor(sv);
                    var pos = transform.Transform(new Point(0, 0));
                    y = pos.Y;
                    h = container.ActualHeight;
                }
                catch
                {
                    continue;
                }
                // Any overlap counts as visible: with an 800-pixel viewport, a 1000-pixel page at
                // y = -900 ends at 100 and is included.
                if (y + h < top || y > bottom)
                    continue;

                if (first < 0) first = i;
                last = i;
            }

            // No realized container overlapped the viewport, so the current page stands in as a
            // one-page window.
            if (first < 0)
            {
                // Nothing measurable yet (still loading) — fall back to the current page so the
                // visible window still renders something rather than nothing.
                first = Math.Max(0, _currentPage);
                last = first;
            }
            return (first, last);
        }

        private ScrollViewer? ResolvePageScrollViewer()
        {
            // Only a found viewer is cached; a null result is looked up again on the next call,
            // since the template may not have been applied yet.
            if (_pageScrollViewer is not null) return _pageScrollViewer;
            _pageScrollViewer = FindDescendant<ScrollViewer>(PagesList);
            return _pageScrollViewer;
        }

        private void PagesList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The current page is updated before rendering so the indicator matches the scroll
            // position; the current generation is passed because scrolling doesn't invalidate the
            // layout.
            UpdateCurrentPageFromScroll();
            RenderVisibleWindow(_renderGeneration);
        }

        private void PageContainer_Loaded(object sender, RoutedEventArgs e)
        {
            // A page container was realized in the virtualized list (freshly or recycled back in):
            // render it if it has no pixels yet and redraw the overlay layers, which have no item
            // binding of their own.
            if (sender is not FrameworkElement fe)
                return;
            // The page index comes from the page grid's Tag; a container without one is ignored.
            var pageGrid = FindPageGrid(fe);
            if (pageGrid?.Tag is not int pageIndex)
                return;
            // Recycled containers come back here, which re-renders pages whose bitmaps the LRU
            // evicted.
            EnsurePageRendered(pageIndex, _renderGeneration);
            RedrawAllMarkers(0);
            if (_isFindOpen) RedrawSearchHighlights(0);
            if (_ocrPageWords.Count > 0) RedrawOcrSelectionOverlay(0);
        }

        /// <summary>
        /// Rounded to the nearest integer DPI: 125% gives 120, and 33% gives 31.68, which becomes
        /// 32.
        /// </summary>
        private static int ZoomToDpi(int zoomPercent) => (int)Math.Round(96.0 * zoomPercent / 100.0);

        // ==================== Toolbar state ====================

        private void UpdateToolbarEnabled()
        {
            bool loaded = _renderer.IsLoaded;
            // Page-step buttons need more than one page, so a one-page document leaves Prev and
            // Next disabled.
            bool multiPage = loaded && _renderer.PageCount > 1;
            PrevPageButton.IsEnabled = multiPage;
            NextPageButton.IsEnabled = multiPage;
            ZoomInButton.IsEnabled = loaded;
            ZoomOutButton.IsEnabled = loaded;
            FitWidthButton.IsEnabled = loaded;
            PrintButton.IsEnabled = loaded;
            CloseDocumentButton.Visibility = loaded ? Visibility.Visible : Visibility.Collapsed;
            CloseDocumentDivider.Visibility = CloseDocumentButton.Visibility;

            // Permissions are enforced at the UI layer — editing controls are gated on the
            // document's permissions.
            bool editable = loaded && !_viewOnly;
            // Signing is allowed when either the annotate or the modify permission is granted;
            // every editing control also requires a loaded, non-view-only document.
            bool canSign = editable && (_permissions.CanAnnotate || _permissions.CanModify);
            bool canAnnotate = editable && _permissions.CanAnnotate;
            bool canReorganize = editable && _permissions.CanOrganizePages;
            // The fill button only appears for a document that actually has the kinds of field we
            // support — never on an ordinary unchanged PDF.
            bool canFillForm = editable && _documentHasFormFields && _permissions.CanFillForms;
            SignButton.IsEnabled = canSign;
            SignTrackpadButton.IsEnabled = canSign;
            SendForSignatureButton.IsEnabled = canSign;
            AnnotationStrip.IsEnabled = canAnnotate;
            // Undo and Redo need both the annotate permission and history in the matching
            // direction.
            UndoButton.IsEnabled = canAnnotate && _history.CanUndo;
            RedoButton.IsEnabled = canAnnotate && _history.CanRedo;
            OrganizePagesButton.IsEnabled = canReorganize;
            FillFormButton.IsEnabled = canFillForm;
            // An existing signature stays viewable even when the permissions gate blocks
            // editing — verification is about what's ALREADY there.
            ViewCertificateButton.Visibility = _existingSignatureStatus is not null ? Visibility.Visible : Visibility.Collapsed;
            ViewCertificateButton.IsEnabled = _existingSignatureStatus is not null;
            FindButton.IsEnabled = loaded;
            // Save needs actual pending changes, while Save As and Save Flattened need only an
            // editable document.
            SaveButton.IsEnabled = editable && HasUnsavedChanges;
            SaveAsButton.IsEnabled = editable;
            SaveFlattenedButton.IsEnabled = editable;
            // OCR also depends on OcrService being available on this machine.
            MakeSearchableButton.IsEnabled = editable && OcrService.IsAvailable;

            AnnotationStrip.ToolTip = canAnnotate ? null : "This document doesn't allow annotations.";
            OrganizePagesButton.ToolTip = canReorganize ? null : "This document doesn't allow page editing.";
            // No tooltip when there's no document or no supported field, because the button isn't
            // meant to apply then; the explanation appears only when fields exist but permissions
            // block filling.
            FillFormButton.ToolTip = !loaded || !_documentHasFormFields ? null
                : !_permissions.CanFillForms ? "This document doesn't allow form filling." : null;
        }

        // ==================== Edit change-tracking + snapshot history ====================

        private bool HasUnsavedEdits => _placements.Count > 0 || _annotations.Count > 0 || _formEdits.Count > 0;

        // A real operation that still needs the save path — applying an edit OR page
        // reorganization. Undo-reversibility is its own concern, deliberately separate
        // from "does this require a save".
        private bool HasSaveableState => HasUnsavedEdits || _documentReorganized;

        /// <summary>
        /// The three lists are copied, so later edits to the live lists don't change the snapshot;
        /// the items themselves are not cloned here.
        /// </summary>
        private EditSnapshot CaptureSnapshot() => new(
            new List<PdfAnnotationItem>(_annotations),
            new List<StampPlacement>(_placements),
            new List<FormFieldEdit>(_formEdits));

        private void RecordUndoState() => _history.Record(CaptureSnapshot());

        /// <summary>
        /// The live lists are refilled in place rather than replaced, so other code holding
        /// references to them sees the restored contents.
        /// </summary>
        private void ApplySnapshot(EditSnapshot snapshot)
        {
            _annotations.Clear();
            _annotations.AddRange(snapshot.Annotations);

            _placements.Clear();
            _placements.AddRange(snapshot.Placements);

            _formEdits.Clear();
            _formEdits.AddRange(snapshot.FormEdits);

            // Undo/redo can bring back or remove the item being configured — don't leave a
            // settings panel / selection dangling onto something that no longer exists.
            bool stampStillThere = _selTarget == SelTarget.Stamp
                && _selectedStamp is not null && _placements.Contains(_selectedStamp);
            bool noteStillThere = _selTarget == SelTarget.Note
                && _selectedNote is not null && _annotations.Contains(_selectedNote);
            // Deselect runs only when the selected stamp or note is missing from the restored
            // lists; any other selection target is left alone.
            if ((_selTarget == SelTarget.Stamp && !stampStillThere)
                || (_selTarget == SelTarget.Note && !noteStillThere))
            {
                Deselect();
            }

            // Overlays, toolbar and save indicator are refreshed because undo can change both what
            // is drawn and whether a save is pending.
            RedrawAllMarkers(0);
            UpdateToolbarEnabled();
            UpdateSaveIndicator();
            SyncAutosaveAfterHistoryChange();
        }

        /// <summary>
        /// After undo or redo, a document that still has unsaved changes gets a new autosave; one
        /// that is back to a clean state has its pending debounce stopped and its draft deleted.
        /// </summary>
        private void SyncAutosaveAfterHistoryChange()
        {
            if (_suppressAutosave || !_renderer.IsLoaded) return;
            if (HasUnsavedChanges)
            {
                ScheduleAutosave();
                return;
            }
            _autosaveDebounce?.Stop();
            if (_docId is not null) _draftStore.DeleteDraft(_docId);
        }

        private void Undo()
        {
            // Blocked during a save or OCR run. The current state is handed to the history so the
            // step can be reversed, and a null snapshot means there's nothing to undo.
            if (_saving || _ocrInFlight) return;
            var snapshot = _history.Undo(CaptureSnapshot());
            if (snapshot is not null) ApplySnapshot(snapshot);
        }

        private void Redo()
        {
            // Same guards as Undo; the current state is passed so the history can offer it back to
            // Undo.
            if (_saving || _ocrInFlight) return;
            var snapshot = _history.Redo(CaptureSnapshot());
            if (snapshot is not null) ApplySnapshot(snapshot);
        }

        private void Undo_Click(object sender, RoutedEventArgs e) => Undo();
        private void Redo_Click(object sender, RoutedEventArgs e) => Redo();

        // ==================== Zoom / pages ====================

        private async void ZoomIn_Click(object sender, RoutedEventArgs e) => await ApplyZoomAsync(NextZoom(zoomIn: true));
        private async void ZoomOut_Click(object sender, RoutedEventArgs e) => await ApplyZoomAsync(NextZoom(zoomIn: false));

        private int NextZoom(bool zoomIn)
        {
            // Picks the next stop above or below the current zoom and clamps at the ends. If the
            // stops were 50, 75, 100 and 150, zooming in from 100 gives 150 and out gives 75, and
            // a current value of 110 gives 150 or 100.
            if (zoomIn) return ZoomStops.FirstOrDefault(z => z > _zoomPercent, ZoomStops[^1]);
            return ZoomStops.LastOrDefault(z => z < _zoomPercent, ZoomStops[0]);
        }

        private async Task ApplyZoomAsync(int newZoom)
        {
            // At an end stop NextZoom returns the current value, so the click does nothing and
            // skips a full re-render.
            if (newZoom == _zoomPercent || !_renderer.IsLoaded) return;
            // Placement mode is cancelled because a pending placement would be positioned for the
            // old page size.
            CancelPlacementMode();
            _zoomPercent = newZoom;
            ZoomIndicator.Text = $"{_zoomPercent}%";
            await RenderAllPagesAsync();
        }

        private void PrevPage_Click(object sender, RoutedEventArgs e) => ScrollToPage(_currentPage - 1);
        private void NextPage_Click(object sender, RoutedEventArgs e) => ScrollToPage(_currentPage + 1);

        private void ScrollToPage(int pageIndex)
        {
            if (!_renderer.IsLoaded) return;
            // Clamping makes Prev on the first page and Next on the last page stay put rather than
            // step outside the list.
            pageIndex = Math.Clamp(pageIndex, 0, _pages.Count - 1);
            if (pageIndex < _pages.Count) PagesList.ScrollIntoView(_pages[pageIndex]);
            _currentPage = pageIndex;
            UpdatePageIndicator();
            // ScrollIntoView may not raise ScrollChanged when the page is already in view, so the
            // window is rendered directly as well.
            RenderVisibleWindow(_renderGeneration);
        }

        /// <summary>
        /// The current page is the realized container whose top edge is closest to the viewport
        /// top, measured by absolute offset, so a page just above the top can still win.
        /// </summary>
        private void UpdateCurrentPageFromScroll()
        {
            if (!_renderer.IsLoaded || _pages.Count == 0) return;
            var sv = ResolvePageScrollViewer();
            if (sv is null) return;
            double best = double.MaxValue;
            int bestIndex = _currentPage;
            for (int i = 0; i < _pages.Count; i++)
            {
                if (PagesList.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container || !container.IsVisible) continue;
                try
                {
                    var transform = container.TransformToAncestor(sv);
                    var pos = transform.Transform(new Point(0, 0));
                    double dist = Math.Abs(pos.Y);
                    if (dist < best) { best = dist; bestIndex = i; }
                }
                catch { }
            }
            // The indicator is touched only when the page actually changes, because this runs on
            // every scroll event.
            if (bestIndex != _currentPage)
            {
                _currentPage = bestIndex;
                UpdatePageIndicator();
            }
        }

        private void UpdatePageIndicator()
        {
            StatusPageLabel.Visibility = _renderer.IsLoaded ? Visibility.Visible : Visibility.Collapsed;
            StatusPageLabel.Text = _renderer.IsLoaded ? $"Page {_currentPage + 1} of {_renderer.PageCount}" : "";
            // Indices are zero-based internally, so index 0 of 12 shows "1 / 12".
            PageIndicator.Text = _renderer.IsLoaded ? $"{_currentPage + 1} / {_renderer.PageCount}" : "—";
        }

        /// <summary>
        /// Prefers _originalFilePath, so an unlocked document shows the user's file name rather
        /// than the decrypted scratch copy's name.
        /// </summary>
        private string DocumentDisplayName => System.IO.Path.GetFileName(_originalFilePath ?? _renderer.FilePath ?? "");

        private async void ViewCertificate_Click(object sender, RoutedEventArgs e)
        {
            // The button is visible only when a status exists, but this guard keeps a stray click
            // harmless.
            if (_existingSignatureStatus is null) return;
            await ModalHost.ShowSheetAsync(new CertificateInfoView(_existingSignatureStatus), dismissOnBackdrop: true, maxWidth: 480);
        }

        /// <summary>
        /// Best-effort read of the status of the first signature field found on disk, for the toolbar
        /// View-certificate affordance. Any failure (unreadable file, encrypted document, malformed
        /// dictionary) yields null — the affordance is optional, never an open failure.
        /// </summary>
        private static SignSessionStatus? ReadExistingSignatureStatus(string path)
        {
            try
            {
                // Opened in import mode only to read the AcroForm; the using disposes the document
                // before returning.
                using var source = PdfReader.Open(path, PdfDocumentOpenMode.Import);
                var acroForm = source.AcroForm;
                // A document without an AcroForm or without a /Fields array has no signature to
                // show.
                var fields = acroForm?.Elements.GetArray("/Fields");
                if (fields is null) return null;
                for (int i = 0; i < fields.Elements.Count; i++)
                {
                    // Each entry is resolved to a dictionary first; entries that don't resolve are
                    // skipped.
                    var widget = ResolvePdfDictionary(fields.Elements[i]);
                    if (widget is null) continue;
                    // Fields are scanned in array order and the first one yielding a status is
                    // returned, so at most one signature is shown.
                    var status = ReadSignatureStatus(widget, 0);
                    if (status is not null) return status;
                }
            }
            catch
            {
                // Unreadable / unparseable document — no affordance. Never surface an error for
                // something this optional; the document still opens normally.
            }
            // Reached when no field produced a status or when reading threw; either way the
            // document opens without the certificate button.
            return null;
        }
    }
}
