using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Gtk;
using SkiaSharp;
using System.Collections.Generic;
using System;

namespace GALVORIX.Gtk;

internal sealed partial class GalvorixPdfView : Box
{
    private void StartOverlayMoveGuides(int pageIndex, double pressX, double pressY)
    {
        // Guides are cleared before the null check, so a press with nothing selected still drops a
        // prior chord.
        EndGuides();
        PdfOverlay? overlay = _vm.SelectedOverlay;
        if (overlay == null) return;
        StartMoveGuides(pageIndex,
                        (overlay.X, overlay.Y, overlay.Width, overlay.Height),
                        pressX, pressY,
                        overlay.Id,
                        snaps: PdfViewerViewModel.OverlaySnapsWhenMoved(overlay),
                        pending: false);
    }
    /// <summary>
    /// A signature field being dragged on the canvas: the same chord,
    /// bound to the field's identity and feeding the pending rect back.
    /// </summary>
    private void StartFieldMoveGuides(int pageIndex, int fieldIndex,
                                      double pressX, double pressY)
    {
        EndGuides();
        PlacedSignatureField? field = _vm.ActiveField;
        if (field == null) return;
        StartMoveGuides(pageIndex, (field.X, field.Y, field.W, field.H),
                        pressX, pressY,
                        PdfViewerViewModel.GuideFieldIdentity(fieldIndex),
                        snaps: true, pending: true);
    }
    private void StartMoveGuides(int pageIndex,
                                  (double X, double Y, double W, double H) rect,
                                  double pressX, double pressY,
                                  object identity, bool snaps, bool pending)
    {
        (double w, double h) = PageSizeFor(pageIndex);
        // On an unsized page no chord starts, and _guideMove stays null from EndGuides.
        if (w <= 0 || h <= 0) return;
        _guideMove = _vm.StartGuidedMarkMove(pageIndex, rect, pressX, pressY, w, h,
                                            identity, snaps, _dragMods);
        // The press latches the page, as every gesture here does: a scroll
        // under the pointer mid-drag must not retarget the guide repaints.
        _guidePage = pageIndex;
        // This flag decides whether ApplyMarkRect feeds the pending field or the selected overlay.
        _guidePending = pending;
    }
    /// <summary>
    /// One motion event of a guided move sets the shape, repositions the
    /// guides then redraws. Latched on the mark's page: a gesture over a
    /// different page is left to its own handling.
    /// </summary>
    private bool SampleMoveGuides(double pointerX, double pointerY)
    {
        GuidedMarkMove? move = _guideMove; // this guide chord is live
        // Returning false lets the caller handle the motion in its usual way.
        if (move == null || _guidePage != _gesturePage || move.IsReleased)
        {
            return false;
        }
        this.ApplyMarkRect(move.Sample(pointerX, pointerY, _dragMods));
        this.RepaintPage(this._gesturePage);
        return true;
    }
    /// <summary>
    /// Whether some guide chord is live: a guided move on the gesture page,
    /// a placed-text move, or a shape gesture.
    /// </summary>
    private bool IsGuidedMoveActive
    {
        get
        {
            GuidedMarkMove? move = _guideMove;
            // This also counts the placed-text view's and shape gestures' chords, not only this
            // view's guided move.
            return (move != null && !move.IsReleased && _guidePage == _gesturePage)
                || _ptView.IsGuidedMoveActive || this.IsShapeGestureActive;
        }
    }

    /// <summary>
    /// Shift or ctrl pressed (or released) mid-move, the chord's two
    /// modifiers: record the new set, replay the whole chord on it, and
    /// repaint. Unhandled when no chord is live.
    /// </summary>
    private bool GuideModifierKey(uint keyval, Gdk.ModifierType state, bool pressed)
    {
        // Only shift and ctrl take part in a chord; any other key falls through unhandled.
        GuideModifiers key = keyval == (uint)Gdk.Key.Shift_L || keyval == (uint)Gdk.Key.Shift_R
            ? GuideModifiers.Shift
            : keyval == (uint)Gdk.Key.Control_L || keyval == (uint)Gdk.Key.Control_R
                ? GuideModifiers.Control
                : GuideModifiers.None;
        if (key == GuideModifiers.None || !this.IsGuidedMoveActive) return false;
        GuideModifiers mods = GuideMods(state);
        // The event's state may not yet include this key's own change, so the key's bit is set on
        // press and cleared on release explicitly.
        mods = pressed ? mods | key : mods & ~key;
        return this.ReplayGuides(mods);
    }

    /// <summary>
    /// Adopt this modifier set and replay every live guide chord on it:
    /// the guided move on the gesture page, the placed-text move and the
    /// shape gesture. Reports whether any of them acted.
    /// </summary>
    private bool ReplayGuides(GuideModifiers mods)
    {
        bool acted = false;
        // All three chords are tried without stopping at the first, so each live one picks up the
        // new modifiers.
        if (this._guideMove is GuidedMarkMove move && !move.IsReleased
            && this._guidePage == this._gesturePage)
        {
            this._dragMods = mods;
            (double X, double Y, double W, double H)? shifted = move.Replay(mods);
            // Replay may yield no new rect; the page is still repainted so the guide set follows
            // the modifiers.
            if (shifted is (double X, double Y, double W, double H) r)
            {
                this.ApplyMarkRect(r);
            }
            this.RepaintPage(this._guidePage);
            acted = true;
        }
        if (this._ptView.ReplayGuides(mods))
        {
            acted = true;
        }
        if (this.ReplayShapeGesture(mods))
        {
            acted = true;
        }
        return acted;
    }

    /// <summary>
    /// Commit a finished guide move's last shape when the move is still
    /// live on the gesture page, then end the guides.
    /// </summary>
    private void ReleaseMoveGuides(double pointerX, double pointerY)
    {
        GuidedMarkMove? move = _guideMove;
        if (move != null && !move.IsReleased && this._guidePage == this._gesturePage)
        {
            this.ApplyMarkRect(move.Release(pointerX, pointerY, this._dragMods));
        }
        this.EndGuides();
    }

    /// <summary>
    /// Escape mid-gesture: drop the mark back to where the press found it
    /// and report whether a chord was live.
    /// </summary>
    private bool CancelMoveGuides()
    {
        GuidedMarkMove? move = _guideMove;
        // There is no page check here, unlike sampling and release, so Escape restores the start
        // rect whichever page the gesture is on.
        if (move == null || move.IsReleased)
        {
            return false;
        }
        this.ApplyMarkRect(move.Cancel());
        this.EndGuides();
        return true;
    }

    /// <summary>
    /// Put a chord-settled rect through the right owner: the field being
    /// placed, or the selected overlay.
    /// </summary>
    private void ApplyMarkRect((double X, double Y, double W, double H) r)
    {
        if (this._guidePending)
        {
            this._vm.UpdatePendingSignatureField(r.X, r.Y, r.W, r.H);
        }
        else
        {
            this._vm.UpdateSelectedOverlayRect(r.X, r.Y, r.W, r.H);
        }
    }

    /// <summary>
    /// Clear the live guides and repaint the page they were on, so the
    /// next gesture never inherits a prior chord.
    /// </summary>
    private void EndGuides()
    {
        // The page is captured before reset, because -1 is the "no guides" mark and would skip the
        // repaint.
        int prior = this._guidePage;
        this._guideMove = null;
        this._guidePage = -1;
        if (prior >= 0)
        {
            this.RepaintPage(prior);
        }
    }

    /// <summary>
    /// The live guide segments on this page with the space their
    /// coordinates are expressed in: a guided move bound to this page, or
    /// else whatever the placed-text view shows. Null when the page shows
    /// none.
    /// </summary>
    private (IReadOnlyList<GuideSegment> Guides, GuideSpace Space)? GuidesOn(int pageIndex)
    {
        GuidedMarkMove? move = _guideMove;
        if (move != null && _guidePage == pageIndex)
        {
            return (move.Guides, move.Space);
        }
        return _ptView.ActiveGuides(pageIndex);
    }

    /// <summary>
    /// Fill the live guide lines as pixel-aligned rects, unantialiased,
    /// drawn after the content so they ride over it.
    /// </summary>
    private void DrawGuides(SKCanvas canvas, int pageIndex, double w, double h)
    {
        // Shape-gesture guides, with their own view transform, take precedence over guided-move
        // and placed-text guides.
        System.Nullable<(IReadOnlyList<GuideSegment> Guides, Affine ToView)> shapeGuides = this.ShapeGuidesOn(pageIndex);
        IReadOnlyList<GuideSegment> guides;
        Affine toView;
        if (shapeGuides.HasValue)
        {
            (guides, toView) = shapeGuides.Value;
        }
        else
        {
            (IReadOnlyList<GuideSegment> Guides, GuideSpace Space)? guided = this.GuidesOn(pageIndex);
            if (!guided.HasValue)
            {
                return;
            }
            (IReadOnlyList<GuideSegment> g, GuideSpace s) = guided.Value;
            guides = g;
            toView = s.ToView(w, h);
        }
        if (guides.Count == 0)
        {
            return;
        }
        Galvorix.Core.Color.Rgb24 c = AlignmentGuideLines.Color;
        using SKPaint stroke = new() { Color = new(c.R, c.G, c.B), Style = SKPaintStyle.Fill, IsAntialias = false };
        foreach (GuideSegment g in guides)
        {
            // Each segment is snapped to whole pixels at 1 px thickness, so it draws crisp without
            // antialiasing.
            RectD r = AlignmentGuideLines.PixelAligned(AlignmentGuideLines.ViewRect(g, toView), 1);
            canvas.DrawRect((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height, stroke);
        }
    }

    /// <summary>
    /// Screen pixels per PDF point at the page's current zoom, taken off
    /// the page heights; 1 when either height is not positive.
    /// </summary>
    private double PixelsPerPoint(int page)
    {
        (double wPx, double hPx) = this.PageSizeFor(page);
        (double wPt, double hPt) = this._vm.PageSizePoints(page);
        // For example, a 792 pt page drawn 1584 px tall gives 2 pixels per point.
        return hPt <= 0 || hPx <= 0 ? 1 : hPx / hPt;
    }

    /// <summary>
    /// A picture's frame in page-bitmap pixels, y-down, from its
    /// page-relative rect.
    /// </summary>
    private SKRect PictureRectPx(PdfOverlay p)
    {
        (double pxW, double pxH) = this.PageSizeFor(p.PageIndex);
        return SKRect.Create((float)(p.X * pxW), (float)(p.Y * pxH), (float)(p.Width * pxW), (float)(p.Height * pxH));
    }

    /// <summary>
    /// A display-space rectangle (page points, y-up) onto the page's pixel
    /// rect, y-down. Empty when the page has no size in points.
    /// </summary>
    private SKRect DisplayToPx(RectD r, int page)
    {
        (double wPx, double hPx) = this.PageSizeFor(page);
        (double wPt, double hPt) = this._vm.PageSizePoints(page);
        if (wPt <= 0 || hPt <= 0)
        {
            return SKRect.Empty;
        }
        double sx = wPx / wPt, sy = hPx / hPt;
        // This flips y from page points (y-up) to pixels (y-down). On a 792 pt page, a rect at Y
        // 100 with height 50 has its top 642 pt from the top edge, scaled by sy.
        return SKRect.Create((float)(r.X * sx), (float)((hPt - r.Y - r.Height) * sy), (float)(r.Width * sx), (float)(r.Height * sy));
    }

    private PointD PxToDisplay(int page, double x, double y)
    {
        (double wPx, double hPx) = this.PageSizeFor(page);
        (double wPt, double hPt) = this._vm.PageSizePoints(page);
        // This is the inverse of DisplayToPx. A page with no pixel size maps every point to the
        // origin.
        return wPx <= 0 || hPx <= 0 ? new(0, 0) : new(x / wPx * wPt, (1 - y / hPx) * hPt);
    }

    /// <summary>
    /// A picture's grip discs; the corner ones drive a resize (see
    /// <see cref="GalvorixPdfView.NearestCorner"/>).
    /// </summary>
    private static SKRect[] PictureHandleRects(SKRect r)
    {
        return MarkDeleteBadge.GripRects(r);
    }

    /// <summary>
    /// View space, the trash badge's circle, placed by
    /// <see cref="MarkDeleteBadge"/> within the room the page and its
    /// visible part leave.
    /// </summary>
    private SKRect DeleteBadgeRect(SKRect r, int page)
    {
        (double pageW, double pageH) = this.PageSizeFor(page);
        System.Nullable<SKRect> visible = this._continuousView.VisibleRectInPage(page) is (double vX, double vY, double vW, double vH)
            ? SKRect.Create((float)vX, (float)vY, (float)vW, (float)vH)
            : null;
        return MarkDeleteBadge.Place(r, MarkDeleteBadge.Room(pageW, pageH, visible));
    }

    /// <summary>
    /// A selected picture's chrome on its page: a dashed brand-coloured
    /// frame, the grip discs and the trash badge. While cropping, the crop
    /// chrome is drawn instead.
    /// </summary>
    private void DrawPictureChrome(int page, SKCanvas canvas)
    {
        if (this._vm.CroppingPicture is { } cropping)
        {
            if (cropping.PageIndex == page)
            {
                DrawCropChrome(page, canvas, cropping);
            }
            return;
        }
        PdfOverlay? p = this._vm.SelectedPicture;
        if (p == null || p.PageIndex != page)
        {
            return;
        }
        SKRect r = this.PictureRectPx(p);
        using SKPathEffect dash = SKPathEffect.CreateDash(new float[] { 5, 3 }, 0f);
        using SKPaint rect = new() { Color = BrandYellow, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true, PathEffect = dash };
        canvas.DrawRect(r, rect);
        foreach (SKRect h in PictureHandleRects(r))
        {
            DrawAccentDisc(canvas, h);
        }
        DrawTrashBadge(canvas, this.DeleteBadgeRect(r, page));
    }

    /// <summary>
    /// A picture grip: a brand-coloured disc with a white halo.
    /// </summary>
    private static void DrawAccentDisc(SKCanvas canvas, SKRect disc)
    {
        using SKPaint fill = new() { Color = BrandYellow, Style = SKPaintStyle.Fill, IsAntialias = true };
        using SKPaint halo = new() { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
        canvas.DrawOval(disc, fill);
        canvas.DrawOval(disc, halo);
    }

    /// <summary>
    /// A picture's trash badge: a red disc with a white halo and a white
    /// bin glyph (lid, handle and can).
    /// </summary>
    private static void DrawTrashBadge(SKCanvas canvas, SKRect frame)
    {
        using SKPaint fill = new() { Color = SystemRed, Style = SKPaintStyle.Fill, IsAntialias = true };
        using SKPaint halo = new() { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
        canvas.DrawOval(frame, fill);
        canvas.DrawOval(frame, halo);
        // The bin glyph is 46% of the badge width. A 24 px badge gives an 11.04 px glyph, centred
        // on the disc.
        float glyph = frame.Width * 0.46f;
        float left = frame.MidX - glyph / 2f;
        float top = frame.MidY - glyph / 2f;
        using SKPaint bar = new()
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.2f, frame.Width * 0.07f),
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };
        using SKPaint ink = new() { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
        float lidY = top + glyph * 0.2f;
        // The lid, then its handle above it.
        canvas.DrawLine(left, lidY, left + glyph, lidY, bar);
        canvas.DrawLine(left + glyph * 0.36f, top + glyph * 0.04f, left + glyph * 0.64f, top + glyph * 0.04f, bar);
        using SKPath can = new();
        can.MoveTo(left + glyph * 0.14f, lidY + glyph * 0.06f);
        can.LineTo(left + glyph * 0.86f, lidY + glyph * 0.06f);
        can.LineTo(left + glyph * 0.78f, top + glyph);
        can.LineTo(left + glyph * 0.22f, top + glyph);
        can.Close();
        canvas.DrawPath(can, ink);
    }

    /// <summary>
    /// The crop chrome: the picture drawn into its whole frame outside the
    /// kept rect under a faint white wash, a thin dark line and a thin white
    /// dashed line around the whole frame, a brand-coloured line around the
    /// kept rect, and a rounded grip at each crop handle of the kept rect.
    /// </summary>
    private void DrawCropChrome(int page, SKCanvas canvas, PdfOverlay picture)
    {
        if (this._vm.CropFullRect is not { } full)
        {
            return;
        }
        SKRect fullPx = this.DisplayToPx(full, page);
        SKRect keptPx = this.PictureRectPx(picture);
        GALVORIX.Services.Pdf.PictureDrawing.WithImage(picture.ImagePng, image =>
        {
            int save = canvas.Save();
            try
            {
                // With even-odd filling, the area inside both rects is left out. Only the part of
                // the full frame outside the kept rect gets the washed image, and the kept area
                // shows the placed picture as it is.
                using (SKPath outside = new() { FillType = SKPathFillType.EvenOdd })
                {
                    outside.AddRect(fullPx);
                    outside.AddRect(keptPx);
                    canvas.ClipPath(outside, SKClipOperation.Intersect, true);
                    using SKPaint wash = new() { Color = SKColors.White.WithAlpha(0x4D) };
                    canvas.DrawImage(image, fullPx, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), wash);
                }
            }
            finally
            {
                // Restoring to the saved count drops the clip even if drawing throws, so later
                // chrome is not clipped.
                canvas.RestoreToCount(save);
            }
        });
        SKRect inset = fullPx;
        // The frame is inset by half a pixel so the 1 px strokes fall inside the frame on whole
        // pixels.
        inset.Inflate(-0.5f, -0.5f);
        using (SKPaint outline = new() { Color = SKColors.Black.WithAlpha(0x59), Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true })
        {
            canvas.DrawRect(inset, outline);
        }
        using (SKPathEffect dash = SKPathEffect.CreateDash(new float[] { 4, 3 }, 0f))
        using (SKPaint dashed = new() { Color = SKColors.White.WithAlpha(0xE6), Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = true, PathEffect = dash })
        {
            canvas.DrawRect(inset, dashed);
        }
        using (SKPaint keptRect = new() { Color = BrandYellow, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true })
        {
            canvas.DrawRect(keptPx, keptRect);
        }
        foreach (Galvorix.Core.Pictures.CropHandle handle in Galvorix.Core.Pictures.CropHandles.All)
        {
            SKRect grip = CropHandleRect(handle, keptPx);
            float radius = Math.Min(grip.Width, grip.Height) / 2f;
            using SKPaint fill = new() { Color = BrandYellow, Style = SKPaintStyle.Fill, IsAntialias = true };
            using SKPaint ring = new() { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
            canvas.DrawRoundRect(grip, radius, radius, fill);
            canvas.DrawRoundRect(grip, radius, radius, ring);
        }
    }

    /// <summary>
    /// View space, one crop grip on the kept rect <paramref name="kept"/>:
    /// a small square tab for a corner, a short thin bar for an edge (see
    /// <see cref="Galvorix.Core.Pictures.ImageCrop.HandleAt"/>).
    /// </summary>
    private static SKRect CropHandleRect(Galvorix.Core.Pictures.CropHandle handle, SKRect kept)
    {
        float x = Galvorix.Core.Pictures.CropHandles.MovesMinX(handle) ? kept.Left : (Galvorix.Core.Pictures.CropHandles.MovesMaxX(handle) ? kept.Right : kept.MidX);
        // Display space is y-up, so the handle that moves min Y sits on the kept rect's pixel
        // bottom.
        float y = Galvorix.Core.Pictures.CropHandles.MovesMinY(handle) ? kept.Bottom : (Galvorix.Core.Pictures.CropHandles.MovesMaxY(handle) ? kept.Top : kept.MidY);
        if (Galvorix.Core.Pictures.CropHandles.IsCorner(handle))
        {
            return SKRect.Create(x - HandleRadius, y - HandleRadius, CropCornerSize, CropCornerSize);
        }
        bool vertical = handle == Galvorix.Core.Pictures.CropHandle.Left || handle == Galvorix.Core.Pictures.CropHandle.Right;
        return vertical
            ? SKRect.Create(x - CropEdgeThickness / 2f, y - CropEdgeLength / 2f, CropEdgeThickness, CropEdgeLength)
            : SKRect.Create(x - CropEdgeLength / 2f, y - CropEdgeThickness / 2f, CropEdgeLength, CropEdgeThickness);
    }

    /// <summary>
    /// At press, before any other page gesture: crop mode's own grips
    /// (while cropping), and with the Picture tool the selected picture's
    /// resize grips and trash badge. While cropping every press is
    /// handled; a press off the crop commits it.
    /// </summary>
    private bool PicturePress(int page, double x, double y)
    {
        if (this._vm.IsCropping)
        {
            if (this._vm.CroppingPicture is { } cropping && cropping.PageIndex == page)
            {
                RectD keptDisplay = this._vm.PictureDisplayRect(cropping);
                double pxPerPoint = this.PixelsPerPoint(page);
                PointD pressDisplay = this.PxToDisplay(page, x, y);
                // The 10 px grab radius is turned into points so it stays the same on screen at
                // any zoom. At 2 px per point it is 5 points.
                if (Galvorix.Core.Pictures.ImageCrop.HandleAt(pressDisplay, keptDisplay, CropHandleReach / pxPerPoint) is { } handle)
                {
                    this._browseDrag = BrowseDrag.CropHandle;
                    this._cropHandle = handle;
                    this._cropStartKept = keptDisplay;
                    this._cropStartPoint = pressDisplay;
                    this._cropEscaped = false;
                    this._dragStartX = x;
                    this._dragStartY = y;
                    return true;
                }
                // Press inside the full image but off the grips: consumed
                // without committing the crop.
                if (this._vm.CropFullRect is { } full && this.DisplayToPx(full, page).Contains((float)x, (float)y))
                {
                    this._browseDrag = BrowseDrag.Consumed;
                    return true;
                }
            }
            // A press on another page, or outside the full image, ends cropping by committing it
            // and swallows the press.
            this._vm.CommitCrop();
            this._browseDrag = BrowseDrag.Consumed;
            return true;
        }
        if (this._vm.Tool != ViewerTool.None || this._vm.IsBusy || this._vm.SelectedPicture is not { } p || p.PageIndex != page)
        {
            return false;
        }
        SKRect r = this.PictureRectPx(p);
        foreach (SKRect h in PictureHandleRects(r))
        {
            SKRect hit = h;
            // Each grip is accepted up to 3 px beyond its disc.
            hit.Inflate(PictureHandleGrab, PictureHandleGrab);
            if (hit.Contains((float)x, (float)y))
            {
                this._browseDrag = BrowseDrag.ResizeOverlay;
                this._resizeCorner = NearestCorner(r, x, y);
                this._gestureStartRectPx = r;
                this._dragStartX = x;
                this._dragStartY = y;
                this._vm.BeginSelectedOverlayMutation();
                return true;
            }
        }
        SKRect inflated = this.DeleteBadgeRect(r, page);
        inflated.Inflate(BadgeInflate, BadgeInflate);
        if (!inflated.Contains((float)x, (float)y))
        {
            return false;
        }
        this._browseDrag = BrowseDrag.PictureBadge; // Picture tool: a trash circle grab is the delete affordance
        this._badgeOverlayId = p.Id;
        this._badgeWandered = false;
        // Release is tested against the badge as placed at press time, not against where it sits
        // on release.
        this._gestureStartRectPx = this.DeleteBadgeRect(r, page);
        this._dragStartX = x;
        this._dragStartY = y;
        return true;
    }

    /// <summary>
    /// Index of the screen-pixel corner of <paramref name="r"/> nearest the
    /// press: 0 TL, 1 TR, 2 BL, 3 BR.
    /// </summary>
    private static int NearestCorner(SKRect r, double x, double y)
    {
        SKPoint[] corners = Corners(r);
        int best = 0;
        double bestD = double.MaxValue;
        for (int i = 0; i < corners.Length; i++)
        {
            // Squared distance is enough for comparing. On a tie, the earlier corner in TL, TR,
            // BL, BR order wins.
            double d = Math.Pow(corners[i].X - x, 2) + Math.Pow(corners[i].Y - y, 2);
            if (d < bestD)
            {
                bestD = d;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Any press while cropping commits the crop; a double press on the
    /// selected picture with the Picture tool starts one.
    /// </summary>
    private bool PictureDoublePress(int page, double x, double y, int nPress)
    {
        (double pageW, double pageH) = this.PageSizeFor(page);
        if (pageW <= 0 || pageH <= 0)
        {
            return false;
        }
        if (this._vm.IsCropping)
        {
            // While cropping, any press count commits; only starting a crop needs exactly two
            // presses.
            this.BeginConsumedGesture(page, x, y);
            this._vm.CommitCrop();
            return true;
        }
        if (nPress != 2 || this._vm.Tool != ViewerTool.None || this._vm.SelectedPicture is not { } p || p.PageIndex != page)
        {
            return false;
        }
        if (!this.PictureRectPx(p).Contains((float)x, (float)y))
        {
            return false;
        }
        this.BeginConsumedGesture(page, x, y);
        this._vm.BeginCrop();
        return true;
    }

    /// <summary>
    /// A gesture this page owns outright: <see cref="BrowseDrag.Consumed"/>,
    /// latched on the page the press landed on, with that page pinned in
    /// the column for the gesture's length.
    /// </summary>
    private void BeginConsumedGesture(int page, double x, double y)
    {
        this._browseDrag = BrowseDrag.Consumed;
        this._gesturePage = page;
        this._pressX = x;
        this._pressY = y;
        this._gestureSettled = false;
        this._continuousView.PinPage(page, pinned: true);
        this.SetActivePageFromColumn(page); // settle the tool palette to the pressed page
    }

    /// <summary>
    /// Crop mode's drag, applied straight to the live kept rect
    /// (<see cref="PdfViewerViewModel.SetCropKept"/>): the grabbed grip
    /// moves by the pointer's travel in display points, within the crop
    /// limit. Ignored once the drag has escaped.
    /// </summary>
    private void ApplyCropDrag(double offsetX, double offsetY)
    {
        if (_cropEscaped || this._vm.CroppingPicture is not { } picture)
        {
            return;
        }
        int page = picture.PageIndex;
        // The pointer is rebuilt from the press position plus the gesture offset, then taken to
        // display points.
        PointD pointerDisplay = this.PxToDisplay(page, this._dragStartX + offsetX, this._dragStartY + offsetY);
        if (this._vm.CropLimit() is not { } limit)
        {
            return;
        }
        RectD kept = Galvorix.Core.Pictures.ImageCrop.Dragged(this._cropHandle, this._cropStartKept,
            pointerDisplay.X - this._cropStartPoint.X, pointerDisplay.Y - this._cropStartPoint.Y, limit, HandleHitSlop);
        this._vm.SetCropKept(kept);
    }

    /// <summary>
    /// A corner-drag resize of the selected picture: the grabbed corner
    /// follows the pointer (clamped to the page) in display points, shift
    /// passed through to the resize, and the result written back as the
    /// overlay's page-relative rect.
    /// </summary>
    private void ApplyPictureResize(double offsetX, double offsetY)
    {
        (double pxW, double pxH) = this.PageSizeFor(this._gesturePage);
        (double ptW, double ptH) = this._vm.PageSizePoints(this._gesturePage);
        // The negated comparisons also reject NaN sizes.
        if (!(pxW > 0) || !(pxH > 0) || !(ptW > 0) || !(ptH > 0))
        {
            return;
        }
        SKRect start = this._gestureStartRectPx;
        RectD startDisplay = PictureGeometry.ToDisplay(start.Left / pxW, start.Top / pxH, start.Width / pxW, start.Height / pxH, ptW, ptH);
        // Clamping keeps the dragged corner on the page bitmap, even when the pointer leaves it.
        double pointerX = Math.Clamp(this._dragStartX + offsetX, 0, pxW);
        double pointerY = Math.Clamp(this._dragStartY + offsetY, 0, pxH);
        PointD pointer = PictureGeometry.ToDisplayPoint(pointerX / pxW, pointerY / pxH, ptW, ptH);
        // This mapping must keep the 0 TL, 1 TR, 2 BL, 3 BR order that NearestCorner returns.
        Galvorix.Core.Pictures.CropHandle handle = this._resizeCorner switch
        {
            0 => Galvorix.Core.Pictures.CropHandle.TopLeft,
            1 => Galvorix.Core.Pictures.CropHandle.TopRight,
            2 => Galvorix.Core.Pictures.CropHandle.BottomLeft,
            _ => Galvorix.Core.Pictures.CropHandle.BottomRight,
        };
        (double x, double y, double w, double h) = PictureGeometry.FromDisplay(
            Galvorix.Core.Pictures.ImageResize.Resized(handle, startDisplay, pointer, this._dragShift, new RectD(0, 0, ptW, ptH)),
            ptW, ptH);
        this._vm.UpdateSelectedOverlayRect(x, y, w, h);
    }

    /// <summary>
    /// A selected picture stays put until the pointer has travelled two
    /// points from the press; after that the move is under way.
    /// </summary>
    private bool PictureMoveBelowThreshold(double offsetX, double offsetY)
    {
        if (this._pictureMoveStarted || this._vm.SelectedOverlay is not { IsPicture: true })
        {
            return false;
        }
        // Pointer travel is turned from pixels into points. For example, 6 px at 3 px per point is
        // 2 points, which starts the move. The 1e-6 floor keeps a zero scale from dividing by
        // zero.
        if (Math.Sqrt(offsetX * offsetX + offsetY * offsetY) / Math.Max(this.PixelsPerPoint(this._gesturePage), 1e-6) < 2)
        {
            return true;
        }
        this._pictureMoveStarted = true;
        return false;
    }

    /// <summary>
    /// Release of a trash-badge press: deletes the picture only when the
    /// pointer never wandered off, stayed within the drag slop and is still
    /// on the badge, and the same picture is still selected.
    /// </summary>
    private void SettlePictureBadge(double offsetX, double offsetY)
    {
        bool wandered = this._badgeWandered;
        // The flag is reset before any early return, so the next badge press starts clean.
        this._badgeWandered = false;
        double slop = this.DragSlop();
        if (wandered || Math.Abs(offsetX) > slop || Math.Abs(offsetY) > slop)
        {
            return;
        }
        SKRect badge = this._gestureStartRectPx;
        badge.Inflate(BadgeInflate, BadgeInflate);
        if (!badge.Contains((float)(this._dragStartX + offsetX), (float)(this._dragStartY + offsetY)))
        {
            return;
        }
        // The selection or busy state may have changed between press and release; only the picture
        // grabbed at press may be removed.
        if (this._vm.IsBusy || this._vm.SelectedOverlay is not { } overlay || overlay.Id != this._badgeOverlayId)
        {
            return;
        }
        this._vm.RemoveSelectedOverlay();
    }
}
