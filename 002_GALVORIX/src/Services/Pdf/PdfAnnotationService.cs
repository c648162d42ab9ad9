using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using MediaColor = System.Windows.Media.Color;

namespace GALVORIX.Services.Pdf
{
    /// <summary>
    /// Renders annotations with PDFsharp so they are genuinely merged into the
    /// page content.
    ///
    /// Normalised (top-down) viewport fractions are mapped to PDFsharp points
    /// through the page geometry before drawing, so annotations appear where the
    /// user placed them in the rendered viewer.
    /// </summary>
    internal static class PdfAnnotationService
    {
        /// <summary>
        /// Burns highlights, ink, notes, whiteout rectangles and replacement text into the document.
        /// Notes and text replacements are drawn with <see cref="NotoText"/>.
        /// </summary>
        public static void FlattenAnnotations(PdfDocument document, IReadOnlyList<PdfAnnotationItem> annotations)
        {
            if (annotations is null || annotations.Count == 0)
            {
                return;
            }

            // Group by page so the XGraphics context is created once per page
            // rather than once per annotation.
            foreach (IGrouping<int, PdfAnnotationItem> pageGroup in annotations.GroupBy(a => a.PageIndex))
            {
                int pageIndex = pageGroup.Key;
                // Annotations whose page index is outside the document are skipped without any
                // error, so stale marks cannot fail the save.
                if (pageIndex < 0 || pageIndex >= document.PageCount)
                {
                    continue;
                }

                PdfPage page = document.Pages[pageIndex];
                using XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                foreach (PdfAnnotationItem item in pageGroup)
                {
                    // Unknown kinds fall through the switch and are ignored. Items are drawn in
                    // list order, so a later whiteout covers earlier marks on the same page.
                    switch (item.Kind)
                    {
                        case AnnotationKind.Highlight:
                            DrawHighlight(gfx, page, item);
                            break;
                        case AnnotationKind.Ink:
                            DrawInk(gfx, page, item);
                            break;
                        case AnnotationKind.Note:
                            DrawNote(gfx, page, item);
                            break;
                        case AnnotationKind.Whiteout:
                            DrawWhiteout(gfx, page, item);
                            break;
                        case AnnotationKind.ReplacementText:
                            DrawReplacementText(gfx, page, item);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Highlight is meant to read as translucent marker ink over the
        /// existing content — draw a flat rectangle at ~38% alpha so the
        /// underlying text shows through.
        /// </summary>
        private static void DrawHighlight(XGraphics gfx, PdfPage page, PdfAnnotationItem item)
        {
            var box = PageGeometry.Read(page);
            XRect rect = PageGeometry.ToDrawRect(in box, item.NormX, item.NormY, item.NormWidth, item.NormHeight);
            // A degenerate or inverted rectangle after mapping is dropped rather than drawn.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            // An alpha of 96 out of 255 is about 38% opacity.
            var brush = new XSolidBrush(ToXColor(item.Color, 96));
            gfx.DrawRectangle(brush, rect);
        }

        private static void DrawInk(XGraphics gfx, PdfPage page, PdfAnnotationItem item)
        {
            // An empty point list draws nothing. DrawLines needs at least two points, so a single
            // point is drawn as a dot instead.
            if (item.Points.Count < 2)
            {
                // Single-point strokes still need to show — draw a small dot.
                if (item.Points.Count == 1)
                {
                    var box0 = PageGeometry.Read(page);
                    XPoint pStay = PageGeometry.ToDrawPoint(in box0, item.Points[0].NormX, item.Points[0].NormY);
                    var dotBrush = new XSolidBrush(ToXColor(item.Color, 255));
                    // The dot is 2.2 points across and centred on the point, roughly matching the
                    // 2-point ink pen width.
                    gfx.DrawEllipse(dotBrush, pStay.X - 1.1, pStay.Y - 1.1, 2.2, 2.2);
                }
                return;
            }

            var pen = new XPen(ToXColor(item.Color, 255), 2.0d)
            {
                LineCap = XLineCap.Round,
                LineJoin = XLineJoin.Round,
            };

            var box = PageGeometry.Read(page);
            XPoint[] pts = item.Points.Select(pt => PageGeometry.ToDrawPoint(in box, pt.NormX, pt.NormY)).ToArray();
            gfx.DrawLines(pen, pts);
        }

        private static void DrawNote(XGraphics gfx, PdfPage page, PdfAnnotationItem item)
        {
            var box = PageGeometry.Read(page);
            XRect rect = PageGeometry.ToDrawRect(in box, item.NormX, item.NormY, item.NormWidth, item.NormHeight);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            double angleDeg = PageGeometry.ContentRotationDeg(in box);
            XGraphicsState state = gfx.Save();
            if (angleDeg != 0)
            {
                // Rotating about the rectangle's top-left corner turns the note with the page's
                // content rotation, so on a rotated page its text reads the same way as the page
                // text.
                gfx.RotateAtTransform(angleDeg, new XPoint(rect.X, rect.Y));
            }

            // The fill at alpha 56 (about 22%) keeps the page visible under the note, while the
            // border at 235 stays nearly opaque.
            var fill = new XSolidBrush(ToXColor(item.Color, 56));
            var ring = new XPen(ToXColor(item.Color, 235), 1.0d);
            gfx.DrawRectangle(ring, fill, rect);

            double dispH = PageGeometry.DisplayedH(in box);
            bool hasWrap = item.NoteFontFraction > 0;
            // When a font fraction was stored, the size comes from that fraction of the displayed
            // page height. Otherwise it comes from the note box height in displayed points.
            double size = hasWrap
                ? TextEditGeometry.NoteFontSizeFromFraction(item.NoteFontFraction, dispH)
                : TextEditGeometry.NoteFontSize(item.NormHeight * dispH);

            if (hasWrap && !string.IsNullOrEmpty(item.NoteDisplayText))
            {
                // Already wrapped at the handle width — draw line-by-line so
                // word-wrapping does not reflow and expand past the right edge.
                string[] lines = item.NoteDisplayText.Replace("\r\n", "\n").Split('\n');
                // Clipping to the note rectangle keeps pre-wrapped lines that are slightly too
                // long from spilling outside the visible box; the clip is undone by the Restore
                // below.
                gfx.IntersectClip(rect);
                NotoText.DrawNoteBody(gfx, lines, rect, size, XColors.Black);
            }
            else
            {
                // An empty or whitespace-only note still shows the word "Note" so the box is never
                // blank.
                string text = string.IsNullOrWhiteSpace(item.Text) ? "Note" : item.Text.Trim();
                // Insets of 4 points left and right and 3 points top and bottom keep the text off
                // the border. Math.Max keeps the box at least 1 point, so a box narrower than 8
                // points still gives a positive clip.
                var inner = new XRect(rect.X + 4, rect.Y + 3, Math.Max(1, rect.Width - 8), Math.Max(1, rect.Height - 6));
                gfx.IntersectClip(inner);
                NotoText.DrawRuns(gfx, text, inner, size, XColors.Black, centerVertically: false);
            }
            // Restore must run after every draw on this page's shared XGraphics, or the rotation
            // and clip would carry over to every later annotation on the same page.
            gfx.Restore(state);
        }

        private static void DrawWhiteout(XGraphics gfx, PdfPage page, PdfAnnotationItem item)
        {
            var box = PageGeometry.Read(page);
            XRect rect = PageGeometry.ToDrawRect(in box, item.NormX, item.NormY, item.NormWidth, item.NormHeight);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            gfx.DrawRectangle(XBrushes.White, rect);
        }

        /// <summary>
        /// Draws replacement text in black inside the edited area.
        /// </summary>
        private static void DrawReplacementText(XGraphics gfx, PdfPage page, PdfAnnotationItem item)
        {
            // Whitespace-only replacement text draws nothing. Any whiteout that covers the area is
            // a separate item.
            if (string.IsNullOrWhiteSpace(item.Text))
            {
                return;
            }

            var sourceBox = PageGeometry.Read(page);
            XRect rect = PageGeometry.ToDrawRect(in sourceBox, item.NormX, item.NormY, item.NormWidth, item.NormHeight);
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            double angleDeg = PageGeometry.ContentRotationDeg(in sourceBox);
            XGraphicsState state = gfx.Save();
            if (angleDeg != 0)
            {
                gfx.RotateAtTransform(angleDeg, new XPoint(rect.X, rect.Y));
            }

            // The point size is derived from the box height and the draw box is
            // computed from the rectangle the user asked for.
            double size = TextEditGeometry.ReplacementFontSizePt(rect.Height);
            (double x, double y, double width, double height) area = TextEditGeometry.ReplacementDrawBox(
                rect.X, rect.Y, rect.Width, rect.Height, size, 10000d);
            NotoText.DrawRuns(
                gfx,
                item.Text.Trim(),
                new XRect(area.x, area.y, area.width, area.height),
                size,
                XColors.Black,
                centerVertically: false);
            // Restoring here pops the rotation so annotations drawn after this one on the same
            // page are placed without it.
            gfx.Restore(state);
        }

        /// <summary>
        /// Reads AcroForm fields from a PDF on disk. Implemented on <see cref="PdfFormFiller"/>.
        /// </summary>
        public static IReadOnlyList<FormFieldInfo> ReadFields(string path)
        {
            return PdfFormFiller.ReadFields(path);
        }

        public static IReadOnlyList<FormFieldInfo> ReadFields(PdfDocument document)
        {
            return PdfFormFiller.ReadFields(document);
        }

        /// <summary>
        /// Applies AcroForm edits to the document. Implemented on <see cref="PdfFormFiller"/>.
        /// </summary>
        public static void ApplyFieldEdits(PdfDocument document, IReadOnlyList<FormFieldEdit> edits)
        {
            PdfFormFiller.ApplyFieldEdits(document, edits);
        }

        public static bool HasExistingSignature(string path)
        {
            return PdfFormFiller.HasExistingSignature(path);
        }

        private static XColor ToXColor(MediaColor c, int alpha)
        {
            // Alpha is clamped to 0..255 so out-of-range values cannot throw.
            return XColor.FromArgb(Math.Clamp(alpha, 0, 255), c.R, c.G, c.B);
        }
    }
}
