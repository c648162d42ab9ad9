using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galvorix.Core.Pages;
using GALVORIX.Services.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX.ViewModels;

/// <summary>
/// The organize-pages workspace behind the editor's page sidebar: a thumbnail grid of the working
/// document with move up / move down / delete / rotate / split here.
///
/// The view-model owns two byte copies and never draws; the host supplies hooks (delete confirmation,
/// the split's save dialog and disk write) rather than this class reaching for a widget. Every
/// reorder / delete / rotate runs on <b>both</b> copies and only commits when both succeed.
/// </summary>
public sealed class OrganizePagesViewModel : ViewModelBase
{
    private readonly PdfPageService _pages;
    private readonly string _baseName;

    // ``_workingBytes`` is the canonical edit target. ``_shownBytes`` is what the user has been looking at,
    // null when it is the same as the working copy; the same structural edits are applied to it.
    private byte[] _workingBytes;
    /// <summary>
    /// Null means a single copy; ApplyAsync then edits only the working bytes and ShownBytes falls
    /// back to them.
    /// </summary>
    private byte[]? _shownBytes;

    private bool _isBusy;

    public const string OrganizeCaption =
        "Drag to reorder, or rotate, split, or remove pages. "
        + "Your original file isn't changed until you save.";

    private string _statusText = string.Empty;

    /// <summary>One thumbnail slot per page, in current visual order.</summary>
    public ObservableCollection<PageSlot> Pages { get; } = new();

    /// <summary>
    /// Builds the workspace over the editor's working bytes, seeded with one thumbnail slot per page.
    /// </summary>
    /// <param name="pages">The page-op service.</param>
    /// <param name="workingBytes">The document to organize.</param>
    /// <param name="pageCount">Its page count, supplied by the caller.</param>
    /// <param name="baseName">
    /// The document's display name without the extension, used to name a split part
    /// (<c>"{baseName} (pages {from}-{to}).pdf"</c>); <c>"document"</c> when null or blank.
    /// </param>
    /// <param name="shownBytes">
    /// What the user has been looking at when it differs from <paramref name="workingBytes"/>;
    /// the same structural edits are applied to it to keep it aligned.
    /// </param>
    public OrganizePagesViewModel(PdfPageService pages, byte[] workingBytes, int pageCount, string baseName, byte[]? shownBytes = null)
    {
        _pages = pages ?? throw new ArgumentNullException(nameof(pages));
        _workingBytes = workingBytes ?? throw new ArgumentNullException(nameof(workingBytes));
        _shownBytes = shownBytes;
        // Blank or null names fall back so the split suggestion is never " (pages 2-5).pdf".
        _baseName = string.IsNullOrWhiteSpace(baseName) ? "document" : baseName;

        MoveUpCommand = new RelayCommand<PageSlot>(
            slot => MovePage(slot, -1), slot => CanMoveUp(slot));
        MoveDownCommand = new RelayCommand<PageSlot>(
            slot => MovePage(slot, +1), slot => CanMoveDown(slot));
        DeleteCommand = new RelayCommand<PageSlot>(
            slot => DeletePageAsync(slot), slot => CanDelete(slot));
        SplitHereCommand = new RelayCommand<PageSlot>(
            slot => SplitHereAsync(slot), slot => CanSplit(slot));
        RotateLeftCommand = new RelayCommand<PageSlot>(
            slot => RotatePage(slot, RotateDirection.Left), slot => CanRotate(slot));
        RotateRightCommand = new RelayCommand<PageSlot>(
            slot => RotatePage(slot, RotateDirection.Right), slot => CanRotate(slot));

        // Slots are built from the caller's pageCount, not from the bytes, so a count that
        // disagrees with the document leaves tiles pointing at missing pages.
        for (int i = 0; i < pageCount; i++)
            Pages.Add(new PageSlot(i));
        StatusText = OrganizeCaption;
    }

    /// <summary>
    /// Confirms the delete of a page. An unset provider means "no prompt, go ahead".
    /// </summary>
    public Func<Task<bool>>? ConfirmDeleteProvider { get; set; }

    /// <summary>
    /// Resolves the file to write a split part to: receives the suggested name and returns the chosen
    /// full path (<c>null</c> or empty when the user backed out).
    /// </summary>
    public Func<string, Task<string?>>? SaveSplitProvider { get; set; }

    /// <summary>
    /// Writes <c>bytes</c> to <c>path</c> — the view-model produces the bytes, the host owns the disk write.
    /// </summary>
    public Func<string, byte[], Task>? WriteFileProvider { get; set; }

    /// <summary>
    /// True once a reorder, delete or rotate has succeeded this session. A split doesn't count:
    /// the open document is untouched.
    /// </summary>
    public bool PagesChanged { get; private set; }

    /// <summary>
    /// What the editor should reopen with after this window closes: the edited working copy, or
    /// <c>null</c> when no page edit happened.
    /// </summary>
    public byte[]? ResultBytes => PagesChanged ? _workingBytes : null;

    /// <summary>
    /// Given a page's index in the pre-session layout, its index in <see cref="ResultBytes"/> —
    /// <c>null</c> when that page was deleted.
    /// </summary>
    public int? PageMap(int oldIndex)
    {
        // Linear search over current slots; OriginalIndex survives moves, and a deleted page's
        // slot is gone, so it yields null.
        for (int i = 0; i < Pages.Count; i++)
            if (Pages[i].OriginalIndex == oldIndex) return i;
        return null;
    }

    // The copy user actions read — ``_shownBytes`` when set, else ``_workingBytes``.
    private byte[] ShownBytes => _shownBytes ?? _workingBytes;

    /// <summary>How many splits this window has performed.</summary>
    public int SplitCount { get; private set; }

    /// <summary>The working copy's page count.</summary>
    public int PageCount => Pages.Count;

    /// <summary>
    /// True while a page operation is running — the commands are disabled meanwhile.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Command enablement depends on _isBusy, so every change re-queries CanExecute.
            if (SetField(ref _isBusy, value))
                RaiseCommandStates();
        }
    }

    /// <summary>
    /// The observable status line under the toolbar: how to use the workspace, then one short result
    /// per operation.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    /// <summary>Move the page one slot earlier in the document order.</summary>
    public RelayCommand<PageSlot> MoveUpCommand { get; }

    /// <summary>Move the page one slot later in the document order.</summary>
    public RelayCommand<PageSlot> MoveDownCommand { get; }

    /// <summary>
    /// Remove the page — confirmed through <see cref="ConfirmDeleteProvider"/>, blocked on a
    /// one-page document.
    /// </summary>
    public RelayCommand<PageSlot> DeleteCommand { get; }

    /// <summary>
    /// Save this page and every one after it as its own file. Not available on the first page.
    /// </summary>
    public RelayCommand<PageSlot> SplitHereCommand { get; }

    /// <summary>Rotate the page 90° counter-clockwise.</summary>
    public RelayCommand<PageSlot> RotateLeftCommand { get; }

    /// <summary>Rotate the page 90° clockwise.</summary>
    public RelayCommand<PageSlot> RotateRightCommand { get; }

    /// <summary>Raised after a page is rotated.</summary>
    public Action<RotateDirection>? PageRotated { get; set; }

    /// <summary>
    /// Raised after a reorder, tagged with the interaction that performed it: ``"button"`` from the
    /// arrow commands, ``"drag"`` from <see cref="MovePageToAsync"/>.
    /// </summary>
    public Action<string>? PageMoved { get; set; }

    /// <summary>Raised after a delete.</summary>
    public Action? PageDeleted { get; set; }

    /// <summary>
    /// Raised after a split whose save succeeded, with the part's page count. A cancelled save dialog
    /// fires nothing.
    /// </summary>
    public Action<int>? DocumentSplit { get; set; }

    private bool CanMoveUp(PageSlot slot)
        => !_isBusy && slot != null && Pages.IndexOf(slot) > 0;

    private bool CanMoveDown(PageSlot slot)
    {
        if (_isBusy || slot == null) return false;
        int i = Pages.IndexOf(slot);
        return i >= 0 && i < Pages.Count - 1;
    }

    /// <summary>
    /// Count &gt; 1 keeps at least one page; Contains rejects a stale slot from an earlier layout.
    /// </summary>
    private bool CanDelete(PageSlot slot)
        => !_isBusy && slot != null && Pages.Count > 1 && Pages.Contains(slot);

    /// <summary>
    /// Index 0 is excluded because splitting from the first page would copy the whole document.
    /// </summary>
    private bool CanSplit(PageSlot slot)
        => !_isBusy && slot != null && Pages.IndexOf(slot) > 0;

    private bool CanRotate(PageSlot slot)
        => !_isBusy && slot != null && Pages.Contains(slot);

    /// <summary>
    /// Renders every page's thumbnail in order, updating each slot as it completes so the grid fills
    /// progressively, and stops early if <paramref name="ct"/> is cancelled. A page that fails to
    /// render keeps its numbered placeholder.
    /// </summary>
    public async Task LoadThumbnailsAsync(CancellationToken ct = default)
    {
        for (int i = 0; i < Pages.Count; i++)
        {
            if (ct.IsCancellationRequested) return;
            await RenderThumbnailAsync(Pages[i], i, ct);
        }
    }

    /// <summary>
    /// async void because it is driven by a RelayCommand; every failure has to be caught here since
    /// nothing awaits it.
    /// </summary>
    private async void MovePage(PageSlot slot, int direction)
    {
        if (_isBusy || slot == null) return;

        int from = Pages.IndexOf(slot);
        int to = from + direction;
        // from < 0 means the slot is no longer in Pages; the range check on to keeps the first and
        // last pages from moving past the ends.
        if (from < 0 || to < 0 || to >= Pages.Count) return;

        IsBusy = true;
        try
        {
            if (!await ApplyAsync(async bytes =>
                await _pages.MovePageAsync(bytes, from, to)))
            {
                StatusText = "Couldn't move that page.";
                return;
            }
            PagesChanged = true;
            // Slots move only after both byte copies committed, so the grid never shows an order
            // the bytes lack.
            Pages.Move(from, to);
            // Only positions from the lower index onward change number; moving 5 to 2 renumbers
            // tiles 2 through 5 and the rest.
            RelabelFrom(Math.Min(from, to));
            StatusText = $"Moved page to position {to + 1}.";
            PageMoved?.Invoke("button");
        }
        catch (Exception)
        {
            StatusText = "Couldn't move that page.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void DeletePageAsync(PageSlot slot)
    {
        if (_isBusy || slot == null) return;

        int index = Pages.IndexOf(slot);
        if (index < 0) return;
        if (Pages.Count <= 1)
        {
            StatusText = "A PDF must keep at least one page.";
            return;
        }

        // Asked before IsBusy is set, so the commands stay enabled while the dialog is open; index
        // is looked up again after the await.
        if (ConfirmDeleteProvider is not null && !await ConfirmDeleteProvider())
            return;
        index = Pages.IndexOf(slot);
        if (_isBusy || index < 0 || Pages.Count <= 1) return;

        IsBusy = true;
        try
        {
            if (!await ApplyAsync(bytes => _pages.DeletePageAsync(bytes, index)))
            {
                // ApplyAsync returning false is reported as the one-page rule even though the
                // service may have refused for another reason.
                StatusText = "A PDF must keep at least one page.";
                return;
            }
            PagesChanged = true;
            Pages.RemoveAt(index);
            RelabelFrom(index);
            StatusText = $"Page deleted — {Pages.Count} page{(Pages.Count == 1 ? "" : "s")} left.";
            PageDeleted?.Invoke();
        }
        catch (Exception)
        {
            StatusText = "Couldn't delete that page.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void SplitHereAsync(PageSlot slot)
    {
        if (_isBusy || slot == null) return;

        int index = Pages.IndexOf(slot);
        if (index <= 0) return;
        // Without both host hooks there is nowhere to save the part, so the command silently does
        // nothing.
        if (SaveSplitProvider is null || WriteFileProvider is null) return;

        IsBusy = true;
        try
        {
            // Split from the shown copy; a split makes a new document and leaves the working copy untouched.
            var tail = await _pages.SplitFromAsync(ShownBytes, index);
            if (tail is null)
            {
                StatusText = "There's nothing to split here.";
                return;
            }

            // Numbers are 1-based and inclusive: splitting at index 3 of 7 pages suggests "(pages
            // 4-7)".
            string suggestion = $"{_baseName} (pages {index + 1}-{Pages.Count}).pdf";
            string? chosen = await SaveSplitProvider(suggestion);
            if (string.IsNullOrEmpty(chosen))
            {
                StatusText = "Split cancelled.";
                return;
            }

            await WriteFileProvider(chosen, tail);
            // Counted only after the write returns, so a cancelled dialog or a failed write is
            // never counted.
            SplitCount++;
            int partPages = Pages.Count - index;
            StatusText = $"Saved {partPages} page{(partPages == 1 ? "" : "s")} to a new PDF.";
            DocumentSplit?.Invoke(partPages);
        }
        catch (Exception)
        {
            StatusText = "Couldn't split the document.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Moves the slot at its current visual position to <paramref name="destination"/> (drag reorder).</summary>
    public async Task MovePageToAsync(PageSlot slot, int destination)
    {
        if (_isBusy || slot == null) return;
        int from = Pages.IndexOf(slot);
        // destination == from returns early, so a drop onto the same tile causes no edit and no
        // PageMoved.
        if (from < 0 || destination < 0 || destination >= Pages.Count || destination == from) return;

        IsBusy = true;
        try
        {
            if (!await ApplyAsync(async bytes =>
                await _pages.MovePageAsync(bytes, from, destination)))
            {
                StatusText = "Couldn't move that page.";
                return;
            }
            PagesChanged = true;
            Pages.Move(from, destination);
            RelabelFrom(Math.Min(from, destination));
            StatusText = $"Moved page to position {destination + 1}.";
            PageMoved?.Invoke("drag");
        }
        catch (Exception)
        {
            StatusText = "Couldn't move that page.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void RotatePage(PageSlot slot, RotateDirection direction)
    {
        if (_isBusy || slot == null) return;

        int index = Pages.IndexOf(slot);
        if (index < 0) return;

        IsBusy = true;
        try
        {
            // Turn is synchronous PDFsharp work, so it is pushed to the thread pool; it runs once
            // per byte copy.
            if (!await ApplyAsync(bytes => Task.Run(() => Turn(bytes, index, direction))))
            {
                StatusText = "Couldn't rotate that page.";
                return;
            }
            PagesChanged = true;
            PageRotated?.Invoke(direction);
            // The index is captured before the await, and a rotate never reorders, so it still
            // names the rotated tile.
            StatusText = $"Page {index + 1} rotated {PageRotate.EventDirection(direction)}.";
            // Only the rotated tile is re-rendered; the layout is unchanged, so no relabel is
            // needed.
            await RenderThumbnailAsync(slot, index, CancellationToken.None);
        }
        catch (Exception)
        {
            StatusText = "Couldn't rotate that page.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Rotates the page on a copy of the document bytes. Runs on the thread pool (off the UI thread).
    // Returns null when the rotate failed, so the caller commits nothing.
    private static byte[]? Turn(byte[] bytes, int index, RotateDirection direction)
    {
        // Opened in Modify mode on the caller's array; the result is a new array, so a failed
        // rotate leaves the input untouched.
        using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
        var rotate = PageRotate.Rotate(doc, index, direction, PlacedTextFonts.MarkCatalog);
        if (rotate is null)
            return null;
        var mem = new MemoryStream();
        try
        {
            doc.Save(mem, false);
            return mem.ToArray();
        }
        finally
        {
            mem.Dispose();
        }
    }

    // Runs a structural op over both copies and commits both only when both succeed.
    // false when the op refused either copy.
    private async Task<bool> ApplyAsync(Func<byte[], Task<byte[]?>> operation)
    {
        // The working copy goes first; if the shown copy is refused afterwards, neither field is
        // assigned, so both stay on the old bytes.
        var working = await operation(_workingBytes);
        if (working is null)
            return false;

        byte[]? shown = null;
        if (_shownBytes is not null)
        {
            shown = await operation(_shownBytes);
            if (shown is null)
                return false;
        }

        _workingBytes = working;
        if (shown is not null)
            _shownBytes = shown;
        return true;
    }

    // Test hooks:
    internal byte[] WorkingBytesForTests => _workingBytes;
    internal byte[] ShownBytesForTests => ShownBytes;

    private async Task RenderThumbnailAsync(PageSlot slot, int pageIndex, CancellationToken ct)
    {
        try
        {
            // Renders from the shown copy at width 150, so thumbnails match what the user sees
            // rather than the working copy.
            byte[] png = await PdfRenderService.RenderThumbnailAsync(ShownBytes, pageIndex, 150, ct);
            // The PNG is assigned on the UI thread because tiles bind to ThumbnailPng.
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => slot.ThumbnailPng = png);
        }
        // A page that fails to render keeps its placeholder: the grid degrades per-page, it never blanks.
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    // Positions from start on changed: renumber them (the labels are 1-based visual order) and refresh the
    // per-tile controls.
    private void RelabelFrom(int start)
    {
        // Labels track visual order only; OriginalIndex stays untouched so PageMap can still
        // resolve pre-session positions.
        for (int i = Math.Max(0, start); i < Pages.Count; i++)
            Pages[i].Number = i + 1;
        OnPropertyChanged(nameof(PageCount));
        RaiseCommandStates();
    }

    private void RaiseCommandStates()
    {
        MoveUpCommand.RaiseCanExecuteChanged();
        MoveDownCommand.RaiseCanExecuteChanged();
        DeleteCommand.RaiseCanExecuteChanged();
        SplitHereCommand.RaiseCanExecuteChanged();
        RotateLeftCommand.RaiseCanExecuteChanged();
        RotateRightCommand.RaiseCanExecuteChanged();
    }
}
