using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Shapes;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gdk;
using Gio;
using Gtk;
using Pango;
using SkiaSharp;

namespace GALVORIX.Gtk;

internal sealed partial class GalvorixPdfView : Box
{
    /// <summary>The "More" menu's drill-down: the Recent files list in place
    /// of the pills, with a back button to the main page and, when the list
    /// is not empty, a "Clear Menu" entry.</summary>
    private void ShowRecentPage()
    {
        if (_moreStack is not { } stack || _moreRecentPage is not { } page)
            return;
        // The page is rebuilt on every visit, so the old children go first or entries would pile
        // up.
        while (page.GetFirstChild() is { } child)
            page.Remove(child);
        var back = Button.NewWithLabel("‹ Open Recent");
        back.AddCssClass("flat");
        back.SetHalign(Align.Fill);
        if (back.GetChild() is Label backLabel)
            backLabel.Xalign = 0f;
        back.TooltipText = "Back to More";
        back.OnClicked += (_, _) => stack.SetVisibleChildName("main");
        page.Append(back);
        page.Append(Separator.New(Orientation.Horizontal));
        // With no recents store the list is empty, which leaves just the back button and
        // separator.
        var recents = _vm.Recents?.Visible() ?? Array.Empty<RecentDocument>();
        var titles = RecentDocuments.MenuTitles(recents, Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile));
        for (var i = 0; i < recents.Count; i++)
        {
            // Copied into a local so each click handler opens its own file rather than sharing the
            // loop variable.
            var path = recents[i].Path;
            var item = Button.NewWithLabel(titles[i]);
            item.AddCssClass("flat");
            item.SetHalign(Align.Fill);
            if (item.GetChild() is Label label)
            {
                label.Xalign = 0f;
                label.Ellipsize = EllipsizeMode.Middle;
                label.MaxWidthChars = 48;
            }

            item.TooltipText = path;
            item.OnClicked += (_, _) =>
            {
                // The popover closes first and the open is posted, so the menu is gone before the
                // document load begins.
                _morePopover?.Popdown();
                UiDispatcher.Post(() => _ = _vm.OpenRecentAsync(path));
            };
            page.Append(item);
        }

        // Clear Menu appears only when there is something to forget.
        if (recents.Count > 0)
        {
            page.Append(Separator.New(Orientation.Horizontal));
            var clear = Button.NewWithLabel("Clear Menu");
            clear.AddCssClass("flat");
            clear.SetHalign(Align.Fill);
            if (clear.GetChild() is Label clearLabel)
                clearLabel.Xalign = 0f;
            clear.TooltipText = "Forget every file on this list";
            clear.OnClicked += (_, _) =>
            {
                _morePopover?.Popdown();
                UiDispatcher.Post(() => _vm.Recents?.Clear());
            };
            page.Append(clear);
        }

        stack.SetVisibleChildName("recent");
    }

    /// <summary>The toolbar glyph for a shape kind.</summary>
    internal static ToolbarGlyph GlyphOf(ShapeKind kind) => kind switch
    {
        ShapeKind.Line => ToolbarGlyph.ShapeLine,
        ShapeKind.Arrow => ToolbarGlyph.ShapeArrow,
        ShapeKind.Rectangle => ToolbarGlyph.ShapeRectangle,
        ShapeKind.Square => ToolbarGlyph.ShapeSquare,
        ShapeKind.Circle => ToolbarGlyph.ShapeCircle,
        ShapeKind.Oval => ToolbarGlyph.ShapeOval,
        _ => ToolbarGlyph.ShapeStar,
    };

    private MenuButton BuildShapesCell(Box tools)
    {
        var face = Icon(ToolbarGlyph.Shapes, 18);
        var faceLabel = new Label();
        faceLabel.SetText("Shapes");
        faceLabel.AddCssClass("tool-caption");
        var stacked = GtkUi.Box(Orientation.Vertical, 2);
        stacked.AddCssClass("tool-cell-face");
        var faceContent = GtkUi.Box(Orientation.Vertical, 2);
        faceContent.Valign = Align.Center;
        faceContent.Halign = Align.Center;
        faceContent.Append(face.Image);
        faceContent.Append(faceLabel);
        stacked.Append(faceContent);
        stacked.SetSizeRequest(52, 36);
        var shapes = MenuButton.New();
        // Fall back to the bare label when the platform re-parents or rejects
        // the embedded stack child — a dead Shapes cell is worse than an
        // unlabeled button.
        try { shapes.SetChild(stacked); }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("toolbar", "The Shapes cell's face is unavailable; showing its label.", ex);
            shapes.Label = "Shapes";
        }
        shapes.AddCssClass("shapes-cell");
        Frameless(shapes);
        // MenuButton wraps its face in an inner Button; the cell class goes there when present so
        // styling hits the visible button.
        if (shapes.GetFirstChild() is Button innerShapes)
            innerShapes.AddCssClass("tool-cell");
        else
            shapes.AddCssClass("tool-cell");
        shapes.TooltipText = "Add a shape";

        var menu = Popover.New();
        menu.SetPosition(PositionType.Bottom);
        menu.HasArrow = false;
        var pick = GtkUi.Box(Orientation.Vertical, 2);
        pick.MarginStart = pick.MarginEnd = pick.MarginTop = pick.MarginBottom = 6;
        foreach (var kind in ShapeKinds.All)
        {
            var row = GtkUi.Box(Orientation.Horizontal, 8);
            row.Append(Icon(GlyphOf(kind), 16).Image);
            var name = new Label { Xalign = 0 };
            name.SetText(ShapeKinds.Name(kind));
            row.Append(name);
            var item = Button.New();
            item.SetChild(row);
            item.AddCssClass("flat");
            item.TooltipText = ShapeKinds.Name(kind);
            // A per-iteration copy of the kind for the click handler.
            var chosen = kind;
            item.OnClicked += (_, _) =>
            {
                menu.Popdown();
                UiDispatcher.Post(() =>
                {
                    _vm.ArmShape(chosen);
                    // Focus moves to the pages only when a document is open, so the next press
                    // draws there.
                    if (_vm.HasDocument)
                        _continuousView.Widget.GrabFocus();
                });
            };
            pick.Append(item);
            _shapesMenuItems.Add((item, kind));
        }
        menu.SetChild(pick);
        // Opening the picker commits any live edit first, so the pending change is not lost when a
        // new shape is armed.
        menu.OnShow += (_, _) => _vm.CommitLiveEdit();
        shapes.SetPopover(menu);
        _shapesMenu = menu;
        // The tool cell registers the inner button when there is one, matching where the cell
        // class was put.
        _toolCells.Add((shapes.GetFirstChild() is Button innerShapesCell ? innerShapesCell : shapes, face, ViewerTool.Shape));
        tools.Append(shapes);
        _shapesCell = shapes;
        return shapes;
    }

    /// <summary>The cell is sensitive only with a document showing whose
    /// shapes may be edited and no work in progress; when the document
    /// forbids editing, the tooltip says so.</summary>
    private void SyncShapesCell()
    {
        if (_shapesCell is not { } cell)
            return;
        // Sensitivity only — Hide() would blank the strip for the whole
        // document; here the cell simply dims.
        var showing = _vm.HasDocument;
        cell.Sensitive = showing && _vm.CanEditShapes && !_vm.IsBusy;
        cell.TooltipText = showing && !_vm.CanModifyDocument
            ? "This document doesn't allow editing."
            : "Add a shape";
    }

    private ShapeCanvasMap? ShapeMap(int page)
    {
        var (w, h) = PageSizeFor(page);
        // A zero or negative page size yields no map; callers treat null as "no shape interaction
        // on this page".
        return w > 0 && h > 0 ? _vm.ShapeMapFor(page, w, h) : null;
    }

    /// <summary>The shape to size against: the edit's live snapshot for the
    /// grabbed shape (the gesture mutates nothing until release).</summary>
    private ShapeModel ShownShape(ShapeModel shape)
        => _shapeEdit is { } g && g.Start.Id == shape.Id ? g.Current : shape;

    /// <summary>The chrome rect in CANVAS px: a line's bounds (its outline
    /// frames the whole stroke), the rect otherwise.</summary>
    private static SKRect ShapeSelectionRect(ShapeModel shape, ShapeCanvasMap map)
        => map.ToCanvas(shape.IsLine ? shape.Bounds : shape.Rect);

    private static IReadOnlyList<SKRect> ShapeCornerDiscs(SKRect box)
        => ShapeGeometry.CornerHandleRects(new RectD(box.Left, box.Top, box.Width,
                box.Height))
            .Select(r => SKRect.Create((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height))
            .ToList();

    private static (SKRect, SKRect) ShapeLineDiscs(ShapeModel line, ShapeCanvasMap map)
    {
        var a = map.ToCanvas(line.Start);
        var b = map.ToCanvas(line.End);
        var (s, e) = ShapeGeometry.LineHandleRects(new PointD(a.X, a.Y), new PointD(b.X, b.Y));
        return (SKRect.Create((float)s.X, (float)s.Y, (float)s.Width, (float)s.Height),
            SKRect.Create((float)e.X, (float)e.Y, (float)e.Width, (float)e.Height));
    }

    /// <summary>The delete badge's rect, placed against the shape's selection
    /// rect on its page.</summary>
    private SKRect ShapeBadge(ShapeModel shape, int page, ShapeCanvasMap map)
        => DeleteBadgeRect(ShapeSelectionRect(shape, map), page);

    /// <summary>Markup and shapes interleave by write order: each run of
    /// placed overlays draws before the shape that follows it. Plain pages
    /// keep the single-run fast path.</summary>
    private void DrawPageMarks(int pageIndex, SKCanvas canvas, int w, int h)
    {
        var heightPoints = _vm.PageSizePoints(pageIndex).Item2;
        var placed = _vm.PlacedTextPageBox(pageIndex).Item2;
        var viewRotation = PageGeometry.NormalizeRotation(placed);
        var stack = _vm.PageMarkStack(pageIndex);
        // With no shapes on the page the whole overlay list draws in one call; any shape splits
        // the stack into runs so z order between markup and shapes is kept.
        if (stack.All(m => m.Shape is null))
        {
            OverlayCompositor.DrawPlacedOverlays(canvas, _vm.OverlaysForPage(pageIndex), w, h,
                heightPoints, viewRotation);
            return;
        }
        var map = _vm.ShapeMapFor(pageIndex, w, h);
        var run = new List<PdfOverlay>();
        foreach (var mark in stack)
        {
            if (mark.Overlay is { } overlay)
            {
                run.Add(overlay);
                continue;
            }
            // Flushing the pending run before the shape puts the markup written earlier beneath it
            // and anything later above it.
            if (run.Count > 0)
            {
                OverlayCompositor.DrawPlacedOverlays(canvas, run, w, h, heightPoints,
                    viewRotation);
                run.Clear();
            }
            // A page whose size is unknown has no map, so its shapes are skipped while its markup
            // still draws.
            if (map is { } m)
                ShapePainter.Draw(canvas, m, ShownShape(mark.Shape!), 255);
        }
        // Overlays after the last shape are still buffered here; without this final flush they
        // would never draw.
        if (run.Count > 0)
            OverlayCompositor.DrawPlacedOverlays(canvas, run, w, h, heightPoints,
                viewRotation);
    }

    /// <summary>The in-progress shape's live preview, drawn through the page
    /// mapping captured at press.</summary>
    private void DrawShapeDraft(int pageIndex, SKCanvas canvas)
    {
        // The preview draws only on the page the draw began on, using the map captured at press
        // rather than a fresh one.
        if (_shapeDraw is { } draw && draw.PageIndex == pageIndex && draw.Preview is { } preview
            && _shapeMap is { } map)
            ShapePainter.Draw(canvas, map.CanvasMatrix, preview, 255);
    }

    /// <summary>The selection chrome over the selected shape: lines get their
    /// two end grips, other shapes a dashed outline with corner grips; the
    /// delete badge shows only while shapes can be edited.</summary>
    private void DrawShapeChrome(int pageIndex, SKCanvas canvas)
    {
        if (_vm.SelectedShape is not { } selected || selected.PageIndex != pageIndex
            || ShapeMap(pageIndex) is not { } map)
            return;
        // The grabbed shape shows its live snapshot, so grips and badge follow the drag before
        // anything is committed.
        var shape = ShownShape(selected);
        if (shape.IsLine)
        {
            var (s, e) = ShapeLineDiscs(shape, map);
            DrawAccentDisc(canvas, s);
            DrawAccentDisc(canvas, e);
        }
        else
        {
            var rect = map.ToCanvas(shape.Rect);
            using var dash = SKPathEffect.CreateDash([5f, 3f], 0f);
            using var paint = new SKPaint
            {
                Color = BrandYellow,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.5f,
                IsAntialias = true,
                PathEffect = dash,
            };
            canvas.DrawRect(rect, paint);
            foreach (var d in ShapeCornerDiscs(rect))
                DrawAccentDisc(canvas, d);
        }
        // The badge is hidden when shapes can't be edited, matching ShapePress, which ignores
        // badge hits then.
        if (_vm.CanEditShapes)
            DrawTrashBadge(canvas, ShapeBadge(shape, pageIndex, map));
    }

    /// <summary>A shape primary press: the armed shape tool draws; otherwise,
    /// on the selected shape's page, an end or corner grip hit grabs it (or is
    /// refused with a beep when shapes cannot be edited), and a badge hit
    /// starts the badge press.</summary>
    private bool ShapePress(int page, double x, double y)
    {
        // An armed shape tool takes every press, even on an existing shape.
        if (_vm.Tool == ViewerTool.Shape)
        {
            BeginShapeDraw(page, x, y);
            return true;
        }
        // Grips and badge respond only in the select tool and only on the selected shape's own
        // page.
        if (_vm.Tool != ViewerTool.None || _vm.SelectedShape is not { } selected
            || selected.PageIndex != page)
            return false;
        if (ShapeMap(page) is not { } map)
            return false;
        var p = new PointD(x, y);
        if (selected.IsLine)
        {
            var a = map.ToCanvas(selected.Start);
            var b = map.ToCanvas(selected.End);
            if (ShapeGeometry.PickLineEnd(new PointD(a.X, a.Y), new PointD(b.X, b.Y), p) is { } moveHead)
            {
                // A grip hit on a read-only or busy document is consumed with a beep, so it
                // neither edits nor falls through to a text selection.
                if (!_vm.CanEditShapes || _vm.IsBusy)
                {
                    Beep();
                    return ConsumePress(page, x, y);
                }
                BeginShapeEnd(page, map, selected, x, y, moveHead);
                return true;
            }
        }
        else
        {
            var canvasRect = map.ToCanvas(selected.Rect);
            if (ShapeGeometry.HitsCornerHandle(new RectD(canvasRect.Left, canvasRect.Top,
                    canvasRect.Width, canvasRect.Height), p))
            {
                if (!_vm.CanEditShapes || _vm.IsBusy)
                {
                    Beep();
                    return ConsumePress(page, x, y);
                }
                BeginShapeResize(page, map, selected, x, y);
                return true;
            }
        }
        // Grips are tested before the badge, so where they overlap the grip wins.
        if (_vm.CanEditShapes)
        {
            var badge = ShapeBadge(selected, page, map);
            var hit = badge;
            // The hit area grows by 3 px on each side, so a press just outside the drawn badge
            // still counts; the stored start rect stays the drawn size.
            hit.Inflate(3, 3);
            if (hit.Contains((float)x, (float)y))
            {
                _browseDrag = BrowseDrag.ShapeBadge;
                _shapeBadgeId = selected.Id;
                _badgeWandered = false;
                _gestureStartRectPx = badge;
                _dragStartX = x;
                _dragStartY = y;
                return true;
            }
        }
        return false;
    }

    /// <summary>Takes a press without starting a gesture: the answer for a
    /// shape that cannot be changed.</summary>
    private bool ConsumePress(int page, double x, double y)
    {
        // Marking the drag consumed keeps later drag updates from starting any other gesture for
        // this press.
        _browseDrag = BrowseDrag.Consumed;
        _dragStartX = x;
        _dragStartY = y;
        return true;
    }

    /// <summary>An audible refusal; a display that cannot beep is ignored.</summary>
    private static void Beep()
    {
        // Any failure to beep is swallowed so a refusal never throws from an input handler.
        try { Display.GetDefault()?.Beep(); }
        catch { }
    }

    /// <summary>A press on a shape's body: selects the hit shape and, when
    /// shapes can be edited, starts moving it. Returns true when the press
    /// landed on a shape that lies above any hit markup.</summary>
    private bool ShapeBodyPress(int page, double x, double y, PdfOverlay? overlayHit)
    {
        if (ShapeMap(page) is not { } map)
            return false;
        // Hit testing runs in page space, with the scale so tolerances stay in screen px at any
        // zoom.
        var p = map.ToPage(x, y);
        var hit = _vm.HitTestShape(page, p, map.Scale);
        if (hit is null)
            return false;
        // A markup above the shape in z takes the press.
        if (overlayHit is not null && overlayHit.Z > _vm.ShapeZ(hit.Id))
            return false;
        // Selection happens even when editing is refused, so a read-only shape can still be
        // selected.
        _vm.SelectShape(hit.Id); // selection follows the press
        if (!_vm.CanEditShapes || _vm.IsBusy)
            return ConsumePress(page, x, y);
        // The moved shape never joins its own snap set.
        AlignmentGuideDrag? guides = null;
        if (_vm.AlignmentGuidesEnabled)
            guides = AlignmentGuideDrag.Box(hit.Bounds, ShapeGuides.Seen(hit), map.Page,
                map.Scale, _vm.ShapeGuideTargets(page), new object[] { hit.Id }, _dragMods);
        StartShapeEdit(page, map, ShapeEditGesture.Move(hit, map.Page, p, guides), x, y);
        return true;
    }

    /// <summary>Starts drawing the armed shape; a press the view model
    /// refuses is consumed. Line kinds snap from the drawing anchor when
    /// alignment guides are on.</summary>
    private void BeginShapeDraw(int page, double x, double y)
    {
        // The start point is stored before the refusal check, so even a consumed press has a valid
        // drag origin.
        _dragStartX = x;
        _dragStartY = y;
        // A press is consumed if no kind is armed, the page has no map, or the view model declines
        // the draw.
        if (_vm.ArmedShape is not { } kind || ShapeMap(page) is not { } map
            || !_vm.BeginShapeDraw(page))
        {
            _browseDrag = BrowseDrag.Consumed;
            return;
        }
        var style = _vm.NewShapeStyle(kind);
        var p = map.ToPage(x, y);
        AlignmentGuideDrag? guides = null;
        if (ShapeKinds.IsLine(kind) && _vm.AlignmentGuidesEnabled)
        {
            var (grip, bounds) = ShapeGuides.DrawingAnchor(
                ShapeGeometry.Clamped(p, map.Page), style.Weight, map.Page);
            guides = AlignmentGuideDrag.LineEnd(ShapeGuides.ToGuide(grip), bounds, map.Page,
                map.Scale, _vm.ShapeGuideTargets(page), null, _dragMods);
        }
        _shapeDraw = new ShapeDrawGesture(page, kind, style, map.Page, p, guides);
        // The map is captured at press; later drags and the preview use it even if the page size
        // changes mid-gesture.
        _shapeMap = map;
        _shapePage = page;
        _browseDrag = BrowseDrag.ShapeDraw;
        RepaintPage(page);
    }

    /// <summary>Starts resizing a shape from a corner grip.</summary>
    private void BeginShapeResize(int page, ShapeCanvasMap map, ShapeModel shape, double x, double y)
        => StartShapeEdit(page, map, ShapeEditGesture.Resize(shape, map.Page,
            map.ToPage(x, y)), x, y);

    /// <summary>Starts dragging one line end, snapping from the dragging
    /// anchor when alignment guides are on; the line itself never joins the
    /// snap set.</summary>
    private void BeginShapeEnd(int page, ShapeCanvasMap map, ShapeModel line, double x, double y,
        bool movingStart)
    {
        AlignmentGuideDrag? guides = null;
        if (_vm.AlignmentGuidesEnabled)
        {
            var (anchorGrip, bounds) = ShapeGuides.DraggingAnchor(line, movingStart, map.Page);
            guides = AlignmentGuideDrag.LineEnd(ShapeGuides.ToGuide(anchorGrip), bounds,
                map.Page, map.Scale, _vm.ShapeGuideTargets(page), new object[] { line.Id },
                _dragMods);
        }
        StartShapeEdit(page, map, ShapeEditGesture.End(line, map.Page, map.ToPage(x, y),
            movingStart, guides), x, y);
    }

    private void StartShapeEdit(int page, ShapeCanvasMap map, ShapeEditGesture gesture,
        double x, double y)
    {
        _shapeEdit = gesture;
        _shapeMap = map;
        _shapePage = page;
        _dragStartX = x;
        _dragStartY = y;
        _browseDrag = BrowseDrag.ShapeEdit;
        RepaintPage(page);
    }

    /// <summary>A shape gesture's drag delta: the drag point mapped into page
    /// space through the captured map, the gesture sampled, and the page
    /// repainted so the draft or selected shape tracks the cursor.</summary>
    private void ShapeDragUpdate(double offsetX, double offsetY)
    {
        if (_shapeMap is not { } map)
            return;
        var p = map.ToPage(_dragStartX + offsetX, _dragStartY + offsetY);
        // The drag point is start plus offset, not an absolute position, so _dragStartX/Y must be
        // set at press before any update arrives.
        if (_browseDrag == BrowseDrag.ShapeDraw)
            _shapeDraw?.Sample(p, offsetX, offsetY, _dragMods);
        else
            _shapeEdit?.Sample(p, _dragMods);
        RepaintPage(_shapePage);
        // The shape bar is repositioned only for edits, since a draft has no bar.
        if (_browseDrag == BrowseDrag.ShapeEdit)
            PlaceShapeBar(); // follow the shape while the arm's bar shows
    }
}
