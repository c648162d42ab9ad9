using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Signing;

namespace GALVORIX.Views;

/// <summary>
/// "Use saved signature" — pick a previously saved
/// signature from the library, or jump straight to
/// drawing a new one. Result is the chosen signature's PNG bytes; a
/// null result means the user chose "Draw a new one" and should be
/// shown the SignatureCaptureView instead.
/// </summary>
public partial class SignaturePickerView : UserControl, ISheetContent
{
    public sealed class Row
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public BitmapImage? Preview { get; init; }
    }

    /// <summary>
    /// Bytes of the chosen signature once a row's Use button has been
    /// pressed. Null until the user picks one (or, after Complete(false),
    /// always null).
    /// </summary>
    public byte[]? SelectedPng { get; private set; }
    public ModalOverlayHost? Host { get; set; }

    private readonly ObservableCollection<Row> _rows = new();

    public SignaturePickerView()
    {
        InitializeComponent();
        SignaturesList.ItemsSource = _rows;
        ReloadRows();
    }

    public Control? InitialFocus => null;
    public bool OnDefaultAction() => false;
    public bool OnCancelRequested() => true;

    private void ReloadRows()
    {
        _rows.Clear();
        foreach (var entry in SignatureLibrary.Instance.Entries)
        {
            var bytes = SignatureLibrary.Instance.ReadBytes(entry);
            _rows.Add(new Row
            {
                Id      = entry.Id,
                Name    = entry.Name,
                Preview = bytes != null ? Load(bytes) : null,
            });
        }
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string id) return;

        // The Id comes from the button's Tag, so the entry is looked up again; if it has left the
        // library since the rows loaded, the click does nothing.
        var entry = SignatureLibrary.Instance.Entries.FirstOrDefault(x => x.Id == id);
        if (entry is null) return;

        var bytes = SignatureLibrary.Instance.ReadBytes(entry);
        if (bytes is null)
        {
            GalvorixDialog.Alert(Window.GetWindow(this), "GALVORIX",
                "That signature couldn't be loaded.", null, alertButton: "OK");
            return;
        }

        SelectedPng = bytes;
        Host?.Complete(true);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string id) return;

        btn.IsEnabled = false;
        bool ok;
        try
        {
            // The button stays disabled during the call so a second click can't start a duplicate
            // delete, and the finally re-enables it even if the call throws.
            ok = await SignatureSyncService.Instance.DeleteAsync(id);
        }
        finally
        {
            btn.IsEnabled = true;
        }

        if (!ok)
        {
            GalvorixDialog.Alert(Window.GetWindow(this), "GALVORIX",
                "That signature couldn't be removed right now. Check your connection and try again.",
                null, alertButton: "OK");
            return;
        }

        // The rows are rebuilt only after a confirmed delete; on failure the list stays as it was
        // and the user is told to try again.
        ReloadRows();
    }

    private void DrawNew_Click(object sender, RoutedEventArgs e)
    {
        // Completing with true and a null SelectedPng is how the caller tells "draw a new one"
        // apart from Cancel, which completes with false.
        SelectedPng = null;
        Host?.Complete(true);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Host?.Complete(false);
    }

    private static BitmapImage Load(byte[] png)
    {
        using var ms = new MemoryStream(png);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the bitmap outlives the disposed
        // MemoryStream, and Freeze lets it be shared across threads.
        bmp.CacheOption   = BitmapCacheOption.OnLoad; // let ms dispose safely
        bmp.StreamSource  = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
