using PDFtoImage;
using SkiaSharp;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Holds a PDF in memory and renders individual pages to PNG for preview, thumbnails, and the
/// OCR pipeline. Rendering is CPU-bound and runs on a background thread so the UI stays
/// responsive.
/// </summary>
public sealed class PdfRenderService : IDisposable
{
    private byte[]? _pdfBytes;
    private IReadOnlyList<SizeInfo> _pageSizes = [];

    /// <summary>
    /// The derived placed-text screen copy, parallel to _pdfBytes (null = no copy / no
    /// placed text detected: render the original bytes). Built from the same snapshot as the
    /// document bytes and published together with them, so sprite coordinates always match
    /// the copy they belong to.
    /// </summary>
    private byte[]? _displayBytes;
    private int _screenCopyGeneration;

    /// <summary>
    /// Builds the placed-text bands' screen copy (and its sprites) from exact document bytes.
    /// Null in tests and anywhere without a display; renders then use the document bytes as
    /// they are.
    /// </summary>
    public Func<byte[], Galvorix.Core.Pdf.PlacedTextDisplay.ScreenCopy>? ScreenCopyBuilder { get; set; }

    /// <summary>The derived screen-copy bytes and sprites for these document bytes. A missing builder, a null
    /// result or a failed build all yield no copy, so pages render as the file has them.</summary>
    private (byte[]? Bytes, IReadOnlyList<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite> Sprites) BuildScreenCopy(byte[] bytes)
    {
        var builder = ScreenCopyBuilder;
        // With no builder set, pages render from the document bytes and no sprites are placed.
        if (builder == null) return (null, Array.Empty<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite>());
        try
        {
            var copy = builder(bytes);
            return copy == null ? (null, Array.Empty<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite>()) : (copy.Bytes, copy.Sprites);
        }
        catch (Exception ex)
        {
            // Treat the derived copy as corrupt/absent.
            DiagnosticLogBuffer.Shared.Warn("placed-text", "Building the screen copy failed; pages render as the file has them.", ex);
            return (null, Array.Empty<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite>());
        }
    }

    /// <summary>A document prepared off the UI thread but not yet published: its bytes, page sizes, and the
    /// screen copy with its sprites. The sprites' coordinates belong to the screen copy, so they travel with it.</summary>
    public sealed record Prepared(byte[] Bytes, List<SizeInfo> Sizes, byte[]? Display, IReadOnlyList<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite> Sprites);

    public readonly record struct SizeInfo(double WidthPoints, double HeightPoints);

    /// <summary>
    /// Placed-text bands from the last adopted derivation (empty when the current document
    /// has none, or before any open).
    /// </summary>
    public IReadOnlyList<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite> Sprites { get; private set; } = Array.Empty<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite>();

    /// <summary>
    /// The bytes page renders use: the screen copy when one exists, else the document itself.
    /// </summary>
    private byte[]? RenderBytes => _displayBytes ?? _pdfBytes;

    /// <summary>Test-only: the bytes a fresh render of this document uses.</summary>
    internal byte[]? RenderBytesForTests => RenderBytes;

    public int PageCount => _pageSizes.Count;

    /// <summary>
    /// Both the bytes and at least one page size must be present, so an empty or pageless load
    /// never counts as open.
    /// </summary>
    public bool HasDocument => _pdfBytes is { Length: > 0 } && _pageSizes.Count > 0;

    /// <summary>
    /// The bytes currently open.
    /// </summary>
    public byte[]? CurrentBytes => _pdfBytes;

    /// <summary>
    /// An out-of-range index returns a zero size instead of throwing.
    /// </summary>
    public SizeInfo PageSize(int pageIndex) =>
        pageIndex >= 0 && pageIndex < _pageSizes.Count ? _pageSizes[pageIndex] : default;

    public async Task<int> OpenAsync(string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        return await LoadAsync(bytes, ct).ConfigureAwait(false);
    }

    public async Task<int> LoadAsync(byte[] bytes, CancellationToken ct = default)
        {
        var prepared = await PrepareAsync(bytes, ct).ConfigureAwait(false);
        return Adopt(prepared);
    }

    /// <summary>
    /// Reads page sizes (and builds the placed-text screen copy) on a background thread without
    /// publishing anything.
    /// </summary>
    public Task<Prepared> PrepareAsync(byte[] bytes, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Task.Run(() =>
        {
            // This parse throws on unreadable bytes, and the exception surfaces through the
            // returned task.
            var sizes = Conversion.GetPageSizes(bytes).Select(s => new SizeInfo(s.Width, s.Height)).ToList();
            // A file with no pages skips the screen copy build, and Adopt then rejects it, so
            // nothing is published.
            if (sizes.Count <= 0) return new Prepared(bytes, sizes, null, Array.Empty<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite>());
            var (display, sprites) = BuildScreenCopy(bytes);
            return new Prepared(bytes, sizes, display, sprites);
        }, ct);
    }

    /// <summary>
    /// Publishes a prepared document and returns its page count.
    /// </summary>
    public int Adopt(Prepared prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        if (prepared.Sizes.Count == 0) throw new InvalidOperationException("This file has no pages to display.");
        // Bumping the generation here makes any RebuildScreenCopyAsync that started before this
        // adopt fail its generation check, so its copy built from the old bytes is never published
        // over the new document.
        Interlocked.Increment(ref _screenCopyGeneration); // a rebuild in flight is stale the instant this lands
        _pdfBytes = prepared.Bytes;
        _pageSizes = prepared.Sizes;
        _displayBytes = prepared.Display;
        Sprites = prepared.Sprites;
        return prepared.Sizes.Count;
    }

    /// <summary>
    /// Rebuilds the screen copy (and sprites) for the current document off the UI thread and
    /// publishes them only if the document has not moved on meanwhile. Returns true when the
    /// new copy was published; false means no publish (no document, or superseded).
    ///
    /// Staleness is generation-based, not byte-identity-based: two rebuild requests can build
    /// the same bytes from the same document bytes, so publication checks the rebuild request
    /// number to make sure only the latest request wins.
    /// </summary>
    public async Task<bool> RebuildScreenCopyAsync(CancellationToken ct = default)
    {
        var snapshot = _pdfBytes;
        if (snapshot is not { Length: > 0 } || _pageSizes.Count == 0) return false;
        // Taking the generation before the build lets any later Adopt or rebuild invalidate this
        // one, even if it finishes first.
        var generation = Interlocked.Increment(ref _screenCopyGeneration);
        var built = await Task.Run(() => BuildScreenCopy(snapshot), ct).ConfigureAwait(false);
        // Reference identity, not byte equality, detects a new document: Adopt swaps in the
        // Prepared bytes array, so a reopen of identical content still counts as a change and the
        // stale copy is dropped.
        if (!ReferenceEquals(snapshot, _pdfBytes)) return false;                              // the document changed meanwhile
        if (generation != Volatile.Read(ref _screenCopyGeneration)) return false;             // a NEWER request is in flight or won
        // Bytes and sprites are assigned back to back, after both checks, so a render never pairs
        // sprites with a copy built from other bytes.
        _displayBytes = built.Bytes;                      // publish together
        Sprites = built.Sprites;
        return true;
    }

    /// <summary>Renders one page to PNG bytes at the given scale (1.0 = 72 DPI).</summary>
    public async Task<byte[]> RenderPageAsync(int pageIndex, double scale, CancellationToken ct = default)
    {
        if (_pdfBytes is not { Length: > 0 }) throw new InvalidOperationException("No document is open.");
        // The unsigned cast rejects negative indexes and indexes past the end in one comparison.
        if ((uint)pageIndex >= (uint)_pageSizes.Count) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        // RenderBytes and the page size are read once, outside the worker, so a concurrent
        // Adopt cannot change the source mid-render.
        var bytes = RenderBytes!;
        var info = _pageSizes[pageIndex]; // the page size in points
        // Scales outside 0.1..8 are pinned, so a zero or negative scale still renders at the
        // minimum.
        var clampedScale = Math.Clamp(scale, 0.1, 8.0);
        // The width is in pixels and derived from the page width in points. A 612-point page at
        // scale 1.5 gives 918 pixels, and the result is bounded to 64..6000.
        var targetWidth = (int)Math.Round(Math.Clamp(info.WidthPoints * clampedScale, 64, 6000));
        return await Task.Run(() =>
        {
            using var ms = new MemoryStream();
            Conversion.SavePng(ms, bytes, pageIndex, options: new RenderOptions
            {
                Width = targetWidth,
                WithAspectRatio = true,
                // The preview shows the author what form fields contain: annotations plus
                // AcroForm widgets filled with their values.
                WithAnnotations = true,
                WithFormFill = true,
                BackgroundColor = SKColors.White,
                AntiAliasing = PdfAntiAliasing.All,
            });
            return ms.ToArray();
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Renders a single page as a small thumbnail (width-bounded).</summary>
    public static async Task<byte[]> RenderThumbnailAsync(byte[] pdfBytes, int pageIndex, int targetWidth = 150, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        // The requested width is kept within 48..400 pixels. Unlike RenderPageAsync, this method
        // does no page index check before rendering.
        var width = Math.Clamp(targetWidth, 48, 400);
        return await Task.Run(() =>
        {
            using var ms = new MemoryStream();
            Conversion.SavePng(ms, pdfBytes, pageIndex, options: new RenderOptions
            {
                Width = width,
                WithAspectRatio = true,
                WithAnnotations = true,
                WithFormFill = true,
                BackgroundColor = SKColors.White,
                AntiAliasing = PdfAntiAliasing.All,
            });
            return ms.ToArray();
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Renders a placed-text region of the screen copy through PDFium on the sprite's own page,
    /// on a transparent background. The sprite bounds are flipped against the given page origin
    /// into the render's bounds. Returns null when there is no screen copy.
    /// </summary>
    public async Task<byte[]?> RenderSpriteAsync(Galvorix.Core.Pdf.PlacedTextDisplay.Sprite sprite, double pixelsPerPoint, (double X, double Y) pageOrigin, CancellationToken ct = default)
    {
        // The display bytes are read once, so an adopt during the render cannot switch documents
        // mid-call. A sprite from an older copy can still be rendered against the newer one.
        var bytes = _displayBytes;
        if (bytes == null) return null; // no copy, nothing placed
        var world = sprite.Bounds;
        // PDF space has Y up and the render bounds have Y down, so the top edge is the page
        // origin's Y minus the sprite's MaxY. With origin Y 792 and MaxY 700, the region starts 92
        // points from the top.
        var bounds = new System.Drawing.RectangleF(
            (float)(world.MinX - pageOrigin.X),
            (float)(pageOrigin.Y - world.MaxY),
            (float)world.Width,
            (float)world.Height);
        // Clamped to 36..1200 dpi.
        var dpi = (int)Math.Round(Math.Clamp(pixelsPerPoint * 72.0, 36, 1200));
        return await Task.Run(() =>
        {
            using var ms = new MemoryStream();
            Conversion.SavePng(ms, bytes, sprite.SpritePageIndex, options: new RenderOptions
            {
                // Dpi with Bounds and DpiRelativeToBounds renders only the sprite's region at
                // the requested scale.
                Dpi = dpi,
                WithAnnotations = true,
                WithFormFill = false,
                BackgroundColor = SKColors.Transparent,
                Bounds = bounds,
                DpiRelativeToBounds = true,
                // Identical to the page renders, since this PNG composites over the preview.
                AntiAliasing = PdfAntiAliasing.All,
            });
            return ms.ToArray();
        }, ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        // Only references are cleared. A render already running keeps the arrays it captured and
        // finishes.
        _pdfBytes = null;
        _displayBytes = null;
        Sprites = Array.Empty<Galvorix.Core.Pdf.PlacedTextDisplay.Sprite>();
        _pageSizes = [];
    }
}
