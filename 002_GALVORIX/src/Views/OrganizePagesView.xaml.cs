/*
 * Lets the user reorder, rotate, delete and split the pages of a PDF working copy inside a modal
 * sheet that shows one thumbnail cell per page. Each edit calls PageOrganizeService to rewrite the
 * working file in place, sets Changed, then awaits ReloadAsync, which reloads the renderer,
 * rebuilds every cell and renders the thumbnails one at a time on the thread pool. A shared _busy
 * flag blocks a second edit or a cancel while one is running. _renderGeneration lets a newer
 * reload stop an older thumbnail loop. Split writes to a separate file and leaves the working copy
 * untouched.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GALVORIX.Services.Pdf;

namespace GALVORIX.Views;

public partial class OrganizePagesView : UserControl, ISheetContent, IDisposable
{
    /// <summary>
    /// Incremented by each reload. A thumbnail loop that finds a different value stops, so an older
    /// loop never writes into cells created by a newer reload.
    /// </summary>
    private int _renderGeneration;
    /// <summary>
    /// Stays true across the awaited reload inside every edit, so clicks made while thumbnails are
    /// still rendering are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Resolution handed to RenderPage for every thumbnail.
    /// </summary>
    private const int ThumbDpi = 36;
    public ModalOverlayHost? Host { get; set; }
    public string WorkingFilePath { get; }
    public bool Changed { get; private set; }
    private readonly PageOrganizeService _pageOps = new();
    private readonly ObservableCollection<PageCell> _cells = new();
    private readonly PdfRenderService _renderer = new();
    public OrganizePagesView(string workingFilePath)
    {
        InitializeComponent();
        WorkingFilePath = workingFilePath;
        ThumbsList.ItemsSource = _cells;
        // The first load runs once the control is loaded, with _busy set. Passing initial means a
        // load failure closes the sheet instead of leaving it empty.
        Loaded += async (_, _) =>
        {
            _busy = true;
            try { await ReloadAsync(initial: true); }
            finally { _busy = false; }
        };
    }
    public Control? InitialFocus => null;
    public bool OnDefaultAction() => false;
    /// <summary>
    /// Cancel is refused while an edit or a load is in progress.
    /// </summary>
    public bool OnCancelRequested() => !_busy;
    public void Dispose() => _renderer.Dispose();
    private async Task ReloadAsync(bool initial = false)
    {
        // On the first load a failure completes the host with false. On later reloads the alert is
        // shown and the existing cells stay as they were.
        try { _renderer.Load(WorkingFilePath); }
        catch (PdfLoadException ex)
        {
            GalvorixDialog.Alert(Window.GetWindow(this), "GALVORIX", ex.Message);
            if (initial) Host?.Complete(false);
            return;
        }
        // The new generation is claimed before the cells are cleared, so an earlier loop sees the
        // mismatch at its next check.
        int generation = ++_renderGeneration;
        int total = _renderer.PageCount;
        // The cells are recreated with null images, showing placeholders, so every index and
        // TotalPages matches the new file before any thumbnail arrives.
        _cells.Clear();
        for (int i = 0; i < total; i++)
            _cells.Add(new PageCell { PageIndex = i, TotalPages = total });
        UpdateStatus();
        for (int i = 0; i < total; i++)
        {
            int pageIndex = i;
            BitmapSource? thumb = null;
            // A page that fails to render keeps its placeholder, and the loop moves on to the next
            // page.
            try { thumb = await Task.Run(() => _renderer.RenderPage(pageIndex, ThumbDpi)); }
            catch (Exception) { }
            // A newer reload may have replaced the cells during the await. The count check guards
            // against a shorter list.
            if (generation != _renderGeneration) return;
            if (thumb is not null && pageIndex < _cells.Count)
                _cells[pageIndex].Image = thumb;
        }
    }
    /// <summary>
    /// For example, 1 gives "1 page" and 3 gives "3 pages". Each edit overwrites this text right
    /// after its reload.
    /// </summary>
    private void UpdateStatus() =>
        OrganizeStatus.Text = $"{_cells.Count} page{(_cells.Count == 1 ? "" : "s")}" +
                              (Changed ? " · changes will apply when you reload" : "");
    private async void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        // The Tag of the button carries the page index. The first page cannot move up.
        if (TryGetIndex(sender, out int index) && index > 0) await ApplyMoveAsync(index, index - 1);
    }
    private async void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (TryGetIndex(sender, out int index) && index < _cells.Count - 1) await ApplyMoveAsync(index, index + 1);
    }
    private async void Rotate_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetIndex(sender, out int index) || _busy) return;
        _busy = true;
        try
        {
            // Source and destination are the same path, so the working copy is overwritten.
            // Changed is only set if no PdfSaveException is thrown.
            _pageOps.RotatePage(WorkingFilePath, WorkingFilePath, index);
            Changed = true;
            await ReloadAsync();
            OrganizeStatus.Text = $"Rotated page {index + 1}.";
        }
        catch (PdfSaveException ex)
        {
            GalvorixDialog.Alert(Window.GetWindow(this), "GALVORIX", ex.Message);
        }
        finally { _busy = false; }
    }
    /// <summary>
    /// The busy check lives here rather than in the two move handlers. For example, from 2 to 1
    /// reports "Moved page 3 to position 2."
    /// </summary>
    private async Task ApplyMoveAsync(int from, int to)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            _pageOps.MovePage(WorkingFilePath, WorkingFilePath, from, to);
            Changed = true;
            await ReloadAsync();
            OrganizeStatus.Text = $"Moved page {from + 1} to position {to + 1}.";
        }
        catch (PdfSaveException ex)
        {
            GalvorixDialog.Alert(Window.GetWindow(this), "GALVORIX", ex.Message);
        }
        finally { _busy = false; }
    }
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetIndex(sender, out int index) || _busy) return;
        // Deleting the last remaining page is refused before the confirmation is shown.
        if (_cells.Count <= 1)
        {
            GalvorixDialog.Alert(Window.GetWindow(this), "GALVORIX", "A PDF must keep at least one page.");
            return;
        }
        bool ok = GalvorixDialog.Confirm(Window.GetWindow(this), "Delete page",
            $"Delete page {index + 1}? This removes it from the working copy. " +
            $"Your original file isn't changed until you save a copy.",
            primary: "Delete", secondary: "Cancel", destructive: true);
        if (!ok) return;
        _busy = true;
        try
        {
            _pageOps.DeletePage(WorkingFilePath, WorkingFilePath, index);
            Changed = true;
            await ReloadAsync();
            OrganizeStatus.Text = $"Deleted page {index + 1}.";
        }
        catch (PdfSaveException ex)
        {
            GalvorixDialog.Alert(Window.GetWindow(this), "GALVORIX", ex.Message);
        }
        finally { _busy = false; }
    }
    private void Split_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 is excluded, and SplitVisibility hides the button on that page too. With index 2
        // of 5 pages, the suggested name is "Split (pages 3-5).pdf".
        if (!TryGetIndex(sender, out int index) || index <= 0 || _busy) return;
        int total = _cells.Count;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save split PDF",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = $"Split (pages {index + 1}-{total}).pdf",
            AddExtension = true,
            DefaultExt = ".pdf"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        _busy = true;
        try
        {
            // Only the chosen file is written. The working copy, Changed and the cells are
            // untouched, so no reload follows.
            _pageOps.SplitFromPage(WorkingFilePath, dialog.FileName, index);
            OrganizeStatus.Text = $"Saved pages {index + 1}–{total} to {Path.GetFileName(dialog.FileName)}.";
        }
        catch (PdfSaveException ex)
        {
            GalvorixDialog.Alert(Window.GetWindow(this), "GALVORIX", ex.Message);
        }
        finally { _busy = false; }
    }
    /// <summary>
    /// Completes with true whether or not anything changed. Changed stays readable for the caller.
    /// </summary>
    private void Done_Click(object sender, RoutedEventArgs e) => Host?.Complete(true);
    /// <summary>
    /// Returns false with -1 when the sender has no int Tag. The handlers then do nothing.
    /// </summary>
    private static bool TryGetIndex(object sender, out int index)
    {
        index = -1;
        if (sender is FrameworkElement fe && fe.Tag is int i)
        {
            index = i;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Row model bound by ThumbsList. PageIndex and TotalPages are fixed at creation because each
    /// reload recreates the cells. Only Image changes and notifies.
    /// </summary>
    public sealed class PageCell : INotifyPropertyChanged
    {
        private ImageSource? _image;
        public int PageIndex { get; init; }
        public int TotalPages { get; init; }
        public ImageSource? Image
        {
            get => _image;
            // PlaceholderVisibility is derived from Image, so it is raised as well.
            set { _image = value; OnChanged(nameof(Image)); OnChanged(nameof(PlaceholderVisibility)); }
        }
        public string PageLabel => $"Page {PageIndex + 1}";
        public bool CanMoveUp => PageIndex > 0;
        /// <summary>
        /// With TotalPages 4, index 3 cannot move down.
        /// </summary>
        public bool CanMoveDown => PageIndex < TotalPages - 1;
        public bool CanDelete => TotalPages > 1;
        public Visibility SplitVisibility => PageIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility MoveUpVisibility => CanMoveUp ? Visibility.Visible : Visibility.Collapsed;
        public Visibility PlaceholderVisibility => Image is null ? Visibility.Visible : Visibility.Collapsed;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
