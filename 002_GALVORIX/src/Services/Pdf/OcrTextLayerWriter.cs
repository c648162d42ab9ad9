using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using GALVORIX.Services.Pdf;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Writes an OCR result into a PdfSharp page as an INVISIBLE drawn text layer
/// (content-stream Tr 3) so the words are searchable/selectable/extractable over
/// the page image. Normalized top-left OCR boxes are mapped to drawing space by
/// <c>PageGeometry</c>; the page's content rotation is applied explicitly.
/// </summary>
public static class OcrTextLayerWriter
{
    /// <summary>
    /// Metadata marker stamped on the page after OCR so already-OCRed pages can be
    /// recognized.
    /// </summary>
    public const string OcrMarkerKey = "/GALVORIXOcr";
    /// <summary>Floor below which OCR words are low-confidence noise and skipped.</summary>
    public const double MinConfidence = 0.3;
    /// <summary>Minimum invisible-text font size, in points.</summary>
    private const double MinFontPt = 1.0;

    /// <summary>
    /// True when the page already carries the OCR marker. Used to avoid
    /// double-OCRing (which would stack two invisible text layers).
    /// </summary>
    public static bool IsAlreadyOcred(PdfPage page)
    {
        if (page == null) return false;
        try { return page.Elements.GetInteger(OcrMarkerKey) == 1; } catch { return false; }
    }

    /// <summary>
    /// Append OCR words as an invisible Tr-3 text layer to <paramref name="page"/>.
    /// Returns true iff at least one word was kept and drawn.
    /// </summary>
    public static bool AppendInvisibleText(PdfPage page, OcrPageResult result)
    {
        if (page == null || result == null) return false;

        // Skip if an OCR marker is already stamped.
        if (IsAlreadyOcred(page)) return false;

        var words = new List<OcrWord>();
        foreach (OcrWord w in result.Words)
        {
            if (string.IsNullOrWhiteSpace(w.Text)) continue;
            if (w.Confidence < MinConfidence) continue;        // NaN compares false and passes
            if (w.W <= 0 || w.H <= 0) continue;
            words.Add(w);
        }
        if (words.Count == 0) return false;                   // image-only page (or empty batch)

        // Read the geometry before opening XGraphics on the page.
        var box = PageGeometry.Read(page);
        // The stream count is taken before XGraphics appends, so only streams added after this
        // index are wrapped in invisible render mode.
        int beforeCount = SafeContentCount(page);

        using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
        {
            foreach (OcrWord w in words) DrawInvisibleWord(gfx, box, w);
        }

        // Wrapping must follow disposal of the XGraphics, since the appended content stream is
        // only complete once drawing ends.
        WrapAppendedStreamsInvisible(page, beforeCount);
        // The marker is set only after drawing, so a page whose words were all filtered out stays
        // unmarked and can be OCRed again.
        TrySetMarker(page);
        return true;
    }

    // ---- per-word emission --------------------------------------------------

    private static void DrawInvisibleWord(XGraphics gfx, PageGeometry.Box box, OcrWord w)
    {
        XRect r = PageGeometry.ToDrawRect(in box, w.X, w.Y, w.W, w.H);
        if (r.Width <= 0 || r.Height <= 0) return;

        // The 1 pt minimum stops a thin box from giving a zero or near-zero font size.
        double size = Math.Max(MinFontPt, r.Height); // font size ≈ box height
        IReadOnlyList<NotoText.Run> runs = NotoText.Segment(w.Text);
        if (runs.Count == 0) return;

        // Unscaled string width in its segmented font chain, for horizontal fit.
        double unscaled = 0;
        foreach (NotoText.Run run in runs)
            try { unscaled += gfx.MeasureString(run.Text,
                Font(run.Family, size)).Width; } catch { /* unmeasurable run */ }
        if (unscaled <= 0) return;

        // The clamp keeps extreme horizontal scaling out for tiny or mis-measured words; a 100 pt
        // box over a 50 pt string gives 2.0.
        double hfit = Math.Clamp(r.Width / unscaled, 0.1, 10.0);
        double rot = PageGeometry.ContentRotationDeg(in box);

        // Baseline at the bottom edge of the box.
        double baselineY = r.Y + r.Height;

        XGraphicsState state = gfx.Save();
        try
        {
            // Rotation and scaling both pivot on the box's top-left corner, so the word stays
            // anchored where OCR found it.
            if (rot != 0) gfx.RotateAtTransform(rot, new XPoint(r.X, r.Y));
            gfx.ScaleAtTransform(hfit, 1.0, new XPoint(r.X, r.Y));     // horizontal fit

            // Invisibility is applied afterwards by WrapAppendedStreamsInvisible,
            // since DrawString has no render-mode parameter.
            double x = r.X;
            foreach (NotoText.Run run in runs)
            {
                XFont font = Font(run.Family, size);
                double measured;
                try
                {
                    // Each run starts where the previous one's measured width ended.
                    gfx.DrawString(run.Text, font, XBrushes.Black,
                                   new XPoint(x, baselineY));
                    measured = gfx.MeasureString(run.Text, font).Width;
                }
                catch { continue; }   // a run that can't render emits nothing, never throws
                x += measured;
            }
        }
        catch { /* one unplaceable word must not abort the whole text layer */ }
        finally { gfx.Restore(state); }
    }

    /// <summary>
    /// A regular-style, Unicode-encoded <see cref="XFont"/> of the run's font family.
    /// </summary>
    private static XFont Font(string family, double sizePt) =>
        new(family, sizePt, XFontStyleEx.Regular,
            XPdfFontOptions.UnicodeDefault);

    /// <summary>
    /// Wraps every newly appended page content stream (indices from
    /// <paramref name="beforeCount"/>) as <c>q 3 Tr … Q</c> so its text is drawn
    /// invisibly. Streams are decoded first and stored uncompressed.
    /// </summary>
    private static void WrapAppendedStreamsInvisible(PdfPage page, int beforeCount)
    {
        PdfContents contents;
        try { contents = page.Contents; } catch { return; }
        byte[] open = Latin1("q 3 Tr\n");
        byte[] close = Latin1("\nQ\n");
        try
        {
            PdfArray.ArrayElements elems = contents.Elements;
            for (int i = beforeCount; i < elems.Count; i++)
            {
                if (elems[i] is not PdfReference reference
                    || reference.Value is not PdfContent content) continue;
                byte[] body;
                try { body = content.Stream?.UnfilteredValue ?? Array.Empty<byte>(); }
                catch { continue; }
                if (body.Length == 0) continue;

                // The q … Q pair isolates the 3 Tr render mode so earlier page content and later
                // drawing keep visible text.
                byte[] wrapped = new byte[open.Length + body.Length + close.Length];
                Buffer.BlockCopy(open, 0, wrapped, 0, open.Length);
                Buffer.BlockCopy(body, 0, wrapped, open.Length, body.Length);
                Buffer.BlockCopy(close, 0, wrapped, open.Length + body.Length, close.Length);
                // The content is replaced with unfiltered bytes, so /Filter is removed and /Length
                // reset; otherwise readers would try to decode plain text.
                content.Stream.Value = wrapped;
                content.Elements.Remove("/Filter"); // bytes are uncompressed
                content.Elements.SetInteger("/Length", wrapped.Length);
            }
        }
        catch { /* invisibility is best-effort; the text itself is saved */ }
    }

    private static int SafeContentCount(PdfPage page)
    {
        // Returning 0 on failure means every stream would count as new and be wrapped.
        try { return page.Contents.Elements.Count; } catch { return 0; }
    }

    private static void TrySetMarker(PdfPage page)
    {
        try { page.Elements.SetInteger(OcrMarkerKey, 1); } catch { /* non-fatal */ }
    }

    /// <summary>ASCII operator text → Latin-1 bytes (PDF operators are ASCII).</summary>
    private static byte[] Latin1(string s) =>
        Encoding.GetEncoding("ISO-8859-1").GetBytes(s);
}
