using System;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using GALVORIX.Services.Pdf.Fonts;

namespace GALVORIX.Services.Pdf.Ocr;

public static class OcrTextLayerWriter
{
    /// <summary>
    /// Returns true only when at least one word was drawn; false for an empty result, when every
    /// word is skipped or fails, and the page is then left unmarked.
    /// </summary>
    public static bool AppendInvisibleText(PdfPage page, OcrPageResult result)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(result);

        // The bundled Noto resolver covers non-Latin OCR words. Register the resolver first.
        BravelyNotoFontResolver.EnsureRegistered();

        // The resolver is registered before this early return, so even an empty result leaves
        // fonts set up for later drawing.
        if (result.Words.Count == 0)
        {
            return false;
        }

        var box = PageGeometry.Read(page);
        // Fully transparent brush, but transparency alone still leaves painted glyphs; the `3 Tr`
        // wrap below is what makes the layer invisible.
        var invisibleBrush = new XSolidBrush(XColor.FromArgb(0, 0, 0, 0));

        // Remember how many content streams the page had before the OCR layer is drawn,
        // so the stream XGraphics appends can be found and wrapped afterwards.
        int contentCountBefore = CountContents(page);
        bool drewAny = false;

        using (var gfx = XGraphics.FromPdfPage(page))
        {
            foreach (var word in result.Words)
            {
                // Confidence is on a 0..1 scale here, so 0.3 drops words Tesseract scored under
                // 30.
                if (string.IsNullOrWhiteSpace(word.Text) || word.Confidence < OcrConstants.MinConfidence)
                {
                    continue;
                }

                try
                {
                    var rect = PageGeometry.ToDrawRect(box, word.X, word.Y, word.W, word.H);
                    // A word whose box collapses to zero width or height after mapping is skipped
                    // rather than drawn at a degenerate size.
                    if (rect.Width <= 0 || rect.Height <= 0)
                    {
                        continue;
                    }

                    // Keep OCR words readable: rotate only this word's upright text
                    // into the rotated content space instead of rotating glyph paths.
                    DrawWordUpright(gfx, box, rect, word.Text, invisibleBrush);
                    drewAny = true;
                }
                catch
                {
                    // Best-effort per word — one bad word won't abort the rest of the
                    // page's OCR text layer.
                }
            }
        }

        // Nothing was drawn, so the appended stream is left unwrapped and the page unmarked,
        // letting a later pass try again.
        if (!drewAny)
        {
            return false;
        }

        // Wrap the appended OCR layer in `q 3 Tr ... Q` so the whole layer is text rendering
        // mode 3 — invisible, yet still selectable/searchable.
        WrapTrailingContentInvisible(page, contentCountBefore);

        // Marking happens only after a successful draw, so IsAlreadyOcrd never reports a page that
        // got no text.
        MarkOcrd(page);
        return true;
    }

    /// <summary>
    /// Returns 0 if enumeration throws; the wrap step then treats any stream count above zero as
    /// new.
    /// </summary>
    private static int CountContents(PdfPage page)
    {
        try
        {
            int n = 0;
            foreach (var _ in page.Contents)
            {
                n++;
            }
            return n;
        }
        catch
        {
            return 0;
        }
    }

    // Prepends `q 3 Tr` (text rendering mode invisible) and appends `Q` to the last content
    // stream of the page, which is the OCR layer just added. Best-effort: on any failure the
    // page keeps its unwrapped layer.
    private static void WrapTrailingContentInvisible(PdfPage page, int contentCountBefore)
    {
        try
        {
            // The OCR layer is the last content stream XGraphics appended to this page.
            PdfContent? ocrContent = null;
            int idx = 0;
            int count = 0;
            foreach (var _ in page.Contents)
            {
                count++;
            }
            // No new stream means XGraphics wrote into an existing one, which is not wrapped, so
            // the original content never gets `3 Tr` forced on it.
            if (count <= contentCountBefore)
            {
                return;
            }
            foreach (var content in page.Contents)
            {
                // Only the very last stream is wrapped, on the rule that XGraphics appends its
                // output at the end.
                if (idx == count - 1)
                {
                    ocrContent = content;
                    break;
                }
                idx++;
            }
            if (ocrContent is null)
            {
                return;
            }

            var stream = ocrContent.Stream;
            if (stream is null)
            {
                return;
            }
            var existing = stream.UnfilteredValue;
            if (existing is null || existing.Length == 0)
            {
                return;
            }

            // `q`/`Q` save and restore graphics state, so the invisible text mode ends with this
            // stream and does not leak into anything drawn after it.
            byte[] prefix = System.Text.Encoding.ASCII.GetBytes("q 3 Tr\n");
            byte[] suffix = System.Text.Encoding.ASCII.GetBytes("\nQ");
            byte[] combined = new byte[prefix.Length + existing.Length + suffix.Length];
            System.Buffer.BlockCopy(prefix, 0, combined, 0, prefix.Length);
            System.Buffer.BlockCopy(existing, 0, combined, prefix.Length, existing.Length);
            System.Buffer.BlockCopy(suffix, 0, combined, prefix.Length + existing.Length, suffix.Length);
            // Store the wrapped bytes and compress them again.
            stream.Value = combined;
            // Value holds the raw bytes; Zip recompresses them so the stored stream is filtered
            // again.
            stream.Zip();
        }
        catch
        {
            // Best-effort: a page with an un-wrapped-but-valid OCR layer is still a working
            // (text-present) document — never throw out of the OCR write path.
        }
    }

    private static void DrawWordUpright(XGraphics gfx, PageGeometry.Box box, XRect rect, string text, XBrush brush)
    {
        switch (box.Rotation)
        {
            case 0:
                DrawWordInRect(gfx, rect, text, brush);
                break;
            // At 180 the rect's shape is unchanged, so the word is turned about its own centre and
            // stays in place.
            case 180:
            {
                var center = new XPoint(rect.X + rect.Width / 2.0, rect.Y + rect.Height / 2.0);
                var state = gfx.Save();
                gfx.RotateAtTransform(180, center);
                DrawWordInRect(gfx, rect, text, brush);
                gfx.Restore(state);
                break;
            }
            default:
            {
                // 90 or 270: rotate the text by the content rotation about the rect's
                // top-left, and draw upright into a swapped rect; the swapped rect is
                // shifted so it lands on the correct content band for each rotation.
                var origin = new XPoint(rect.X, rect.Y);
                var state = gfx.Save();
                gfx.RotateAtTransform(PageGeometry.ContentRotationDeg(box), origin);
                // Width and height swap because the text runs across the rotated band. For a rect
                // at (100, 200) of size 50x10 with rotation 90, swapped is (100, 150, 10, 50).
                XRect swapped = box.Rotation == 90
                    ? new XRect(rect.X, rect.Y - rect.Width, rect.Height, rect.Width)
                    : new XRect(rect.X - rect.Height, rect.Y, rect.Height, rect.Width);
                DrawWordInRect(gfx, swapped, text, brush);
                gfx.Restore(state);
                break;
            }
        }
    }

    // Draws a single upright word into its rect with the bundled Noto via NotoText, so OCR
    // text in non-Latin scripts uses real glyphs even though the layer is invisible.
    private static void DrawWordInRect(XGraphics gfx, XRect rect, string text, XBrush brush)
    {
        var color = XColor.FromArgb(0, 0, 0, 0);

        // Font size derived from the rect height, clamped to 4..96.
        var fontSize = Math.Max(4.0, Math.Min(rect.Height, 96.0));
        NotoText.DrawInBox(
            gfx,
            text,
            rect.X,
            rect.Y,
            rect.Width,
            rect.Height,
            null,
            NotoText.Align.Left,
            color,
            fontSize);
    }

    private static void MarkOcrd(PdfPage page)
    {
        try
        {
            // Custom page key, read back by IsAlreadyOcrd to skip pages already given a text
            // layer.
            page.Elements.SetInteger("/GALVORIXOcr", 1);
        }
        catch
        {
            // Best-effort: an unmarked page just gets OCR'd again.
        }
    }

    public static bool IsAlreadyOcrd(PdfPage page)
    {
        // Both reads can throw on a damaged dictionary; an unmarked page just gets OCR'd again.
        try
        {
            // The key must exist and equal 1; any other value counts as unmarked.
            return page.Elements.ContainsKey("/GALVORIXOcr")
                && page.Elements.GetInteger("/GALVORIXOcr") == 1;
        }
        catch
        {
            return false;
        }
    }

}
