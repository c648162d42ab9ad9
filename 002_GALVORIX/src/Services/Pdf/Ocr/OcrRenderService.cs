using PDFtoImage;
using SkiaSharp;

namespace GALVORIX.Services.Pdf.Ocr;

/// <summary>
/// Re-renders a single PDF page at OCR resolution, decoupled from the live preview.
///
/// <para>The preview draws at whatever zoom level the user happens to be looking at, so its bitmap is the
/// wrong size for recognition. OCR needs its own render pinned high and sized to the page's displayed
/// dimensions.</para>
/// </summary>
public sealed class OcrRenderService
{
    /// <summary>
    /// Renders page <paramref name="pageIndex"/> to a bitmap for recognition.
    ///
    /// <para>Resolution target is 300 DPI. For a Letter page (612×792 pt) the output is 2550×3300 px.</para>
    ///
    /// <para>Large-page safety fallback: a page whose longest edge would exceed 4000 px at 300 DPI is instead
    /// rendered with that edge pinned to 4000 px, and <c>WithAspectRatio = true</c> preserves the page's
    /// intrinsic aspect ratio.</para>
    ///
    /// <para>Returns null when rendering fails.</para>
    /// </summary>
    public async Task<SKBitmap?> RenderForOcrAsync(
        byte[] pdfBytes,
        int pageIndex,
        double displayedWidthPt,
        double displayedHeightPt,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        return await Task.Run<SKBitmap?>(() =>
        {
            try
            {
                double longestPt = Math.Max(displayedWidthPt, displayedHeightPt);
                // Guard against a projected longest edge above 4000 px:
                //   • Unknown/zero geometry → use the 300 DPI configuration and let pdfium pick.
                //   • Known geometry that would exceed the cap → pin the longest edge to the cap and let
                //     `WithAspectRatio = true` preserve the page's intrinsic ratio.
                const int FallbackLongEdgePx = OcrConstants.MaxLongEdgePx;
                // 72 points make one inch, so a Letter page's 792 pt long edge projects to 11 in ×
                // 300 = 3300 px, which stays on the DPI path; anything past 960 pt takes the
                // pinned-edge path.
                double projectedLongEdgePx = longestPt / 72.0 * OcrConstants.RenderDpi;
                // Zero or negative geometry always takes the DPI path, so an unreadable page box
                // never feeds a pinned size derived from it.
                bool useDpiPath = longestPt <= 0 || projectedLongEdgePx <= FallbackLongEdgePx;

                // A square page counts as landscape here and so pins its width.
                bool portrait = displayedWidthPt < displayedHeightPt;
                var options = new RenderOptions
                {
                    WithAnnotations = false,
                    WithFormFill = false,
                    BackgroundColor = SKColors.White,
                    AntiAliasing = PdfAntiAliasing.All,
                    // DPI path: viewport = (w_pt / 72 × dpiX, h_pt / 72 × dpiY).
                    // Width/Height path: pin the longest edge and let WithAspectRatio keep the ratio.
                    Dpi = useDpiPath ? OcrConstants.RenderDpi : 72,
                    WithAspectRatio = !useDpiPath,
                    Width = useDpiPath || portrait ? (int?)null : FallbackLongEdgePx,
                    Height = useDpiPath || !portrait ? (int?)null : FallbackLongEdgePx,
                };
                // Only one of Width or Height is set on the fallback path, so the other edge
                // follows from the page ratio; a 1000×2000 pt page pins height to 4000 px and gets
                // about 2000 px of width.
                return Conversion.ToImage(pdfBytes, pageIndex, null, options);
            }
            catch
            {
                // Render failure → return null so the caller counts the page as unread.
                return null;
            }
        }, ct).ConfigureAwait(false);
    }
}
