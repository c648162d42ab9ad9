/*
 * Paints, with SkiaSharp, the on-page chrome for placed text and form fields. DrawEditorText
 * renders a live text editor from its layout, mapping PDF-unit positions to pixels through the
 * page map. DrawFrameChrome and DrawFieldChrome take geometry already in view-up pixels, convert
 * each rectangle with Map.FromViewUp and compose it from the small primitives below, with
 * DrawBadge as the shared disc-and-glyph painter. DrawFields and DrawFieldsForThumbnail walk the
 * view model's paintable fields and hand each to DrawField, which clips to the field and restores
 * the canvas afterwards. A field drag in progress, held in _fieldDrag, moves both the painted
 * field and its focus chrome to the preview rectangle.
 */
using System;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using Galvorix.Core.Color;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Text;
using SkiaSharp;

using Rect = Galvorix.Core.Geometry.RectD;
using Map = GALVORIX.Services.Pdf.PlacedTextPainter.PageMap;

namespace GALVORIX.Gtk;

internal sealed partial class PlacedTextView
{
    /// <summary>
    /// Paints in a fixed order: border, then selection wash, text, composition underline, empty-box
    /// hint, ghost completion and caret. Each later layer lands on top of the earlier ones, so the
    /// wash sits under the glyphs and the caret over everything.
    /// </summary>
    private void DrawEditorText(SKCanvas canvas, Map map, PlacedTextEditor ed)
    {
        TextEditorLayout lay = ed.Layout();

        // The border is drawn only when the editor has one and LiveFrame yields a frame for the
        // current layout; otherwise this step is skipped.
        if (ed.Border is { } border &&
            TextBorderGeometry.LiveFrame(lay, border) is { } frame)
        {
            DrawBorder(canvas, map, frame, border);
        }
        TextFont font = lay.Font;
        SKColor ink = ToSk(ed.Style.Color);
        // The rounded ascender and the negated descender give the band's height above and below
        // each baseline. Adding startPdf to the baseline gives the top edge and subtracting endPdf
        // gives the bottom edge, so selection and caret share one vertical extent.
        double startPdf = TextFont.Ceil(font.Ascender), endPdf = TextFont.Ceil(-font.Descender);
        // The selection's wash, one band per laid-out span.
        if (ed.HasSelection && ed.Preedit.Length == 0)
        {
            using SKPath wash = new();
            // SelectionSpans yields one (band, x0, x1) piece per laid-out line the range touches.
            // Every piece is added to the same path, so the whole selection is filled by a single
            // draw.
            foreach ((int band, double x0, double x1) in lay.SelectionSpans(ed.SelStart, ed.SelEnd))
            {
                double b = lay.Baseline(band);
                (double x0p, double y0) = map.ToPx(x0, b + startPdf);
                (double x1p, double y1) = map.ToPx(x1, b - endPdf);
                // The width is at least one pixel, so a zero-width span still shows as a sliver.
                wash.AddRect(SKRect.Create((float)x0p, (float)y0, (float)Math.Max(1, x1p - x0p), (float)(y1 - y0)));
            }
            // Winding fill keeps overlapping rectangles filled, where even-odd would cut holes in
            // them. Drawing one path means overlaps are not blended twice.
            wash.FillType = SKPathFillType.Winding;
            using SKPaint washPaint = new() { Color = SelectionWash, IsAntialias = true };
            canvas.DrawPath(wash, washPaint);
        }
        // Each line is drawn from its own StartX on its band's baseline.
        foreach (LaidOutLine ln in lay.Lines)
        {
            DrawWords(canvas, map, font, ln.Text, ln.StartX, lay.Baseline(ln.Band), ink);
        }
        // The in-progress composition, underlined.
        if (ed.Preedit.Length > 0)
        {
            // The composition already rendered; re-drawing it would
            // bold it. Only the underline here.
            using SKPaint underline = new()
            {
                Color = ink, StrokeWidth = 1, IsAntialias = true, Style = SKPaintStyle.Stroke,
            };

            (int preeditStart, int preeditEnd) = ed.PreeditRange;
            // The composition is underlined span by span, using the same span logic as the
            // selection but over PreeditRange.
            foreach ((int band, double x0, double x1) in lay.SelectionSpans(preeditStart, preeditEnd))
            {
                double b = lay.Baseline(band);
                (double lx0, double ly) = map.ToPx(x0, b - Math.Max(1, endPdf * 0.5));
                // Only the x is taken from the second point, so both ends share the first point's
                // y and the line stays level.
                double lx1 = map.ToPx(x1, b).Item1;
                canvas.DrawLine((float)lx0, (float)ly, (float)lx1, (float)ly, underline);
            }
        }

        // The hint appears only while the displayed text is empty, and it sits on band 0's
        // baseline.
        if (ed.DisplayText.Length == 0)
        {
            // An empty box shows a faint hint, placed by the box's own
            // alignment so it sits where the caret does.
            const string Hint = "Type here";
            // StartXs gets a single entry pairing 0 with the hint's width, plus the lanes,
            // alignment and WidthIsSet flag, and returns one start x per entry. Index 0 takes the
            // only one.
            double hx = TextBoxAlignmentLayout.StartXs(
                new[] { (0, font.Width(Hint)) }, ed.Lanes, ed.Alignment, ed.WidthIsSet)[0];
            DrawWords(canvas, map, font, Hint, hx, lay.Baseline(0), ink, 89);
        }
        // The suggested completion, faint, from the caret on; only as much
        // as fits before the lane's end.
        if (ed.GhostSuffix() is { } ghost)
        {
            (int k, double cx) = lay.Caret(ed.DisplayCaret);
            // The room left on the caret's lane is the lane end minus the caret x. For example,
            // EndX 200 with the caret at 150 leaves 50 units for Visible to fill with ghost text.
            double free = ed.Lanes.Lane(k).EndX - cx;
            string shown = TextBoxGhost.Visible(ghost, t => font.Width(t), free).Item1;
            // When nothing fits, the ghost is not drawn at all.
            if (shown.Length > 0)
            {
                DrawWords(canvas, map, font, shown, cx, lay.Baseline(k), ink, 115);
            }
        }
        // The caret shows only during the blink-on phase and only when there is no selection. A
        // selection shows its wash instead.
        if (_caretOn && !ed.HasSelection)
        {
            (int k, double cx) = lay.Caret(ed.DisplayCaret);
            // The caret runs from the ascender line to the descender line of its band, matching
            // the selection height.
            double b = lay.Baseline(k);
            (double lx, double y0) = map.ToPx(cx, b + startPdf);
            double y1 = map.ToPx(cx, b - endPdf).Item2;
            using SKPaint caret = new() { Color = Ink, StrokeWidth = 1.5f, IsAntialias = true };
            // Snap to the pixel centre so the stroke stays crisp.
            float cxs = (float)(Math.Round(lx) + 0.5);
            // Snapping works like this: lx 10.3 rounds to 10 and the stroke is centred at 10.5.
            canvas.DrawLine(cxs, (float)y0, cxs, (float)y1, caret);
        }
    }

    /// <summary>
    /// Every part of the geometry is optional and drawn only when present. A null frame rectangle
    /// suppresses everything, handles and badges included. The value of turn reaches the badges
    /// only.
    /// </summary>
    private static void DrawFrameChrome(SKCanvas canvas, TextFrameGeometry g,
        bool favorite, int turn = 0)
    {
        if (g.FrameRect.IsNull)
        {
            return;
        }

        // The frame is converted from view-up coordinates into the canvas's pixel rectangle.
        SKRect frame = Map.FromViewUp(g.FrameRect);
        // Round the frame to whole pixels first so the outline lands on
        // the grid.
        SKRect box = SKRect.Create(
            (float)Math.Round(frame.Left) + 0.5f, (float)Math.Round(frame.Top) + 0.5f,
            (float)Math.Round(frame.Width), (float)Math.Round(frame.Height));
        // Rounding puts the outline on the pixel grid. For example, left 10.4 becomes 10.5 and
        // width 99.6 becomes 100.
        float r = (float)g.Size.CornerRadius;
        // The keyline first, the accent over it; a filled body would hide
        // the text as it is typed.
        using (SKPaint key = new() { Color = Keyline, StrokeWidth = 1, Style = SKPaintStyle.Stroke, IsAntialias = true })
        {
            SKRect o = box;

            // The keyline sits 1.5 px outside the accent rule. Its corner radius grows by the same
            // 1.5, so the two rounded corners stay concentric.
            o.Inflate(1.5f, 1.5f);
            canvas.DrawRoundRect(o, r + 1.5f, r + 1.5f, key);
        }
        using (SKPaint rule = new() { Color = Accent, StrokeWidth = 2, Style = SKPaintStyle.Stroke, IsAntialias = true })
        {
            canvas.DrawRoundRect(box, r, r, rule);
        }
        // The corner identity is ignored; every corner handle is drawn the same way.
        foreach ((FrameCorner _, Rect rectUp) in g.CornerHandles)
        {
            DrawCorner(canvas, Map.FromViewUp(rectUp));
        }

        if (g.WidthStartHandle is { } wsUp)
        {
            DrawPill(canvas, Map.FromViewUp(wsUp));
        }

        if (g.WidthEndHandle is { } weUp)
        {
            DrawPill(canvas, Map.FromViewUp(weUp));
        }

        // The grip index is ignored; each line grip gets the same dotted grip.
        foreach ((int _, Rect gripUp) in g.LineGrips)
        {
            DrawGrip(canvas, Map.FromViewUp(gripUp));
        }

        if (g.LaneStartTab is { } lsTab)
        {
            DrawLaneTab(canvas, Map.FromViewUp(lsTab.Rect));
        }

        if (g.LaneEndTab is { } leTab)
        {
            DrawLaneTab(canvas, Map.FromViewUp(leTab.Rect));
        }

        if (g.MoveTabRect is { } mvUp)
        {
            DrawMoveTab(canvas, Map.FromViewUp(mvUp));
        }

        // The badges' glyphs turn with the page.
        if (g.ReturnBadgeRect is { } enterUp)
        {
            DrawBadge(canvas, Map.FromViewUp(enterUp), BadgeGlyph.Return, turn);
        }

        if (g.StarBadge is { } starUp)
        {
            // The favourite flag alone decides between the filled and the outlined star.
            DrawBadge(canvas, Map.FromViewUp(starUp), favorite ? BadgeGlyph.StarFilled : BadgeGlyph.Star, turn);
        }

        if (g.DeleteBadge is { } delUp)
        {
            DrawBadge(canvas, Map.FromViewUp(delUp), BadgeGlyph.Delete, turn);
        }
    }

    // Chrome primitives.
    private static SKPaint Fill(SKColor c) => new() { Color = c, Style = SKPaintStyle.Fill, IsAntialias = true };
    /// <summary>
    /// Fill and Stroke each return a new paint that the caller disposes with using. Round caps and
    /// joins apply to every glyph line drawn with a Stroke pen.
    /// </summary>
    private static SKPaint Stroke(SKColor c, float w) => new()
    {
        Color = c, Style = SKPaintStyle.Stroke, StrokeWidth = w,
        IsAntialias = true, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
    };

    private static void DrawCorner(SKCanvas canvas, SKRect r)
    {
        using SKPaint fill = Fill(SKColors.White);
        using SKPaint ring = Stroke(Accent, 2);
        // The fill is drawn before the ring, so the ring's outline stays visible over the fill.
        // The other primitives follow the same order.
        canvas.DrawOval(r, fill);
        canvas.DrawOval(r, ring);
    }

    private static void DrawPill(SKCanvas canvas, SKRect r)
    {
        using SKPaint fill = Fill(Accent);
        using SKPaint ring = Stroke(Ink, 1);
        // A radius of half the width rounds the short ends fully, giving the pill shape.
        float rad = r.Width / 2f;
        canvas.DrawRoundRect(r, rad, rad, fill);
        canvas.DrawRoundRect(r, rad, rad, ring);
    }

    private static void DrawLaneTab(SKCanvas canvas, SKRect r)
    {
        using SKPaint fill = Fill(SKColors.White);
        using SKPaint ring = Stroke(Accent, 2);
        // The lane tab has the pill's shape, but with a white body and an accent ring.
        float rad = r.Width / 2f;
        canvas.DrawRoundRect(r, rad, rad, fill);
        canvas.DrawRoundRect(r, rad, rad, ring);
    }

    private static void DrawGrip(SKCanvas canvas, SKRect r)
    {
        using SKPaint fill = Fill(Accent);
        using SKPaint ring = Stroke(Ink, 1);
        canvas.DrawRoundRect(r, 3, 3, fill);
        canvas.DrawRoundRect(r, 3, 3, ring);
        using SKPaint dot = Fill(Ink);
        float cx = r.MidX, cy = r.MidY;
        // Dot spacing scales with small grips and is capped for large ones. For a 15×30 grip, dx =
        // min(3, 3) / 1.5 = 2 and dy = min(4, 6) = 4, giving two columns at cx±2 and rows at cy−4,
        // cy and cy+4: six dots.
        float dx = Math.Min(3f, r.Width / 5f) / 1.5f, dy = Math.Min(4f, r.Height / 5f);
        for (int i = -1; i <= 1; i++)
        {
            canvas.DrawCircle(cx - dx, cy + i * dy, 1.1f, dot);
            canvas.DrawCircle(cx + dx, cy + i * dy, 1.1f, dot);
        }
    }

    private static void DrawMoveTab(SKCanvas canvas, SKRect r)
    {
        using SKPaint fill = Fill(Accent);
        using SKPaint ring = Stroke(Ink, 1);
        canvas.DrawRoundRect(r, 4, 4, fill);
        canvas.DrawRoundRect(r, 4, 4, ring);
        using SKPaint pen = Stroke(Ink, Math.Max(1.2f, r.Width / 16f));
        float cx = r.MidX, cy = r.MidY;
        // Cross-hair: one straight line per axis, each end capped by a
        // V-shaped arrow head pointing outwards.
        float span = r.Width * 0.32f, hs = r.Width * 0.1f;
        // Each arm reaches 0.32 of the width from the centre, and each arrowhead leg is 0.1 of the
        // width. A 20 px tab gives span 6.4 and head 2.
        canvas.DrawLine(cx - span, cy, cx + span, cy, pen);
        canvas.DrawLine(cx, cy - span, cx, cy + span, pen);
        // Each tuple holds a tip point and a unit vector pointing from that tip back toward the
        // centre.
        var tips = new[]
        {
            (cx - span, cy, 1f, 0f), (cx + span, cy, -1f, 0f),
            (cx, cy - span, 0f, 1f), (cx, cy + span, 0f, -1f),
        };
        foreach ((float tx, float ty, float ux, float uy) in tips)
        {
            // The two legs start at the tip and go inward, each swung sideways by the
            // perpendicular. For the left tip (ux 1, uy 0), they end at (tx+hs, ty−hs) and (tx+hs,
            // ty+hs), so the V's point faces outward.
            canvas.DrawLine(tx, ty, tx + ux * hs - uy * hs, ty + uy * hs - ux * hs, pen);
            canvas.DrawLine(tx, ty, tx + ux * hs + uy * hs, ty + uy * hs + ux * hs, pen);
        }
    }

    /// <summary>
    /// The glyphs the frame's badges draw: Return, an outlined or filled
    /// Star, and the Delete cross, in ink over the accent disc.
    /// </summary>
    private enum BadgeGlyph { Return, Star, StarFilled, Delete }

    /// <summary>
    /// Pen width scales with the badge but never drops below 1.4 px. For example, s = 28 gives 2.
    /// </summary>
    private static void DrawBadge(SKCanvas canvas, SKRect r, BadgeGlyph glyph, int turn = 0)
    {
        using SKPaint fill = Fill(Accent);
        using SKPaint ring = Stroke(Ink, 1);
        canvas.DrawOval(r, fill);
        canvas.DrawOval(r, ring);
        float cx = r.MidX, cy = r.MidY, s = r.Width;
        using SKPaint pen = Stroke(Ink, Math.Max(1.4f, s / 14f));

        // Turn the glyph with the page about the badge's centre.
        int unrotated = canvas.Save();
        try
        {
            // Rotation is skipped when turn is a whole multiple of 360. Otherwise the canvas turns
            // by −turn about the badge centre.
            if (turn % 360 != 0)
            {
                canvas.RotateDegrees(-turn, cx, cy);
            }
            DrawBadgeGlyph(canvas, glyph, cx, cy, s, pen);
        }
        finally
        {
            // Restoring to the saved count undoes the rotation even if drawing the glyph throws,
            // so the next drawing is unrotated.
            canvas.RestoreToCount(unrotated);
        }
    }

    private static void DrawBadgeGlyph(SKCanvas canvas, BadgeGlyph glyph,
        float cx, float cy, float s, SKPaint pen)
    {
        // Every glyph dimension is a fraction of the badge width s, so glyphs scale with the
        // badge.
        switch (glyph)
        {
            case BadgeGlyph.Return:
                // An "enter" arrow: down the right shaft, back along the
                // bottom, with a head.
                float rx = cx + s * 0.2f, top = cy - s * 0.2f, bot = cy + s * 0.12f;
                // For s = 20: the shaft is at cx+4, running from cy−4 to cy+2.4; the arrow tip is
                // at cx−4.4 and the head legs are 2 long.
                float hx = cx - s * 0.22f, hd = s * 0.1f;
                canvas.DrawLine(rx, top, rx, bot, pen);
                canvas.DrawLine(rx, bot, hx, bot, pen);
                // Both head legs leave the tip toward the right, one up and one down, so the head
                // points left.
                canvas.DrawLine(hx, bot, hx + hd, bot - hd, pen);
                canvas.DrawLine(hx, bot, hx + hd, bot + hd, pen);
                break;
            case BadgeGlyph.Star or BadgeGlyph.StarFilled:
                // A five-point star, outlined; the filled variant fills
                // it in ink instead.
                using (SKPath star = new())
                {
                    // The outer points sit at 0.3 s and the inner notches at 0.45 of that.
                    float ro = s * 0.3f, ri = ro * 0.45f;
                    for (int i = 0; i < 10; i++)
                    {
                        // Ten vertices, 36° apart, alternate between outer and inner radius.
                        // Starting at −90° puts the first point straight above the centre in
                        // y-down pixels.
                        double a = -Math.PI / 2 + i * Math.PI / 5;
                        float rr = i % 2 == 0 ? ro : ri;
                        SKPoint p = new(cx + (float)(Math.Cos(a) * rr), cy + (float)(Math.Sin(a) * rr));
                        if (i == 0) star.MoveTo(p); else star.LineTo(p);
                    }
                    star.Close();
                    // The filled star uses a new ink fill paint, while the outline reuses the
                    // stroke pen.
                    if (glyph == BadgeGlyph.StarFilled)
                    {
                        using SKPaint fill = Fill(Ink);
                        canvas.DrawPath(star, fill);
                    }
                    else
                    {
                        canvas.DrawPath(star, pen);
                    }
                }
                break;
            case BadgeGlyph.Delete:
                // The disc's cross.
                float rr2 = s * 0.18f;
                canvas.DrawLine(cx - rr2, cy - rr2, cx + rr2, cy + rr2, pen);
                canvas.DrawLine(cx - rr2, cy + rr2, cx + rr2, cy - rr2, pen);
                break;
        }
    }

    /// <summary>
    /// Each channel is clamped to 0–1 before scaling to a byte. For example, 1.2 becomes 255, −0.1
    /// becomes 0, and 0.5 gives 127.5, which Math.Round's default to-even rule makes 128.
    /// </summary>
    private static SKColor Sk(FieldColor c) => new(
        (byte)Math.Round(Math.Clamp(c.R, 0, 1) * 255),
        (byte)Math.Round(Math.Clamp(c.G, 0, 1) * 255),
        (byte)Math.Round(Math.Clamp(c.B, 0, 1) * 255),
        (byte)Math.Round(Math.Clamp(c.A, 0, 1) * 255));

    /// <summary>
    /// The form fields over the page: each field's background, look,
    /// border and value, clipped to the field. A field being dragged
    /// draws at its preview position.
    /// </summary>
    public void DrawFields(int pageIndex, SKCanvas canvas)
    {
        // Nothing is drawn when the page does not allow field editing or has no page map.
        if (!_vm.IsFieldEditablePage(pageIndex) || MapFor(pageIndex) is not { } map)
        {
            return;
        }
        foreach (var f in _vm.FieldsToPaint(pageIndex))
        {
            Rect rect = f.Rect;
            // Mid-drag the dragged field previews from where it's held,
            // following the pointer.
            if (_fieldDrag is { Preview: { } held } drag && f.Widget.DetectedField?.Id == drag.Before.Id)
            {
                // The dragged field is matched by its detected field's id against drag.Before.Id.
                // Only that field swaps its rectangle for the held preview.
                rect = held;
            }
            // The possibly substituted rectangle drives both the clip and the value layout.
            DrawField(canvas, map, f, rect);
        }
    }

    /// <summary>
    /// The form fields over one page's thumbnail, drawn straight into the
    /// thumbnail's own coordinates and never as being typed.
    /// <paramref name="widthPx"/> is the thumbnail's pixel width; the
    /// height follows the page's aspect.
    /// </summary>
    public void DrawFieldsForThumbnail(int pageIndex, SKCanvas canvas, double widthPx)
    {
        if (!_vm.IsFieldEditablePage(pageIndex))
        {
            return;
        }
        // Item1 of the tuple is the page box.
        Rect pageBox = _vm.PlacedTextPageBox(pageIndex).Item1;
        // The negated comparisons also reject NaN, along with zero and negative sizes.
        if (!(pageBox.Width > 0) || !(widthPx > 0))
        {
            return;
        }
        Map map = Map.For(pageBox, widthPx);
        foreach (var f in _vm.FieldsToPaint(pageIndex))
        {
            // The with expression copies the field with IsBeingTyped cleared, so thumbnails always
            // paint the stored value.
            DrawField(canvas, map, f with { IsBeingTyped = false }, f.Rect);
        }
    }

    private static void DrawField(SKCanvas canvas, Map map, PdfViewerViewModel.FieldPaint f, Rect rect)
    {
        // A field that maps to an empty or inverted pixel rectangle is skipped entirely.
        SKRect clip = map.ToPx(rect);
        if (clip.Width <= 0 || clip.Height <= 0)
        {
            return;
        }
        // Save paired with Restore in finally keeps this field's clip from reaching later fields,
        // even when drawing throws.
        canvas.Save();
        try
        {
            canvas.ClipRect(clip);
            // The background and the tint use a rectangle inset by one unit on each side before
            // mapping.
            SKRect box = map.ToPx(rect.Inset(1, 1));
            if (f.Background is { } bg)
            {
                using SKPaint paint = new() { Color = PlacedTextPainter.ToSk(bg), Style = SKPaintStyle.Fill, IsAntialias = true };
                canvas.DrawRect(box, paint);
            }

            // Only the Tinted and Outlined looks paint here; any other look adds nothing at this
            // step.
            switch (f.Look)
            {
                case FieldLookKind.Tinted:
                    using (SKPaint paint = new() { Color = FieldTint, Style = SKPaintStyle.Fill, IsAntialias = true })
                    {
                        canvas.DrawRect(box, paint);
                    }
                    break;
                case FieldLookKind.Outlined:
                    // A soft fill and a one-pixel keyline on whole pixels,
                    // flush to the field's own rectangle.
                    SKRect soft = SKRect.Create(
                        (float)Math.Ceiling(clip.Left), (float)Math.Ceiling(clip.Top), 0, 0);
                    // The soft rectangle is snapped inward to whole pixels. For example, a clip
                    // from 10.3 to 50.7 becomes 11 to 50.
                    soft.Right = (float)Math.Floor(clip.Right);
                    soft.Bottom = (float)Math.Floor(clip.Bottom);
                    // If snapping leaves less than one pixel either way, the unsnapped clip is
                    // used instead.
                    if (soft.Width < 1 || soft.Height < 1)
                    {
                        soft = clip; // too small to keep a whole-pixel ring; draw flush
                    }
                    using (SKPaint paint = new() { Color = FieldFill, Style = SKPaintStyle.Fill })
                    {
                        canvas.DrawRect(soft, paint);
                        using SKPaint stroke = new()
                        {
                            Color = FieldStroke, Style = SKPaintStyle.Stroke,
                            StrokeWidth = 1, IsAntialias = false,
                        };
                        // Insetting by half a pixel makes the one-pixel, non-antialiased stroke
                        // cover exactly the edge pixel rows inside the soft rectangle.
                        canvas.DrawRect(SKRect.Create(
                            soft.Left + 0.5f, soft.Top + 0.5f, soft.Width - 1, soft.Height - 1), stroke);
                    }
                    break;
            }

            if (f.Border is { } b && b.Width > 0)
            {
                // The border width is converted to pixels with the map scale. The rectangle is
                // inset by half of it so the stroke stays inside the clip. For example, width 2 at
                // scale 1.5 gives a 3 px stroke inset 1.5 px.
                float w = (float)(b.Width * map.Scale);
                using SKPaint paint = new()
                {
                    Color = PlacedTextPainter.ToSk(b.Color), Style = SKPaintStyle.Stroke,
                    StrokeWidth = w, IsAntialias = true,
                };
                canvas.DrawRect(SKRect.Create(
                    clip.Left + w / 2, clip.Top + w / 2, clip.Width - w, clip.Height - w), paint);
            }

            // A field being typed into leaves its value to the live editor.
            if (!f.IsBeingTyped)
            {
                // The value is laid out against the field's PDF rectangle and format. Each
                // resulting line is drawn at its own x and baseline in the layout's font.
                FieldValueLayout v = FieldTextLayout.Layout(rect, f.Format, f.Value, PdfViewerViewModel.PlacedTextCatalog);
                SKColor ink = PlacedTextPainter.ToSk(f.Format.Ink);

                foreach (FieldLine line in v.Lines)
                {
                    PlacedTextPainter.DrawWords(canvas, map, v.Font, line.Text, line.X, line.Baseline, ink);
                }
            }
        }
        finally
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// The selected field's focus chrome: an outline, the two end handles
    /// and, where shown, the delete badge. DrawFields paints the field's
    /// own look.
    /// </summary>
    public void DrawFieldChrome(int pageIndex, SKCanvas canvas)
    {
        // No chrome is drawn when FieldChromeFor returns null.
        if (FieldChromeFor(pageIndex) is not (var chrome, var deleteUp))
        {
            return;
        }
        SKRect rect = Map.FromViewUp(chrome.Rect);
        // A 2 px outline is drawn on the rectangle grown by one pixel each side, so it hugs the
        // field from outside.
        using (SKPaint pen = new()
        {
            Color = FieldStroke, Style = SKPaintStyle.Stroke,
            StrokeWidth = 2, IsAntialias = true,
        })
        {
            SKRect o = rect;
            o.Inflate(1, 1);
            canvas.DrawRect(o, pen);
        }
        // Both end handles get the same filled shape with a white ring.
        foreach (Rect handleUp in new[] { chrome.StartHandle, chrome.EndHandle })
        {
            SKRect handle = Map.FromViewUp(handleUp);
            float r = handle.Width / 2;
            using SKPaint fill = new() { Color = FieldStroke, Style = SKPaintStyle.Fill, IsAntialias = true };
            using SKPaint ring = new()
            {
                Color = SKColors.White, Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.5f, IsAntialias = true,
            };
            canvas.DrawRoundRect(handle, r, r, fill);
            canvas.DrawRoundRect(handle, r, r, ring);
        }
        if (deleteUp is { } del)
        {
            // No turn is passed, so the delete cross is drawn unrotated.
            DrawBadge(canvas, Map.FromViewUp(del), BadgeGlyph.Delete);
        }
    }

    /// <summary>
    /// The focus chrome's geometry for the page in view-up pixels, with the
    /// delete badge when it shows, or null when this page has none. A field
    /// being dragged reports its preview position.
    /// </summary>
    private (FieldChrome Chrome, Rect? Delete)? FieldChromeFor(int pageIndex)
    {
        // The focus chrome applies only while no editor is open; with an editor, r is null and
        // nothing is returned.
        DetectedField? r = _vm.Editor is null ? _vm.SelectedDetectedField : null;
        if (r is null || r.PageIndex != pageIndex)
        {
            return null;
        }
        if (!_vm.IsFieldEditablePage(pageIndex) || MapFor(pageIndex) is not { } map)
        {
            return null;
        }
        // As in DrawFields, a drag preview matched by id replaces the stored rectangle.
        Rect pdf = _fieldDrag is { Preview: { } h } d && d.Before.Id == r.Id ? h : r.Rect;
        // The PDF rectangle is converted to view-up pixels through the page map's view-up
        // transform.
        Rect rect = map.ToViewUp().Apply(pdf);
        // The delete badge is sought only when fields are not under review and the page has a
        // view-up viewport. ShownDeleteBadge decides the rest, given whether detection is
        // available and the view model is idle.
        return (FieldReview.Chrome(rect),
            !_vm.IsReviewingFields && ViewportUp(pageIndex) is { } viewport
                ? FieldReview.ShownDeleteBadge(rect, viewport, _vm.CanDetectFields && !_vm.IsBusy)
                : null);
    }
}
