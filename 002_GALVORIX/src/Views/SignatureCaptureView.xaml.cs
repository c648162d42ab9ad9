using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Signing;

namespace GALVORIX.Views;

/// <summary>
/// "Sign manually" — draw a signature with mouse / pen / finger on a
/// white InkCanvas. Pressure on a drawing tablet (Wacom, XP-Pen)
/// varies line width; plain mice produce uniform
/// strokes. "Use signature" produces a cropped, transparent PNG. The
/// signer can also save the drawing to their library for reuse.
/// </summary>
public partial class SignatureCaptureView : UserControl, ISheetContent
{
    public byte[]? ResultPng { get; private set; }
    public ModalOverlayHost? Host { get; set; }

    public SignatureCaptureView() : this(forTrackpad: false) { }

    /// <summary>Invoked from the Trackpad sheet — just changes the help copy.</summary>
    public SignatureCaptureView(bool forTrackpad)
    {
        InitializeComponent();
        ConfigureInk();

        if (forTrackpad)
        {
            HelpLine.Text = "Draw your signature on the trackpad with your finger. " +
                            "Touchscreen, pen, and mouse work too. This stays on your device.";
        }

        Ink.Cursor = Cursors.Cross;
    }

    // ----- ISheetContent ---------------------------------------------------

    public Control? InitialFocus => null; // no text fields

    public bool OnDefaultAction()
    {
        // Returning false with no ink leaves the default key to the host instead of closing an
        // empty sheet.
        if (Ink.Strokes.Count == 0) return false;
        Use();
        return true;
    }

    public bool OnCancelRequested() => true;

    private void ConfigureInk()
    {
        Ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color     = Colors.Black,
            Width     = 3,
            Height    = 3,
            FitToCurve = true,
            // Mice produce constant-pressure strokes with the default 0.5.
            // Pressure-sensitive draw tablets still vary width naturally.
            IgnorePressure = false,
            StylusTip = StylusTip.Ellipse,
        };
    }

    private void Ink_Changed(object sender, InkCanvasStrokeCollectedEventArgs e) => UpdateState();

    private void UpdateState()
    {
        // Only StrokeCollected calls this, so the Use button and hint reflect the stroke count as
        // of the last stroke drawn or the last Clear.
        var hasInk = Ink.Strokes.Count > 0;
        UseButton.IsEnabled    = hasInk;
        HintText.Visibility    = hasInk ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        Ink.Strokes.Clear();
        UpdateState();
    }

    private void Use_Click(object sender, RoutedEventArgs e) => Use();

    private void Use()
    {
        // Keeps the default action and the button on the same guard, since either path can reach
        // this.
        if (Ink.Strokes.Count == 0) return;

        var png = RenderStrokesToPng(Ink.Strokes);
        if (png == null)
        {
            GalvorixDialog.Alert(Window.GetWindow(this), "GALVORIX",
                "That signature couldn't be captured. Please try drawing it again.", null, alertButton: "OK");
            return;
        }

        ResultPng = png;

        // ResultPng is set before any library save, so the caller still gets the signature if the
        // entry isn't created.
        if (SaveToLibraryCheck.IsChecked == true)
        {
            // The upload starts without being awaited and only runs when the library returns an
            // entry; this method does not wait for its result before closing the sheet.
            var entry = SignatureLibrary.Instance.Add(png);
            if (entry != null) _ = SignatureSyncService.Instance.UploadNewAsync(entry.Id, png, entry.Name, "drawn");
        }
        Host?.Complete(true);
    }

    /// <summary>
    /// Finds the ink extent from the stroke bounds,
    /// then renders it into a 2x-resolution transparent bitmap for crispness.
    /// Device-independent units × 2 map 1:1 onto bitmap pixels at 192 dpi, so padding and size
    /// only need to account for stroke width, not the DPI scaling.
    /// </summary>
    internal static byte[]? RenderStrokesToPng(StrokeCollection strokes)
    {
        // A null result tells Use to show the "couldn't be captured" alert and keep the sheet
        // open.
        if (strokes is null || strokes.Count == 0) return null;

        var bounds = strokes.GetBounds();
        // A single tap can leave a stroke with zero width or height, and that would make a
        // zero-sized bitmap, so it counts as a failed capture.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return null;

        var pad = 12.0;
        var width  = bounds.Width  + pad * 2;
        var height = bounds.Height + pad * 2;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Shifts the ink's top-left corner to (pad, pad), so the 12-unit margin keeps wide or
            // curve-fitted stroke edges from being clipped.
            dc.PushTransform(new TranslateTransform(-bounds.X + pad, -bounds.Y + pad));
            strokes.Draw(dc);
            dc.Pop();
        }

        const double Dpi = 192.0;
        // Each DIP becomes two pixels at 192 dpi, so a 100x40 ink extent plus 12 of padding per
        // side (124x64) gives a 248x128 bitmap.
        var bmp = new RenderTargetBitmap(
            (int)Math.Ceiling(width  * 2),
            (int)Math.Ceiling(height * 2),
            Dpi, Dpi, PixelFormats.Pbgra32);
        bmp.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
