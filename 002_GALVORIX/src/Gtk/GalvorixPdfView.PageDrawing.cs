using System.Linq;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using global::Gtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

/// <summary>The open document: every page at once (<see cref="GalvorixContinuousView"/>),
/// with the per-page interaction — selection / highlight drag, placed-text boxes, editable
/// text blocks, picture overlays and signature fields — all keyed by page index.</summary>
internal sealed partial class GalvorixPdfView : Box
{
    /// <summary>Rebuild the popover's contents from <see cref="PdfViewerViewModel.Library"/>:
    /// one row per saved signature, each one click away from being placed on the page,
    /// with a button beside it that removes it from the library.</summary>
    private void ReloadSignMenu()
    {
        // Read the next sibling before removing, since a removed child no longer links to the rest
        // of the list.
        Widget? child = _signMenuList.GetFirstChild();
        while (child != null)
        {
            var next = child.GetNextSibling();
            _signMenuList.Remove(child);
            child = next;
        }

        var saved = _vm.Library;
        // The saved-signatures section is hidden when the library is empty, so the popover shows
        // no blank header.
        _signMenuSaved.Visible = saved.Length > 0;

        foreach (var sig in saved)
        {
            // The swatch — the signature itself, so a row reads as what it is rather than
            // as a name. It is decoded from the same PNG the signature carries.
            var swatch = new Image { Halign = Align.Center, Hexpand = true };
            swatch.SetPixelSize(64);
            var pngTex = DecodeTexture(_vm.ReadSignaturePng(sig));
            // A PNG that fails to decode leaves the swatch empty, but the row is still added and
            // can be placed or deleted.
            if (pngTex != null) swatch.SetFromPaintable(pngTex);

            // A small paper field around the swatch, so several rows read as a library of
            // signatures rather than a stack of images.
            var paper = GtkUi.Box(Orientation.Vertical, 0);
            paper.AddCssClass("sig-paper");
            paper.WidthRequest = 180;
            paper.Append(swatch);

            // The row's whole body is the button.
            var place = Button.New();
            place.AddCssClass("flat");
            place.Hexpand = true;
            place.TooltipText = "Place this signature on the page";
            place.SetChild(paper);
            // Dismiss the popover, then apply on the UI dispatcher.
            place.OnClicked += (_, _) =>
            {
                // The popover closes first; applying the signature is posted so it runs after this
                // click handler returns.
                _signMenuPopover.Popdown();
                UiDispatcher.Post(() => _vm.ApplySavedSignature(sig));
            };

            // Delete is a button beside the row, never a nested one. It removes the
            // signature from the library; it cancels nothing that is placed.
            var delete = Button.NewWithLabel("Delete");
            delete.AddCssClass("flat");
            delete.AddCssClass("muted");
            delete.Valign = Align.Center;
            delete.TooltipText = "Remove this signature from your saved signatures";
            delete.OnClicked += (_, _) => UiDispatcher.Post(() => _vm.DeleteSavedSignature(sig));

            var row = GtkUi.Box(Orientation.Horizontal, 6);
            row.Append(place);
            row.Append(delete);
            _signMenuList.Append(row);
        }
    }
    private Box BuildFieldPlacementBar()
    {
        var bar = GtkUi.Box(Orientation.Vertical, 6);
        bar.MarginStart = 10; bar.MarginEnd = 10; bar.MarginTop = 6; bar.MarginBottom = 6;
        bar.Visible = false;

        var types = GtkUi.Box(Orientation.Horizontal, 4);
        ToggleButton? first = null;
        foreach (var kind in SignFieldKinds.All)
        {
            var captured = kind;
            var toggle = ToggleButton.NewWithLabel(SignFieldKinds.DefaultLabel(kind));
            toggle.Hexpand = true;
            toggle.TooltipText = "What the next box asks the signer for.";
            // The first toggle anchors the radio group; every later one joins it, so only one kind
            // is active at a time.
            if (first == null) first = toggle;
            else toggle.SetGroup(first);
            toggle.OnToggled += (_, _) =>
            {
                // Fires for the button turning off as well as on, and again when RefreshFieldBar
                // writes Active; only a user turning a button on arms a type.
                if (_refreshingFieldUi || !toggle.Active) return;
                _vm.ArmFieldType(captured);
                RefreshFieldBar();
            };
            _fieldTypeButtons.Add(toggle);
            types.Append(toggle);
        }
        bar.Append(types);

        var detail = GtkUi.Box(Orientation.Horizontal, 8);
        _fieldHint = new Label { };
        _fieldHint.AddCssClass("muted");
        _fieldHint.Halign = Align.Start;
        _fieldHint.Ellipsize = Pango.EllipsizeMode.End;
        detail.Append(_fieldHint);

        _fieldNameLabel = new Label { };
        _fieldNameLabel.AddCssClass("muted");
        detail.Append(_fieldNameLabel);
        _fieldNameEntry = new Entry { Hexpand = true, WidthChars = 14 };
        _fieldNameEntry.OnNotify += (o, args) =>
        {
            // SetText in RefreshFieldBar raises this notify too; without the guard, syncing the
            // bar would write the label straight back into the model.
            if (_refreshingFieldUi) return;
            // Only the "text" property counts; the entry notifies for focus, cursor and other
            // properties as well.
            if (args.Pspec.GetName() == "text") _vm.SetActiveFieldLabel(_fieldNameEntry.GetText());
        };
        detail.Append(_fieldNameEntry);

        _fieldOptionalCheck = CheckButton.NewWithLabel("Optional");
        _fieldOptionalCheck.TooltipText = "The signer may leave this one alone.";
        _fieldOptionalCheck.OnToggled += (_, _) =>
        {
            // Writing Active during a refresh would otherwise echo back and flip Required on the
            // model.
            if (_refreshingFieldUi) return;
            // The check reads "Optional", so Required is its inverse.
            _vm.SetActiveFieldRequired(!_fieldOptionalCheck.Active);
        };
        detail.Append(_fieldOptionalCheck);

        _fieldRemoveButton = ToolbarButton("Remove box", () => { _vm.RemoveActiveField(); RefreshFieldBar(); });
        detail.Append(_fieldRemoveButton);
        _fieldAddButton = ToolbarButton("Add another box", () => { _vm.BeginAnotherField(); RefreshFieldBar(); });
        detail.Append(_fieldAddButton);
        detail.Append(ToolbarButton("Cancel", () => { _vm.CancelPendingSignatureField(); RefreshFieldBar(); }));
        _fieldCreateButton = ToolbarButton("Continue", () => _vm.SendForSignatureCommand.Execute(null));
        _fieldCreateButton.AddCssClass("suggested-action");
        detail.Append(_fieldCreateButton);

        bar.Append(detail);
        return bar;
    }
    /// <summary>Sync the field toolbar from the model: which box is being named, what it asks
    /// for, and whether there's anything to retarget. Suppressed while it's being written so
    /// these handlers can't loop.</summary>
    private void RefreshFieldBar()
    {
        // The bar stays up both while a box is being drawn and while boxes await sending.
        bool placing = _vm.IsPlacingSignatureField || _vm.HasPendingSignatureField;
        _fieldBar.Visible = placing;
        if (!placing) return;

        // Every write below can raise the handlers wired in BuildFieldPlacementBar; the flag makes
        // them return, and finally clears it even if a write throws.
        _refreshingFieldUi = true;
        try
        {
            var field = _vm.ActiveField;
            // Relies on _fieldTypeButtons being built in the same order as SignFieldKinds.All, so
            // index i names the same kind in both.
            for (int i = 0; i < _fieldTypeButtons.Count; i++)
                _fieldTypeButtons[i].Active = SignFieldKinds.All[i] == _vm.PendingFieldType;

            // With no active field, the labels describe the armed type, i.e. the next box to be
            // drawn.
            var kind = field?.Type ?? _vm.PendingFieldType;
            _fieldHint.SetText(_vm.FieldPlacementHint);
            // A checkbox's name is only for the sender's records; every other box shows
            // its name to the signer.
            _fieldNameLabel.SetText(kind == SignFieldKind.Checkbox ? "Name it (for your records — not shown on the document):" : "Name:");
            _fieldNameEntry.TooltipText = kind == SignFieldKind.Checkbox ? "For your records — not shown on the document." : "Shown to the signer above the box.";

            _fieldNameEntry.SetText(field?.Label ?? "");
            _fieldNameEntry.PlaceholderText = SignFieldKinds.DefaultLabel(kind);
            _fieldNameEntry.Sensitive = field != null;
            _fieldNameLabel.Visible = field != null;
            _fieldNameEntry.Visible = field != null;
            _fieldOptionalCheck.Visible = field != null && SignFieldKinds.IsOptionable(kind);
            // Active is set even while the check is hidden, so it is already correct when a field
            // becomes active.
            _fieldOptionalCheck.Active = field != null && !field.Required;
            _fieldRemoveButton.Sensitive = field != null;
            // Another box needs at least one pending box, and none past the cap.
            _fieldAddButton.Sensitive = _vm.HasPendingSignatureField && !_vm.PlacedFieldsAtCap;
            _fieldAddButton.TooltipText = _vm.PlacedFieldsAtCap ? "Up to 50 boxes." : "Place another box.";
            _fieldCreateButton.Sensitive = _vm.HasPendingSignatureField;
        }
        finally { _refreshingFieldUi = false; }
    }

    private void FocusFindEntry()
    {
        _findEntry.GrabFocus();
        // End -1 selects through the end, so typing replaces the previous query.
        _findEntry.SelectRegion(0, -1);
    }
    /// <summary>Draw one page's chrome — its marks, editable-block frame, placed fields,
    /// selection band, find matches — in page-local pixels.</summary>
    private void RenderPageInto(int pageIndex, SKCanvas canvas, int width, int height)
    {
        // A zero-sized slot, e.g. before layout, draws nothing; the normalized-to-pixel scaling
        // below needs positive extents.
        if (width <= 0 || height <= 0) return;

        int pageWidth = width;
        int pageHeight = height;

        DrawPageMarks(pageIndex, canvas, pageWidth, pageHeight);
        DrawPageTextSelection(pageIndex, canvas, pageWidth, pageHeight);
        DrawEditTextBlock(pageIndex, canvas, pageWidth, pageHeight);
        _ptView.DrawFields(pageIndex, canvas);
        _ptView.DrawText(pageIndex, canvas);
        DrawShapeDraft(pageIndex, canvas);

        if (_vm.SelectedOverlay is { IsPicture: false } o &&
            SelectedOverlayRectPx(pageIndex) is { } rectPx)
        {
            DrawSelectionBox(canvas, rectPx, drawHandles: true);
            DrawTrashBadge(canvas, DeleteBadgeRect(rectPx, pageIndex));
        }
        DrawPictureChrome(pageIndex, canvas);
        DrawShapeChrome(pageIndex, canvas);
        DrawPlacedFields(canvas, pageIndex, pageWidth, pageHeight);

        if (_vm.EditTextSelection is { } sel && sel.PageIndex == pageIndex)
        {
            // Refined block selection: a thin line around the committed block.
            var r = SKRect.Create((float)(sel.Bbox.X * pageWidth), (float)(sel.Bbox.Y * pageHeight),
                (float)(sel.Bbox.Width * pageWidth), (float)(sel.Bbox.Height * pageHeight));
            DrawSelectionBox(canvas, r, drawHandles: false);
        }

        // Live rubber band while dragging on this page, in widget pixels. A Highlight drag
        // snaps to the PDF's own text runs: the drag start and the cursor get reprojected
        // into this page's normalized space so HighlightRunsFor sees the same shape it
        // would at commit time.
        if (_dragging && _gesturePage == pageIndex)
        {
            if (_inkPoints.Count > 0)
            {
                // Scale the stroke from page points to page pixels so the preview matches
                // the saved bake (which works in page user space).
                double pageW = _vm.PageSizePoints(pageIndex).Item1;
                // An unknown page size (width 0) leaves the weight unscaled.
                float widthPx = pageW > 0 ? pageWidth : 1f;
                float strokeWidthPx = (float)System.Math.Max(0.5, _vm.InkWeight * (pageW > 0 ? widthPx / pageW : 1.0));
                using var paint = new SKPaint
                {
                    Color = ArgbToSk(_vm.SelectedInkArgb),
                    StrokeWidth = strokeWidthPx,
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round,
                };
                using var path = new SKPath();
                path.MoveTo(_inkPoints[0]);
                for (int i = 1; i < _inkPoints.Count; i++) path.LineTo(_inkPoints[i]);
                canvas.DrawPath(path, paint);
            }
            else if (HighlightRunsInProgress(pageIndex) is { Count: > 0 } runs)
            {
                // Reuse OverlayCompositor so the live preview matches the committed bake's
                // run-aware geometry exactly.
                var preview = runs.Select(r => new PdfOverlay
                {
                    Kind = OverlayKind.Highlight,
                    PageIndex = pageIndex,
                    X = r.X, Y = r.Y, Width = r.Width, Height = r.Height,
                    HighlightColor = _vm.SelectedHighlightArgb,
                }).ToList();
                // The page box's rotation is passed so the preview rotates exactly as the
                // committed highlight will.
                var page = _vm.PlacedTextPageBox(pageIndex);
                var (pw, ph) = _vm.PageSizePoints(pageIndex);
                OverlayCompositor.DrawPlacedOverlays(canvas, preview,
                    pageWidth, pageHeight, ph,
                    PageGeometry.NormalizeRotation(page.Item2));
            }
            else
            {
                float left = (float)System.Math.Min(_dragStartX, _dragCurX);
                float top = (float)System.Math.Min(_dragStartY, _dragCurY);
                float dw = (float)System.Math.Abs(_dragCurX - _dragStartX);
                float dh = (float)System.Math.Abs(_dragCurY - _dragStartY);

                // While laying out a signature field the band shows the box it will become,
                // in the lighter accent fill with a solid edge.
                var band = _placingField ? new SKColor(255, 214, 10, 34) : new SKColor(255, 225, 77, 85);
                var edge = new SKColor(255, 214, 10, (byte)(_placingField ? 255 : 170));
                using var rubberFill = new SKPaint { Color = band, Style = SKPaintStyle.Fill };
                using var rubberStroke = new SKPaint { Color = edge, Style = SKPaintStyle.Stroke, StrokeWidth = _placingField ? 1.5f : 1f };
                canvas.DrawRect(left, top, dw, dh, rubberFill);
                canvas.DrawRect(left, top, dw, dh, rubberStroke);
            }
        }

        _ptView.DrawChrome(pageIndex, canvas);
        _ptView.DrawFieldChrome(pageIndex, canvas);

        // Find highlights: every match on this page, the current one stronger. Drawn above
        // marks so it stays visible.
        if (_vm.IsFindOpen)
        {
            var match = new SKColor(255, 214, 10, 77);
            var current = new SKColor(255, 214, 10, 140);
            using var ring = new SKPaint { Color = new SKColor(255, 214, 10, 255), Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
            // Search rects are page-normalized; each is at least 1 px wide and tall so a tiny
            // match still shows.
            foreach (var (n, isCur) in _vm.SearchRectsForPage(pageIndex))
            {
                float fx = (float)(n.X * pageWidth), fy = (float)(n.Y * pageHeight);
                float fw = (float)System.Math.Max(1, n.W * pageWidth), fh = (float)System.Math.Max(1, n.H * pageHeight);
                using var fill = new SKPaint { Color = isCur ? current : match, Style = SKPaintStyle.Fill };
                canvas.DrawRect(fx, fy, fw, fh, fill);
                // Only the current match gets the solid outline on top of its stronger fill.
                if (isCur) canvas.DrawRect(fx, fy, fw, fh, ring);
            }
        }

        DrawGuides(canvas, pageIndex, pageWidth, pageHeight);
    }

    /// <summary>Highlight runs computed from the live drag band, snapped to this page's PDF
    /// text runs. Empty when not dragging with the Highlight tool, when the page has no size
    /// yet, or when nothing starts on a run — so the live preview falls back to a plain
    /// rubber band.</summary>
    private System.Collections.Generic.IReadOnlyList<PdfViewerViewModel.NormRect> HighlightRunsInProgress(int pageIndex)
    {
        // Field placement reuses the drag, so it must never turn into a highlight snap.
        if (_placingField || _vm.Tool != ViewerTool.Highlight) return System.Array.Empty<PdfViewerViewModel.NormRect>();
        var (pw, ph) = PageSizeFor(pageIndex);
        if (pw <= 0 || ph <= 0) return System.Array.Empty<PdfViewerViewModel.NormRect>();
        // Both drag ends are divided by the slot's pixel size, giving 0…1 page coordinates; e.g. x
        // 300 on a 600 px slot is 0.5.
        return _vm.HighlightRunsFor(pageIndex, _dragStartX / pw, _dragStartY / ph, _dragCurX / pw, _dragCurY / ph);
    }

    /// <summary>The page slot's current pixel extent, as the continuous view reports it.</summary>
    private (double w, double h) PageSizeFor(int pageIndex)
    {
        var (wPx, hPx) = _continuousView.PagePixelSize(pageIndex);
        return (wPx, hPx);
    }
    /// <summary>Selected-overlay rectangle in widget pixels for the given page, or null
    /// when the selection isn't on this page.</summary>
    private SKRect? SelectedOverlayRectPx(int pageIndex)
    {
        var sel = _vm.SelectedOverlay;
        if (sel == null || sel.PageIndex != pageIndex) return null;
        var (pw, ph) = PageSizeFor(pageIndex);
        if (pw <= 0 || ph <= 0) return null;
        return SKRect.Create((float)(sel.X * pw), (float)(sel.Y * ph),
            (float)(sel.Width * pw), (float)(sel.Height * ph));
    }

    /// <summary>This signature field's box in widget pixels on the given page (field rects
    /// are page-normalized, 0…1).</summary>
    private SKRect FieldRectPx(PlacedSignatureField f, double w, double h) =>
        SKRect.Create((float)(f.X * w), (float)(f.Y * h), (float)(f.W * w), (float)(f.H * h));

    /// <summary>The active field's box in widget pixels, or null when it isn't on this page
    /// — same guard as <see cref="SelectedOverlayRectPx"/>.</summary>
    private SKRect? ActiveFieldRectPx(int pageIndex)
    {
        var f = _vm.ActiveField;
        // Field pages are 1-based while pageIndex is 0-based, hence the +1.
        if (f == null || f.Page != pageIndex + 1) return null;
        var (pw, ph) = PageSizeFor(pageIndex);
        if (pw <= 0 || ph <= 0) return null;
        return FieldRectPx(f, pw, ph);
    }

    /// <summary>
    /// Chrome is 55% of the box's shorter edge, clamped between CropHandleReach and 16 px; a 20 px
    /// tall box gives 11 px.
    /// </summary>
    private static float ChromeSizePx(SKRect r) => System.Math.Clamp(
        System.Math.Min(r.Width, r.Height) * 0.55f,
        CropHandleReach, 16f);

    /// <summary>Draw every signature field on the page, with the active one's chrome on top —
    /// yellow, the accent every other selection indicator wears.</summary>
    private void DrawPlacedFields(SKCanvas canvas, int pageIndex, double w, double h)
    {
        int active = _vm.ActiveFieldIndex;
        // The faint fill marks where a box is.
        using var fillPaint = new SKPaint { Color = new SKColor(255, 214, 10, 34), Style = SKPaintStyle.Fill };
        using var borderPaint = new SKPaint { Color = new SKColor(255, 214, 10), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
        SKRect? activeRectPx = null;
        foreach (var (index, f) in _vm.PlacedFieldsForPage(pageIndex))
        {
            var r = FieldRectPx(f, w, h);
            canvas.DrawRect(r, fillPaint);
            // The active field's border is left to the dashed selection box drawn after the loop,
            // so it sits above every other field.
            if (index == active) { activeRectPx = r; } else { canvas.DrawRect(r, borderPaint); }
            DrawFieldCaption(canvas, r, f, selected: index == active);
        }
        // The active field's selection box is drawn last, after every field on the page, so no
        // later fill or caption covers its handles.
        if (activeRectPx is { } ar) DrawSelectionBox(canvas, ar, drawHandles: true, chrome: ChromeSizePx(ar));
    }

    /// <summary>The field's name above its box — otherwise a row of identical boxes tells the
    /// signer nothing about any of them.</summary>
    private void DrawFieldCaption(SKCanvas canvas, SKRect r, PlacedSignatureField field, bool selected)
    {
        var text = field.CanvasCaption;
        if (string.IsNullOrEmpty(text)) return;

        // Scaled up with the chrome, so a box big enough to re-aim gets a caption big
        // enough to read.
        float chrome = ChromeSizePx(r);
        // The caption is 80% of the chrome size, kept between 8 and 13 px.
        float size = System.Math.Clamp(chrome * 0.8f, 8f, 13f);
        using var font = new SKFont(SKTypeface.Default, size);
        using var paint = new SKPaint { Color = new SKColor(255, 214, 10), IsAntialias = true };
        // The baseline sits just above the top edge, or — when that would run off the top of
        // the page — just below it; and the caption is inset past the move handle so the
        // two never share a corner.
        float baseline = r.Top - 3f;
        // If the text would rise above y 0, it moves inside the box just under the top edge.
        if (baseline - size < 0f) baseline = r.Top + size + 2f;
        float x = (float)PlacedFieldChrome.CaptionX(r.Left, chrome, selected);
        canvas.DrawText(text, x, baseline, SKTextAlign.Left, font, paint);
    }

    /// <summary>Dashed selection border in the accent yellow with corner grab-handles
    /// (same affordance as the picture/shape frames).</summary>
    private static void DrawSelectionBox(SKCanvas canvas, SKRect r, bool drawHandles, float chrome = CropCornerSize)
    {
        using var dash = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0);
        using var ring = new SKPaint
        {
            Color = new SKColor(255, 214, 10),
            Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true,
            PathEffect = dash,
        };
        canvas.DrawRect(r, ring);

        if (!drawHandles) return;
        using var knob = new SKPaint { Color = new SKColor(255, 214, 10), Style = SKPaintStyle.Fill, IsAntialias = true };
        using var outline = new SKPaint { Color = new SKColor(0x0A, 0x0A, 0x0A), Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, IsAntialias = true };
        // Handle radius is half the chrome size, never under 3 px.
        float rad = System.Math.Max(3f, chrome / 2f);
        foreach (var c in Corners(r)) { canvas.DrawCircle(c, rad, knob); canvas.DrawCircle(c, rad, outline); }
    }

    private static SKPoint[] Corners(SKRect r) => new[]
    {
        new SKPoint(r.Left, r.Top), new SKPoint(r.Right, r.Top),
        new SKPoint(r.Left, r.Bottom), new SKPoint(r.Right, r.Bottom),
    };

    /// <summary>Which corner of <paramref name="r"/> is within <paramref name="slop"/> (by
    /// default <see cref="HandleHitSlop"/>), or -1.</summary>
    private static int HitCorner(SKRect r, double x, double y, double slop = HandleHitSlop) =>
        MarkDeleteBadge.CornerAt(r, x, y, slop);

    /// <summary>Box-sized corner slop for a signature box: a fixed hit area means a box with
    /// short edges has overlapping move and resize corners. Capped at
    /// <see cref="HandleHitSlop"/> so a big box keeps the same target as the other frames.</summary>
    private static double FieldCornerSlop(SKRect r) =>
        System.Math.Min(HandleHitSlop, System.Math.Max(2.0, System.Math.Min(r.Width, r.Height) * 0.25));

    /// <summary>
    /// Edges count as inside.
    /// </summary>
    private static bool ContainsPoint(SKRect r, double x, double y) =>
        x >= r.Left && x <= r.Right && y >= r.Top && y <= r.Bottom;
    /// <summary>The drag and click gestures' per-page wiring for a page slot.</summary>
    private void WireSlotGestures(Widget slot, int pageIndex)
    {
        // Drag (press → move → release): rubber band while an annotation tool / the
        // sign-field tool / Text drags, redaction-or-field drop on release. Browse
        // drag moves/resizes a selected overlay.
        var drag = GestureDrag.New();
        drag.OnDragUpdate += (g, a) => { _dragMods = GuideMods(g.GetCurrentEventState());
            // Keep Shift current during the drag, not just at press.
            try { _dragShift = ((int)g.GetCurrentEventState() & (int)Gdk.ModifierType.ShiftMask) != 0; } catch { _dragShift = false; }
            _lastDragOffsetX = a.OffsetX; _lastDragOffsetY = a.OffsetY; OnDragUpdate(a.OffsetX, a.OffsetY); };
        drag.OnDragEnd += (g, a) => { _dragMods = GuideMods(g.GetCurrentEventState()); SettleGesture(a.OffsetX, a.OffsetY); };
        slot.AddController(drag);

        // TAP (no movement) = click → select. Also detects double-click (n_press == 2)
        // on whichever tool is active, so tools can edit their own kind of thing on a
        // second click.
        var click = GestureClick.New();
        click.OnPressed += (g, a) => {
            _dragMods = GuideMods(g.GetCurrentEventState());
            // The text-block engine owns every click in EditText, so blocks are both
            // selectable (click) and editable (double-click) without toggling tools.
            bool shift = ((int)g.GetCurrentEventState() & (int)Gdk.ModifierType.ShiftMask) != 0;
            // A double-click in the field tool is swallowed before the other branches, so it never
            // reaches the text, picture or double-click handlers.
            if (a.NPress >= 2 && _vm.Tool == ViewerTool.ReviewFields)
                return; // a field isn't text-editable — move/resize via drag
            // Unlike the other double-click branches, EditText hands a second press to the
            // ordinary press handler, letting the text-block engine tell click from double-click
            // itself.
            if (a.NPress >= 2 && _vm.Tool == ViewerTool.EditText)
                OnPointerPressed(pageIndex, a.X, a.Y, shift);
            else if (a.NPress >= 2 && TryPlacedTextPress(pageIndex, a.X, a.Y, a.NPress, shift))
                return;
            else if (a.NPress >= 2 && PictureDoublePress(pageIndex, a.X, a.Y, a.NPress))
                return;
            else if (a.NPress >= 2) OnDoubleClick(pageIndex, a.X, a.Y);
            else OnPointerPressed(pageIndex, a.X, a.Y, shift);
        };
        click.OnReleased += (_, a) => OnPointerReleased(pageIndex, a.X, a.Y);
        slot.AddController(click);

        drag.OnCancel += (_, _) =>
        {
            // Placed text already mutated on OnDragUpdate, so a cancel settles with a zero
            // offset rather than replaying the last one.
            if (_browseDrag == BrowseDrag.PlacedText) { SettleGesture(0, 0); return; }
            // A compositor yanking control mid-move (Wayland/GNOME) won't deliver OnDragEnd —
            // settle with the last offset so the move still completes.
            if (_browseDrag is BrowseDrag.MoveOverlay or BrowseDrag.MovePending) SettleGesture(_lastDragOffsetX, _lastDragOffsetY);
            else if (_browseDrag is BrowseDrag.ResizePending) SettleGesture(_lastDragOffsetX, _lastDragOffsetY);
            else if (_browseDrag == BrowseDrag.EditTextBlock) SettleGesture(_lastDragOffsetX, _lastDragOffsetY);
        };

        // The placed-text view draws into and tracks the slot's own canvas.
        if (slot is SkiaCanvas slotCanvas) _ptView.AttachToSlot(slotCanvas, pageIndex);
    }
}
