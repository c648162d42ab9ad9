/*
 * Handles page reorganisation (move, delete, split, inserting scanned pages) and picture insertion
 * for the PDF viewer view model. Move, delete and scanned-page insertion all go through
 * ApplyPageOperationAsync. It commits any live edit, asks for confirmation when a signature is
 * involved, and runs the given byte-level operation on a working copy. It then updates the page
 * identity list through a callback and reloads the result as the current document. An epoch
 * captured before the operation makes a result be dropped if the document changed while it ran.
 * Split writes the trailing pages to a new file and leaves the open document as it is. The picture
 * methods decode images on a worker thread and pass whatever decoded to PlacePictures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pages;
using Galvorix.Core.Pictures;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, GALVORIX.Teams.ITeamDocumentSource
{
    private async Task MoveCurrentPageAsync(bool up)
    {
        var from = _pageIndex;
        // PageActions.Destination gives no int when the move isn't possible, so nothing happens.
        // The status uses 1-based numbers: moving from index 2 upward reads "Moved page 3 up."
        if (PageActions.Destination(up ? PageAction.MoveUp : PageAction.MoveDown, from, PageCount) is not int to) return;
        await MovePageAsync(from, to, "button", $"Moved page {from + 1} {(up ? "up" : "down")}.").ConfigureAwait(true);
    }

    private async Task MovePageAsync(int from, int to, string method, string status)
    {
        var applied = await ApplyPageOperationAsync(
            async working => await _pages.MovePageAsync(working, from, to, CancellationToken.None).ConfigureAwait(true),
            to, "pages_reorganized", status, MoveMap(from, to),
            () =>
            {
                // The identity list mirrors page order one entry per page. This callback runs
                // before the new bytes are loaded. If the list already disagrees with PageCount,
                // or an index falls outside it, the reorder can't be mirrored, so the list is
                // rebuilt instead.
                if (_pageIds.Count != PageCount || from >= _pageIds.Count || to >= _pageIds.Count)
                {
                    ResetPageIds();
                    return;
                }
                // The entry is removed first and then inserted, so `to` indexes the list after
                // removal. For example, [A,B,C] moving 0 to 2 becomes [B,C] and then [B,C,A].
                var id = _pageIds[from];
                _pageIds.RemoveAt(from);
                _pageIds.Insert(to, id);
            }).ConfigureAwait(true);
        // Analytics are only recorded when the operation was actually applied, not on a guard
        // exit, a cancelled confirmation or a failure.
        if (applied)
            _analytics?.Track("page_moved", Props([("method", (object)method)]));
    }

    private async Task DeleteCurrentPageAsync()
    {
        var index = _pageIndex;
        // CurrentAfterDelete returns null when the page can't be deleted. Otherwise it gives the
        // page to show once the deletion is done.
        if (PageActions.CurrentAfterDelete(index, PageCount) is not int currentAfter) return;
        var applied = await ApplyPageOperationAsync(
            working => _pages.DeletePageAsync(working, index, CancellationToken.None),
            currentAfter, "pages_reorganized", $"Deleted page {index + 1}.", DeleteMap(index),
            () =>
            {
                // The same consistency check as for moves: a mismatched or too-short identity list
                // is rebuilt rather than trimmed.
                if (_pageIds.Count != PageCount || index >= _pageIds.Count)
                {
                    ResetPageIds();
                    return;
                }
                _pageIds.RemoveAt(index);
            }).ConfigureAwait(true);
        if (applied)
            _analytics?.Track("page_deleted", null);
    }

    private async Task SplitAtCurrentPageAsync()
    {
        var index = _pageIndex;
        // Needs a page index of at least 1, so at least one page stays before the split point. A
        // save-file provider must also exist to ask for the target path.
        if (!HasDocument || index <= 0 || SaveFileProvider == null) return;
        CommitLiveEdit();
        var bytes = _renderer.CurrentBytes;
        if (bytes == null) return;
        IsBusy = true;
        try
        {
            // The overlays, form edits and placed texts are flattened into the bytes first, so the
            // split file contains what the user currently sees.
            var flattened = await _signer.FlattenAsync(bytes, _overlays, _formEdits, PlacedTextsForWriter, false, CancellationToken.None).ConfigureAwait(true);
            // Only the tail from `index` onward is produced and written out. The open document
            // keeps all its pages.
            var tail = await _pages.SplitFromAsync(flattened, index, CancellationToken.None).ConfigureAwait(true);
            if (tail == null)
            {
                StatusText = "There's nothing to split here.";
                return;
            }
            // Falls back from the file path to the document name, then to "document". For example,
            // a path ending in report.pdf with index 2 of 5 pages suggests "report (pages
            // 3-5).pdf".
            var baseName = _currentPath == null
                ? (string.IsNullOrEmpty(DocumentName) ? "document" : Path.GetFileNameWithoutExtension(DocumentName))
                : Path.GetFileNameWithoutExtension(_currentPath);
            var path = await SaveFileProvider($"{baseName} (pages {index + 1}-{PageCount}).pdf").ConfigureAwait(true);
            if (string.IsNullOrEmpty(path))
            {
                StatusText = "Split cancelled.";
                return;
            }
            await File.WriteAllBytesAsync(path, tail).ConfigureAwait(true);
            // This is the number of pages written. With 5 pages split at index 2, three pages go
            // to the new file.
            var pages = PageCount - index;
            _analytics?.Track("pages_split", Props([("piece_count", (object)1)]));
            _analytics?.Track("document_split", Props([("pages", (object)pages)]));
            StatusText = $"Saved {pages} page{(pages == 1 ? "" : "s")} to a new PDF.";
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document",
                "sidebar_split_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
            StatusText = "Couldn't split the document.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns true only when the new bytes were loaded and the view refreshed. Each early exit and
    /// each failure returns false, and the open document stays as it was.
    /// </summary>
    private async Task<bool> ApplyPageOperationAsync(
        Func<byte[], Task<byte[]?>> operation,
        int currentAfter,
        string analyticsEvent,
        string status,
        Func<int, int?>? pageMap = null,
        Action? followIdentities = null,
        (string, object)[]? analyticsProps = null)
    {
        // IsBusy stops a second page operation from starting while one is still running.
        if (!HasDocument || IsBusy) return false;
        CommitLiveEdit();
        var sourceBytes = _renderer.CurrentBytes;
        if (sourceBytes == null) return false;
        // If the user declines the signature-related confirmation, the operation stops before any
        // bytes are changed.
        if (!await ConfirmSignaturePreservingSaveAsync(sourceBytes).ConfigureAwait(true)) return false;

        var applied = false;
        // BumpDocumentEpoch is called after success, so the epoch moves whenever the document is
        // replaced. Comparing against this captured value shows whether that happened during the
        // awaits.
        var epoch = _documentEpoch;
        SessionTrail.Mark("pages", $"{analyticsEvent} start page={_pageIndex} pages={PageCount} ids={_pageIds.Count}");
        IsBusy = true;
        StatusText = "Updating pages…";
        try
        {
            // The operation works on the bytes this returns, not on the raw renderer bytes.
            // Whether a page map was supplied is passed along with them.
            var working = await PageOperationBytesAsync(sourceBytes, pageMap != null).ConfigureAwait(true);
            var result = await operation(working).ConfigureAwait(true);
            // The document was swapped while the operation ran, so the result belongs to an older
            // document and is discarded.
            if (_documentEpoch != epoch) return false;
            if (result == null || result.Length == 0)
            {
                StatusText = "Couldn't update the pages. Please try again.";
                return false;
            }
            // Identities are updated before the new bytes load. Without a callback, every page
            // gets a fresh identity.
            if (followIdentities != null) followIdentities();
            else ResetPageIds();

            // Stamp ids are only collected when a page map exists. The map lets overlays follow
            // their pages, so existing stamps can be carried over into the reloaded document.
            var stampIds = pageMap == null ? new List<string>() : _overlays.All.Select(o => o.StampId).ToList();
            var adoptedStamps = await LoadWorkingBytesAsync(result, stampIds).ConfigureAwait(true);
            await ReadPlacedTextFromWorkingBytesAsync(false, false).ConfigureAwait(true);
            await AfterPageOperationAsync(pageMap).ConfigureAwait(true);
            JoinAdoptedStamps(adoptedStamps);
            // Form edits, find state, search, the word layer, form fields and signature detection
            // all come from the old bytes, so they are cleared or rebuilt from the new ones.
            ClearFormEdits();
            CloseFind();
            _search.Open(_renderer.CurrentBytes);
            OpenWordLayer(_renderer.CurrentBytes);
            DetectFormFields();
            DetectDigitalSignature();
            _pagesDirty = true;
            OnDirtyChanged();
            OnPropertyChanged(nameof(HasDocument));
            // The requested page is kept within the new page range. For example, currentAfter 5
            // with 3 pages gives index 2, and an empty document gives 0.
            PageIndex = Math.Clamp(currentAfter, 0, Math.Max(0, PageCount - 1));
            OnPropertyChanged(nameof(PageLabel));
            await RenderCurrentAsync(_renderScale).ConfigureAwait(true);
            RaiseCommandStates();
            BumpDocumentEpoch();
            SessionTrail.Mark("pages", $"{analyticsEvent} applied page={_pageIndex} pages={PageCount} ids={_pageIds.Count} epoch={_documentEpoch}");
            // page_count is always appended after any caller-supplied properties, and it holds the
            // count after the change.
            _analytics?.Track(analyticsEvent,
                Props((analyticsProps ?? Array.Empty<(string, object)>()).Append(("page_count", (object)PageCount)).ToArray()));
            StatusText = status + " Save to keep the changes.";
            applied = true;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("document",
                "page_operation_failed exception=" + ex.GetType().FullName + " message=" + LogRedaction.Redact(ex.Message), ex);
            StatusText = "Couldn't update the pages. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
        // This is raised even after a failure, so views bound to the page index resync with its
        // actual value.
        OnPropertyChanged(nameof(PageIndex));
        return applied;
    }

    public async Task<byte[]?> RenderThumbnailPageAsync(int pageIndex, int pixelWidth)
    {
        // Returns null for an out-of-range page, a missing document or a failed render. Callers
        // get no exception.
        if (!HasDocument || pageIndex < 0 || pageIndex >= PageCount) return null;
        var (pageWidth, _) = PageSizePoints(pageIndex);
        // The negated comparison also rejects a NaN width, not just zero or negative widths.
        if (!(pageWidth > 0)) return null;
        try
        {
            // The scale turns the target pixel width into pixels per point. For example, 200
            // pixels on a 612-point-wide page gives about 0.327.
            return await _renderer.RenderPageAsync(pageIndex, pixelWidth / pageWidth, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("render", $"render_thumbnail_failed page={pageIndex} exception={ex.GetType().FullName}", ex);
            return null;
        }
    }

    internal Task RunPageActionForTestsAsync(PageAction action) => RunPageActionAsync(action, "menu");

    public IReadOnlyList<PageImportItem> PageImportItems(int index)
    {
        // The context is the current page-action context retargeted to the given index. A missing
        // target index defaults to 0.
        var context = PageActionContext with { CurrentIndex = index };
        var page = context.TargetIndex.GetValueOrDefault();
        var enabled = PageImport.UnavailableReason(context) == null;
        // Yields two items in the fixed order insert (false) then replace (true). Both share one
        // enabled flag, taken from whether PageImport gives an unavailable reason.
        return new[] { false, true }
            .Select(replace => new PageImportItem(replace, PageImport.Title(replace), PageImport.Help(page, replace, context), enabled))
            .ToArray();
    }

    public IReadOnlyList<PageMenuItem> PageMenuItems(int index)
    {
        var context = PageActionContext with { CurrentIndex = index };
        // The menu order is insert blank, the two phone-import items, then delete.
        var items = new List<PageMenuItem>
        {
            new PageMenuItem(PageMenuCommand.InsertBlank,
                PageActions.MenuTitle(PageAction.InsertBlank),
                PageActions.Help(PageAction.InsertBlank, context),
                PageActions.IsAvailable(PageAction.InsertBlank, context)),
        };
        // Each import item's Replace flag picks the phone command, and its title, tooltip and
        // enabled state carry over.
        foreach (var item in PageImportItems(index))
            items.Add(new PageMenuItem(item.Replace ? PageMenuCommand.ReplaceFromPhone : PageMenuCommand.InsertFromPhone,
                item.Title, item.Tooltip, item.Enabled));
        items.Add(new PageMenuItem(PageMenuCommand.Delete, ThumbnailDeleteTitle,
            PageActions.Help(PageAction.Delete, context),
            PageActions.IsAvailable(PageAction.Delete, context)));
        return items;
    }

    /// <summary>
    /// Keeps only the items whose AddsPages flag is set.
    /// </summary>
    public IReadOnlyList<PageMenuItem> BlankSpaceMenuItems(int index) =>
        PageMenuItems(index).Where(i => i.AddsPages).ToArray();

    public Task RunPageMenuItemAsync(int index, PageMenuCommand command)
    {
        if (!HasDocument || index < 0 || index >= PageCount) return Task.CompletedTask;
        // The page is selected first because the insert-blank and delete actions work on the
        // current page.
        GoToPage(index);
        return command switch
        {
            PageMenuCommand.InsertBlank => RunPageActionAsync(PageAction.InsertBlank, "sidebar"),
            PageMenuCommand.InsertFromPhone => InsertPagesFromPhoneAsync(index, false),
            PageMenuCommand.ReplaceFromPhone => InsertPagesFromPhoneAsync(index, true),
            PageMenuCommand.Delete => RunPageActionAsync(PageAction.Delete, "menu"),
            _ => Task.CompletedTask,
        };
    }

    public Task InsertPagesFromPhoneAsync(int index, bool replace)
    {
        if (!CanInsertPages || index < 0 || index >= PageCount) return Task.CompletedTask;
        return ScanFromPhoneAsync(SignedInScanClient(), (index, replace));
    }

    private async Task InsertScannedPagesAsync(byte[] pdf, int index, bool replace, string? docId)
    {
        // The scan finishes asynchronously. If the document was closed or replaced in the meantime
        // (its doc id no longer matches), the pages are not added and a notice says so.
        if (!HasDocument || docId == null || !string.Equals(docId, _docId, StringComparison.Ordinal))
        {
            Notice = "The document was closed, so the scanned pages weren't added.";
            return;
        }
        // A background text read only starts when the insert succeeded and the open document
        // itself came from a phone scan or a photo import.
        if (await InsertPagesAsync(pdf, index, replace, "scan_phone").ConfigureAwait(true)
            && _openSource is "scan_phone" or "photos_import")
            StartBackgroundTextRead("scan_phone", false);
    }

    internal async Task<bool> InsertPagesAsync(byte[] pdf, int index, bool replace, string source)
    {
        // Rejects empty input and out-of-range targets before any work. The target page must exist
        // because new pages go directly after it.
        if (!CanInsertPages || pdf == null || pdf.Length == 0 || index < 0 || index >= PageCount) return false;
        // The count runs on a worker thread. PageCountForTests replaces the real reader when it is
        // set.
        var added = await Task.Run(() => (PageCountForTests ?? ReadablePageCount)(pdf)).ConfigureAwait(true);
        // An unreadable PDF also counts as 0 pages, so it ends here rather than in the page
        // operation.
        if (added == 0)
        {
            StatusText = "The scan had no pages to add.";
            return false;
        }
        return await ApplyPageOperationAsync(
            async working =>
            {
                var inserted = await Task.Run(() =>
                {
                    // The working bytes are opened for modification from a non-writable stream,
                    // and the modified document is saved to a fresh stream.
                    using var document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(working, false), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
                    // The scan is inserted after the target page, at index + 1. If the number of
                    // inserted pages differs from the count read earlier, null is returned and the
                    // whole operation is reported as failed.
                    if (PdfMerge.InsertAt(document, index + 1, [(ScanDocumentName(DateTime.Now), pdf)], null, index).InsertedPages != added)
                        return null;
                    using var output = new MemoryStream();
                    document.Save(output, false);
                    return output.ToArray();
                }).ConfigureAwait(true);
                // For a replace, the original page at `index` is deleted after inserting. For
                // example, index 2 with 3 added pages puts them at 3 to 5, and after the deletion
                // they occupy 2 to 4.
                if (inserted == null || !replace) return inserted;
                return await _pages.DeletePageAsync(inserted, index, CancellationToken.None).ConfigureAwait(true);
            },
            PageImport.CurrentAfter(index, replace),
            "scan_pages_inserted",
            PageImport.InsertedStatus(index, added, replace),
            PageImport.PageMap(index, added, replace),
            () =>
            {
                EnsurePageIds();
                if (_pageIds.Count != PageCount || index >= _pageIds.Count)
                {
                    ResetPageIds();
                    return;
                }
                // The identity list is mirrored the same way: a new identity goes in for each
                // added page after `index`, and the original is then removed when replacing.
                for (var i = 0; i < added; i++)
                    _pageIds.Insert(index + 1 + i, new object());
                if (replace)
                    _pageIds.RemoveAt(index);
            },
            [("mode", (object)PageImport.Mode(replace)), ("source", source), ("added_page_count", added)]).ConfigureAwait(true);
    }

    /// <summary>
    /// Opens in import mode only to read the count. Any failure is logged and reported as 0 pages.
    /// </summary>
    private static int ReadablePageCount(byte[] pdf)
    {
        try
        {
            using var document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf, false), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            return document.PageCount;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("pages", "page_import_unreadable exception=" + ex.GetType().FullName, null);
            return 0;
        }
    }

    /// <summary>
    /// When set, this counts pages instead of ReadablePageCount.
    /// </summary>
    internal Func<byte[], int>? PageCountForTests { get; set; }

    internal IReadOnlyList<object> PageIdsForTests => _pageIds;

    internal void EnsurePageIdsForTests() => EnsurePageIds();

    /// <summary>
    /// The selected overlay when it is an image that still belongs to this document.
    /// </summary>
    public GALVORIX.Services.Pdf.PdfOverlay? SelectedPicture
    {
        get
        {
            // The overlay must still be in the overlay set, so a selection left over after a
            // removal or a reload doesn't show up as the selected picture.
            var picture = _selectedOverlay;
            return picture?.Kind == GALVORIX.Services.Pdf.OverlayKind.Image && _overlays.All.Contains(picture) ? picture : null;
        }
    }

    /// <summary>True while pictures can be edited.</summary>
    public bool CanEditPictures => HasDocument && _permissions.CanModify && !_isFindOpen && !IsOcrRunning;

    /// <summary>State for the picture bar, or <c>null</c> when it should not show.</summary>
    public PictureBarState? PictureBar
    {
        get
        {
            var picture = SelectedPicture;
            // The bar is hidden while a tool is active, while find is open or when there is no
            // document. Otherwise it carries whether the picture has a non-unit crop, whether this
            // picture is the one being cropped, and its border.
            return picture == null || _tool != ViewerTool.None || _isFindOpen || !HasDocument
                ? null
                : new PictureBarState(!ImageCrop.IsUnit(picture.PictureCrop), _crop?.Picture == picture, picture.PictureBorder);
        }
    }

    private void RaisePictureBar()
    {
        var current = PictureBar;
        // PictureBar is only raised when the state differs, by Equals, from the last one raised.
        // This avoids repeated notifications for an unchanged bar.
        if (Equals(current, _lastPictureBar)) return;
        _lastPictureBar = current;
        OnPropertyChanged(nameof(PictureBar));
    }

    /// <summary>True while the user is cropping a picture.</summary>
    public bool IsCropping => _crop != null;

    /// <summary>The picture being cropped, or <c>null</c>.</summary>
    public GALVORIX.Services.Pdf.PdfOverlay? CroppingPicture => _crop?.Picture;

    /// <summary>The crop frame while cropping, in document points.</summary>
    public RectD? CropFullRect => _crop?.Full;

    /// <summary>Picture border defaults, backed by the placed-text preferences.</summary>
    public PictureBorderDefaults BorderDefaults => _borderDefaults ??= new PictureBorderDefaults(PlacedTextPreferences);

    /// <summary>Where a picture sits on its page, in display coordinates.</summary>
    public RectD PictureDisplayRect(GALVORIX.Services.Pdf.PdfOverlay picture)
    {
        var (pageWidth, pageHeight) = PageSizePoints(picture.PageIndex);
        return GALVORIX.Services.Pdf.PictureGeometry.ToDisplay(picture, pageWidth, pageHeight);
    }

    /// <summary>Raised when a picture command can't run.</summary>
    public event Action? BeepRequested;
    private void Beep() => BeepRequested?.Invoke();

    /// <summary>Inserts pictures from the panel button.</summary>
    public RelayCommand InsertImageCommand => _insertImageCommand ??=
        new RelayCommand(InsertImagesFromPanelAsync, () => CanEditPictures && !_isBusy);

    public Func<Task<IReadOnlyList<string>>>? PickPicturesProvider { get; set; }

    public Func<(int, double, double, double, double)?>? VisiblePageProvider { get; set; }

    private async Task InsertImagesFromPanelAsync()
    {
        // A beep signals that pictures can't be edited. A missing picker returns silently.
        if (!CanEditPictures) { Beep(); return; }
        if (PickPicturesProvider == null) return;
        CommitLiveEdit();
        var paths = await PickPicturesProvider();
        if (paths == null || paths.Count == 0) return;
        await InsertPictureFilesAsync(paths, null, "panel");
    }

    /// <summary>
    /// Decodes each path off the calling thread, skipping whatever will not decode, then places what did.
    /// </summary>
    public async Task<bool> InsertPictureFilesAsync(IReadOnlyList<string> paths, (int Page, double X, double Y)? at, string source)
    {
        if (!CanEditPictures) { Beep(); return false; }
        // All paths are decoded in one background call, and the ones that failed are dropped. If
        // the decode call itself throws, the whole batch becomes empty and is reported as
        // unopenable.
        var decoded = (await DecodeOffThreadAsync(() => [.. paths.Select(GALVORIX.Services.Pdf.PictureImport.LoadFile)])
            .ConfigureAwait(true)).Where(i => i != null).Select(i => i!).ToList();
        if (decoded.Count == 0) { StatusText = "That image couldn't be opened."; Beep(); return false; }
        var placed = PlacePictures(decoded
            .Select(i => new PictureToPlace(i, null, Galvorix.Core.Pictures.ImageCrop.Unit, null))
            .ToList(), at, source);
        // A partial result still counts as placed. For example, 3 paths with 2 decoded places two
        // pictures and reports that some couldn't be opened.
        if (placed && decoded.Count < paths.Count)
            StatusText = "Some of those images couldn't be opened.";
        return placed;
    }

    /// <summary>Runs a decode off the calling thread; a failed decode yields a single <c>null</c>.</summary>
    private static async Task<List<GALVORIX.Services.Pdf.PictureImage?>> DecodeOffThreadAsync(Func<List<GALVORIX.Services.Pdf.PictureImage?>> decode)
    {
        // Cancellation is rethrown. Any other exception becomes a one-element list holding null.
        try { return await Task.Run(decode).ConfigureAwait(true); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Warn("pictures",
                "a picture failed to decode: " + ex.GetType().Name, ex);
            return [null];
        }
    }

    /// <summary>Inserts one image's encoded bytes.</summary>
    public async Task<bool> InsertPictureBytesAsync(byte[] bytes, (int Page, double X, double Y)? at, string source)
    {
        if (!CanEditPictures) { Beep(); return false; }
        // Indexing [0] is valid because the list has exactly one element whether the decode
        // succeeds or fails.
        var decoded = (await DecodeOffThreadAsync(() => [GALVORIX.Services.Pdf.PictureImport.Decode(bytes, null)])
            .ConfigureAwait(true))[0];
        if (decoded == null) { StatusText = "That image couldn't be opened."; Beep(); return false; }
        return PlacePictures([new PictureToPlace(decoded, null, Galvorix.Core.Pictures.ImageCrop.Unit, null)], at, source);
    }

    /// <summary>
    /// Pastes a copy of a picture with the size, crop and border it was copied with.
    /// </summary>
    public bool PastePictureCopy(PictureClipboard payload, (int Page, double X, double Y)? at)
    {
        if (!CanEditPictures) { Beep(); return false; }
        // The copied payload's dimensions come from its encoded bytes. Bytes that can't be read
        // beep and place nothing.
        if (PictureSizeOf(payload.Png) is not { } size) { Beep(); return false; }
        var image = new GALVORIX.Services.Pdf.PictureImage(payload.Png, size.Width, size.Height);
        return PlacePictures([new PictureToPlace(image, payload.Size, payload.Crop, payload.Border)], at, "duplicate");
    }

    /// <summary>Width and height of encoded bytes, or <c>null</c> on undecodable.</summary>
    private static (int Width, int Height)? PictureSizeOf(byte[]? png)
    {
        // Null or empty bytes are reported as undecodable without calling the codec.
        if (png == null || png.Length == 0) return null;
        try
        {
            using var data = SkiaSharp.SKData.CreateCopy(png);
            using var codec = SkiaSharp.SKCodec.Create(data);
            // A codec that can't be created, or one that reports a zero or negative dimension,
            // gives null. Any exception from decoding gives null as well.
            return codec != null && codec.Info.Width > 0 && codec.Info.Height > 0
                ? (codec.Info.Width, codec.Info.Height) : null;
        }
        catch { return null; }
    }
}
