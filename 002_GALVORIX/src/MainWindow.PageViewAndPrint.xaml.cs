using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GALVORIX.Services.Pdf;

namespace GALVORIX;


public partial class MainWindow : Window
{
    /// <summary>
    /// A page hosted by the document view. The rasterized <see cref="Image"/> may be null until the page
    /// is rendered; <see cref="DisplayWidth"/>/<see cref="DisplayHeight"/> give its on-screen size.
    /// </summary>
    public sealed class PageViewModel : INotifyPropertyChanged
    {
        private ImageSource? _image;
        private double _displayWidth;
        private double _displayHeight;

        /// <summary>
        /// Set only at creation; the other properties raise change notifications so bound views
        /// refresh.
        /// </summary>
        public int PageIndex { get; init; }

        /// <summary>The rasterized page; null until it is rendered.</summary>
        public ImageSource? Image
        {
            get => _image;
            set { _image = value; OnChanged(nameof(Image)); }
        }

        public double DisplayWidth
        {
            get => _displayWidth;
            set { _displayWidth = value; OnChanged(nameof(DisplayWidth)); }
        }

        public double DisplayHeight
        {
            get => _displayHeight;
            set { _displayHeight = value; OnChanged(nameof(DisplayHeight)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Paginates the document for printing. Each page is rendered lazily inside <see cref="GetPage"/>
    /// as a bitmap, cached and reused, then fitted and centered on the printed page.
    /// </summary>
    private sealed class PdfPrintPaginator : DocumentPaginator
    {
        private readonly PdfRenderService _renderer;
        private readonly int _pageCount;
        private readonly int _dpi;
        private readonly int _maxPixelWidth;
        private readonly int _maxPixelHeight;
        private Size _pageSize;
        /// <summary>
        /// Keyed by page number; holds every rendered page for the paginator's lifetime along with
        /// the DPI it was rendered at, which is needed to size it.
        /// </summary>
        private readonly Dictionary<int, (BitmapSource Bitmap, int EffectiveDpi)> _cache = new();

        public PdfPrintPaginator(PdfRenderService renderer, int pageCount, Size pageSize, int dpi)
        {
            _renderer = renderer;
            _pageCount = pageCount;
            _pageSize = pageSize;
            _dpi = dpi;
            // Pixel size of the printed page at the print DPI, never below 1. Example: a
            // 816-unit-wide page (8.5 in at 96 per inch) at 300 DPI gives 2550 pixels.
            _maxPixelWidth = Math.Max(1, (int)Math.Round(pageSize.Width * dpi / 96.0));
            _maxPixelHeight = Math.Max(1, (int)Math.Round(pageSize.Height * dpi / 96.0));
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => _pageCount;
        /// <summary>
        /// Settable because the print engine may assign a new size; the pixel limits from the
        /// constructor keep the old size.
        /// </summary>
        public override Size PageSize { get => _pageSize; set => _pageSize = value; }
        public override IDocumentPaginatorSource? Source => null;

        public override DocumentPage GetPage(int pageNumber)
        {
            // Cache per page: the print engine may call GetPage more than once for a page.
            if (!_cache.TryGetValue(pageNumber, out var entry))
            {
                var effectiveDpi = RenderDpiForPage(pageNumber);
                entry = (_renderer.RenderPage(pageNumber, effectiveDpi), effectiveDpi);
                _cache[pageNumber] = entry;
            }

            var drawingVisual = new DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
            {
                // Logical (96 DPI) size of the bitmap as rendered.
                var bmpW = entry.Bitmap.PixelWidth * 96.0 / entry.EffectiveDpi;
                var bmpH = entry.Bitmap.PixelHeight * 96.0 / entry.EffectiveDpi;
                // Fit inside the printable page, preserving aspect ratio, then center.
                var scale = Math.Min(_pageSize.Width / bmpW, _pageSize.Height / bmpH);
                var drawW = bmpW * scale;
                var drawH = bmpH * scale;
                var x = (_pageSize.Width - drawW) / 2;
                var y = (_pageSize.Height - drawH) / 2;
                dc.DrawImage(entry.Bitmap, new Rect(x, y, drawW, drawH));
            }

            // The whole page serves as both bleed box and content box, so no margin is reserved
            // here.
            var pageContent = new Rect(_pageSize);
            return new DocumentPage(drawingVisual, _pageSize, pageContent, pageContent);
        }

        /// <summary>
        /// Chooses the render DPI for a page so its bitmap does not exceed the printed page's pixel size
        /// at <see cref="_dpi"/>; large source pages are rendered at a lower DPI, never below 96.
        /// </summary>
        private int RenderDpiForPage(int pageNumber)
        {
            var nativePixels = _renderer.GetPagePixelSize(pageNumber, _dpi);
            // Shrink factor so the page's pixel size at the print DPI fits both limits; capped at
            // 1 so small pages are never scaled up.
            var cap = Math.Min(1d, Math.Min(
                (double)_maxPixelWidth / nativePixels.Item1,
                (double)_maxPixelHeight / nativePixels.Item2));
            // The result always lies between 96 and the print DPI. Example: print DPI 300 with cap
            // 0.5 gives 150; cap 0.2 would give 60, raised to 96.
            return Math.Clamp((int)Math.Round(_dpi * cap), 96, _dpi);
        }
    }

    private readonly record struct OcrPipelineResult(
        byte[] Bytes,
        int OcrPageCount,
        int SkippedPageCount,
        IReadOnlyDictionary<int, IReadOnlyList<OcrWord>> PageWords);

    private static readonly Color FindAccent = Color.FromRgb(0xFF, 0xD6, 0x0A);
    private static readonly TimeSpan FocusRefreshMinInterval = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Zoom levels the viewer snaps to.
    /// </summary>
    private static readonly int[] ZoomStops = [50, 67, 75, 90, 100, 125, 150, 175, 200, 300, 400];

    /// <summary>
    /// Opens a document that was forwarded to this already running instance.
    /// </summary>
    public async Task OpenForwardedPendingAsync()
    {
        await TryOpenPendingIfUnlockedAsync();
    }
}
