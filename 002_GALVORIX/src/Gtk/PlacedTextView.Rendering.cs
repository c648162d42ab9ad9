using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using BravelyAccountGtk;
using Gtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

// The Gtk rendering of the placed text: the committed groups, their
// selection frame, and the one live editor. This part holds the
// input-method wiring, the caret blink, the coordinate maps and the
// drawing of the text and its chrome.
internal sealed partial class PlacedTextView
{
    private readonly List<(ToggleButton button, Image glyph, TextAlignBar.Segment segment)> _alignButtons = new();

    /// <summary>
    /// What <see cref="RefreshAlignmentBar"/> last drew in each
    /// segment's glyph slot: the asset name and the pixel size it was
    /// drawn at.
    /// </summary>
    private readonly Dictionary<TextBoxAlignment, (string assetName, int drawnPx)> _alignGlyphDrawn = new();

    private readonly List<(Button swatch, string hex)> _swatches = new();
    private readonly List<(Button swatch, int weight)> _borderSwatches = new();

    // The page the multicontext serves.
    private int _imPage = -1;
    private int _pinnedPage = -1;

    private readonly UiTimer _caretTimer = new() { Interval = TimeSpan.FromMilliseconds(530) };
    private bool _caretOn = true;

    private readonly UiTimer _watchdog = new() { Interval = TimeSpan.FromMilliseconds(250) };

    private readonly Dictionary<(string groupId, int px), SKBitmap?> _sprites = new();
    /// <summary>
    /// Keyed by group id and the map scale in hundredths, so each zoom level has its own bitmap. A
    /// null value records a sprite that rendered empty or failed, so it is not requested again
    /// until the cache is cleared.
    /// </summary>
    private readonly HashSet<(string groupId, int px)> _spritesInFlight = new();

    public PlacedTextView(PdfViewerViewModel vm,
        GalvorixContinuousView column,
        Func<Window?> window)
    {
        _vm = vm;
        _column = column;
        _window = window;

        _im = IMMulticontext.New();
        _im.InputPurpose = InputPurpose.Freeform;
        _im.InputHints = InputHints.NoEmoji | InputHints.NoSpellcheck;
        _im.SetUsePreedit(true);
        // The commit is posted rather than handled inline, so the text change runs on the UI
        // dispatcher after the input-method callback returns.
        _im.OnCommit += (_, a) => UiDispatcher.Post(() => OnImCommit(a.Str));
        _im.OnPreeditChanged += (_, _) => OnPreeditChanged();
        _im.OnPreeditEnd += (_, _) => OnPreeditChanged();
        _im.OnRetrieveSurrounding += (_, _) => OnRetrieveSurrounding();
        _im.OnDeleteSurrounding += (_, a) => OnDeleteSurrounding(a.Offset, a.NChars);

        _caretTimer.Tick += () =>
        {
            if (_vm.Editor is not { } ed)
            {
                // The blink timer stops itself once the editor closes, so it does not keep firing
                // with nothing to draw.
                _caretTimer.Stop();
                return;
            }
            _caretOn = !_caretOn;
            Repaint(ed.PageIndex);
        };
        _watchdog.Tick += WatchdogTick;

        _vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(PdfViewerViewModel.Editor):
                    UiDispatcher.Post(OnEditorChanged);
                    break;
                case nameof(PdfViewerViewModel.SelectedPlacedText)
                    or nameof(PdfViewerViewModel.CurrentTextStyle)
                    or nameof(PdfViewerViewModel.CurrentTextBorder)
                    or nameof(PdfViewerViewModel.CurrentTextAlignment):
                    // The style row speaks the model's notion of the
                    // current colours, border and alignment.
                    UiDispatcher.Post(() =>
                    {
                        RefreshStyleBar();
                        RepaintAll();
                    });
                    break;
                case nameof(PdfViewerViewModel.DocumentEpoch):
                    // The placed text changed under the view, and its
                    // sprite images with it.
                    UiDispatcher.Post(() =>
                    {
                        ClearSprites();
                        RepaintAll();
                    });
                    break;
            }
        };
        _vm.PlacedTextChanged += () => UiDispatcher.Post(() =>
        {
            // The caret shows solid after any text change, so typing never lands on the hidden
            // phase of the blink.
            _caretOn = true;
            if (_vm.Editor is { } ed)
            {
                // Growth is recomputed before the input-method cursor is placed and the page is
                // repainted, so both use the new frame size.
                ed.UpdateGrowth(GapPage(ed));
                UpdateImCursor();
                Repaint(ed.PageIndex);
            }
            else
            {
                RepaintAll();
            }
            RefreshStyleBar();
            RefreshFavoritesPopover(false);
        });
        _vm.EndGestureRequested += () =>
        {
            // A pending gesture ends unapplied when the model asks for it; false is passed through
            // as the end argument.
            if (_drag is not null || _fieldDrag is not null)
            {
                EndDrag(false);
            }
        };
        _vm.EndFieldGesture += () =>
        {
            if (_fieldDrag is not null)
            {
                EndFieldDrag(true);
            }
        };
        // The post makes the overlays appear on the UI thread.
        _vm.DetectedFieldsChanged += () => UiDispatcher.Post(RepaintAll);
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PdfViewerViewModel.IsReviewingFields)
                or nameof(PdfViewerViewModel.SelectedDetectedField))
            {
                // The next field's page brought into view.
                UiDispatcher.Post(FocusPageForFields);
            }
        };
        _vm.FieldScrollRequested += (page, rect) =>
            UiDispatcher.Post(() => ScrollToField(page, rect));
    }

    // ---------- coordinates ----------

    /// <summary>
    /// The view px a page displays at and its page→px map. Null when
    /// the viewer has not sized the column yet.
    /// </summary>
    private PlacedTextPainter.PageMap? MapFor(int pageIndex)
    {
        var (w, h) = _column.PagePixelSize(pageIndex);
        var box = _vm.PlacedTextPageBox(pageIndex).Box;
        // A /Rotate 90/270 sheet shows on its side, so its frame width
        // is the displayed height.
        double shown = RotationOf(pageIndex) is 90 or 270 ? h : w;
        // Zero or negative sizes mean the column has no layout yet or the crop is empty; returning
        // null keeps callers from dividing by zero.
        if (shown <= 0 || box.Width <= 0) return null;
        return PlacedTextPainter.PageMap.For(box, shown);
    }

    /// <summary>
    /// The page's own quarter-turn count from /Rotate, normalised.
    /// </summary>
    private int RotationOf(int pageIndex) => PageGeometry.NormalizeRotation(_vm.PlacedTextPageBox(pageIndex).Rotate);

    /// <summary>
    /// The document-frame → canvas transform for a page's own rotation:
    /// 90 turns the frame so its top shows at the right, 180 mirrors
    /// both axes (w − x, h − y), 270 is the inverse of 90. Identity at 0.
    /// </summary>
    internal static SKMatrix FrameToCanvas(int rotation, double w, double h)
        => rotation switch
        {
            90 => new SKMatrix(0f, -1f, (float)w, 1f, 0f, 0f, 0f, 0f, 1f),
            180 => new SKMatrix(-1f, 0f, (float)w, 0f, -1f, (float)h, 0f, 0f, 1f),
            270 => new SKMatrix(0f, 1f, 0f, -1f, 0f, (float)h, 0f, 0f, 1f),
            _ => SKMatrix.Identity
        };

    private SKMatrix FrameToCanvas(int pageIndex)
    {
        var (w, h) = _column.PagePixelSize(pageIndex);
        return FrameToCanvas(RotationOf(pageIndex), w, h);
    }

    private (double x, double y) ToFrame(int pageIndex, double px, double py)
    {
        int rot = RotationOf(pageIndex);
        // Rotation 0 returns the point unchanged without asking the column for the page size.
        if (rot == 0) return (px, py);
        var (w, h) = _column.PagePixelSize(pageIndex);
        // Each arm is the inverse of the matching FrameToCanvas matrix. At 90 on a 600 px wide
        // page, canvas (500, 40) maps back to frame (40, 100).
        return rot switch
        {
            90 => (py, w - px),
            180 => (w - px, h - py),
            _ => (h - py, px)
        };
    }

    /// <summary>
    /// A direction (not a point) taken back into the document frame:
    /// the same quarter turn with the translation removed.
    /// </summary>
    private (double dx, double dy) ToFrameVector(int pageIndex, double dx, double dy)
        => RotationOf(pageIndex) switch
        {
            90 => (dy, -dx),
            180 => (-dx, -dy),
            270 => (-dy, dx),
            _ => (dx, dy)
        };

    /// <summary>
    /// A document-frame rectangle drawn through the view transform; the
    /// corner round trip comes back axis-aligned, so the bounding rect
    /// is the rotated rectangle exactly.
    /// </summary>
    private SKRect FrameRectToCanvas(int pageIndex, SKRect frame)
        => RotationOf(pageIndex) == 0 ? frame : FrameToCanvas(pageIndex).MapRect(frame);

    /// <summary>
    /// The viewport rectangle in the page's document frame: the visible
    /// canvas rectangle with the 14 px scroll bar on the right edge cut
    /// off, pulled back through the page's rotation, and Y flipped to a
    /// bottom-left origin. Null when the viewer has not sized the column
    /// yet — there is no viewport to measure.
    /// </summary>
    private RectD? ViewportUp(int pageIndex)
    {
        if (_column.VisibleRectInPage(pageIndex) is not var (x, y, w, h)) return null;

        // Pulling the visible rectangle back through the quarter turn
        // gives the frame rectangle as its bounding rect.
        var widest = SKRect.Create((float)x, (float)y, (float)Math.Max(0, w - 14), (float)h);
        // When the matrix cannot be inverted the canvas rectangle is used unchanged.
        if (RotationOf(pageIndex) != 0 && FrameToCanvas(pageIndex).TryInvert(out var toFrame))
        {
            widest = toFrame.MapRect(widest);
        }

        // Negating Bottom flips Y to the bottom-left origin. The top edge becomes −Bottom, so a
        // rect spanning y 100..300 starts at −300 with height 200.
        return new RectD(widest.Left, -widest.Bottom, widest.Width, widest.Height);
    }

    private void Repaint(int pageIndex) => _column.QueueRenderPage(pageIndex);

    private void RepaintAll() => _column.QueueRenderAll();

    // ---------- drawing ----------

    public void DrawText(int pageIndex, SKCanvas canvas)
    {
        if (!_vm.PlacedTextModelValid || !_vm.IsPlacedTextEditablePage(pageIndex)) return;
        if (MapFor(pageIndex) is not { } map) return;

        // The save count is restored in finally, so a throw while drawing still leaves the canvas
        // transform as the caller had it.
        int saved = canvas.Save();
        try
        {
            canvas.Concat(FrameToCanvas(pageIndex));
            DrawTextInFrame(pageIndex, canvas, map);
        }
        finally
        {
            canvas.RestoreToCount(saved);
        }
    }

    private void DrawTextInFrame(int pageIndex, SKCanvas canvas, PlacedTextPainter.PageMap map)
    {
        var ed = _vm.Editor;
        foreach (var group in _vm.PlacedTextsForPage(pageIndex))
        {
            // The live editor draws its own instance; everything else
            // shows the committed drawing — except the drag, which
            // paints its preview in place of the original.
            if (ed is not null && ReferenceEquals(group, ed.Original)) continue;
            // During a drag the preview is painted where the original would be, so the group does
            // not show at both places.
            var painted = _drag?.Preview is { } preview && ReferenceEquals(group, _drag.Original) ? preview : group;
            DrawGroup(canvas, map, painted);
        }
        if (ed is not null && ed.PageIndex == pageIndex)
        {
            if (ed.IsField)
                DrawFieldEditorText(canvas, map, ed);
            else
                DrawEditorText(canvas, map, ed);
        }
    }

    /// <summary>
    /// The placed text alone, for the pane thumbnail, scaled to the
    /// given width.
    /// </summary>
    public void DrawTextForThumbnail(int pageIndex, SKCanvas canvas, double widthPx)
    {
        if (!_vm.PlacedTextModelValid || !_vm.IsPlacedTextEditablePage(pageIndex)) return;
        var (box, rotation) = _vm.PlacedTextPageBox(pageIndex);
        if (box.Width <= 0 || widthPx <= 0) return;
        int rot = PageGeometry.NormalizeRotation(rotation);
        // The document-frame geometry stood on its side and poured back
        // through the same quarter turn, with the frame spanning the
        // thumbnail's own width.
        double scale = widthPx / (rot is 90 or 270 ? box.Height : box.Width);
        var map = PlacedTextPainter.PageMap.For(box, box.Width * scale);
        int saved = canvas.Save();
        try
        {
            // h is the displayed height at that scale, so the rotation matrix translates by the
            // turned page's extent.
            double w = widthPx, h = (rot is 90 or 270 ? box.Width : box.Height) * scale;
            canvas.Concat(FrameToCanvas(rot, w, h));
            foreach (var group in _vm.PlacedTextsForPage(pageIndex))
            {
                if (group.Border is { } border && group.BorderFrame is { } borderFrame)
                    DrawBorder(canvas, map, borderFrame, border);
                PlacedTextPainter.DrawGroup(canvas, map, group,
                    PdfViewerViewModel.PlacedTextCatalog);
            }
        }
        finally
        {
            canvas.RestoreToCount(saved);
        }
    }

    /// <summary>
    /// The live box's chrome, or the selection frame of a committed
    /// selection on this page, laid inside the canvas's rotation like
    /// <see cref="DrawText"/>.
    /// </summary>
    public void DrawChrome(int pageIndex, SKCanvas canvas)
    {
        if (!_vm.PlacedTextModelValid || !_vm.IsPlacedTextEditablePage(pageIndex)) return;
        if (MapFor(pageIndex) is not { } map) return;

        int saved = canvas.Save();
        try
        {
            canvas.Concat(FrameToCanvas(pageIndex));
            DrawChromeInFrame(pageIndex, canvas, map);
        }
        finally
        {
            canvas.RestoreToCount(saved);
        }
    }

    private void DrawChromeInFrame(int pageIndex, SKCanvas canvas, PlacedTextPainter.PageMap map)
    {
        var ed = _vm.Editor;
        if (ed is not null && ed.PageIndex == pageIndex)
        {
            // A field editor returns before the committed selection frame is checked, so nothing
            // else on that page gets chrome while a field is being edited.
            if (ed.IsField) return; // a field owns no chrome
            var layout = ed.Layout();
            var geom = EditorGeometry(pageIndex, map, ed, layout, out var boxes, out var ghost);
            DrawFrameChrome(canvas, geom, _vm.Favorites.IsFavorite(ed.Text),
                RotationOf(pageIndex));
        }
        else if (_vm.SelectedPlacedText is { } g
            && g.PageIndex == pageIndex
            && _vm.PlacedTexts.Contains(g))
        {
            var shown = _drag?.Preview is { } preview && ReferenceEquals(g, _drag.Original) ? preview : g;
            DrawFrameChrome(
                canvas,
                SelectionGeometry(pageIndex, map, shown),
                _vm.Favorites.IsFavorite(shown.Text),
                RotationOf(pageIndex));
        }
    }

    private void DrawGroup(SKCanvas canvas, PlacedTextPainter.PageMap map, PlacedTextGroup group)
    {
        if (group.Border is { } border && group.BorderFrame is { } borderFrame)
            DrawBorder(canvas, map, borderFrame, border);

        // Falls back to the cached sprite only when the painter reports it could not draw the
        // group.
        if (!PlacedTextPainter.DrawGroup(canvas, map, group, PdfViewerViewModel.PlacedTextCatalog))
            DrawSprite(canvas, map, group);
    }

    /// <summary>
    /// The one active border of the box: a stroke as thick as the
    /// crop-pt weight says, drawn around the stroke rectangle the
    /// border geometry gives for the frame.
    /// </summary>
    internal static void DrawBorder(
        SKCanvas canvas,
        PlacedTextPainter.PageMap map,
        RectD frame,
        TextBorder border)
    {
        // The stroke rectangle comes from the border geometry and the line width follows the
        // weight, so a 2 pt border at scale 1.5 strokes 3 px.
        var rect = map.ToPx(TextBorderGeometry.StrokeRect(frame, border.Weight));
        using var paint = new SKPaint
        {
            Color = ToSk(border.Rgb),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = (float)(border.Weight * map.Scale),
            StrokeJoin = SKStrokeJoin.Miter,
            StrokeCap = SKStrokeCap.Butt, // a rectangle has no caps
            IsAntialias = true
        };
        canvas.DrawRect(rect, paint);
    }

    private static void DrawWords(SKCanvas canvas, PlacedTextPainter.PageMap map, TextFont font, string words, double x, double baseline, SKColor color, byte alpha = 255)
        => PlacedTextPainter.DrawWords(canvas, map, font, words, x, baseline, color, alpha);

    private static SKColor ToSk(Rgb24 c) => PlacedTextPainter.ToSk(c);

    // A group the painter cannot draw itself shows its stored sprite,
    // rendered once per group and scale and cached until the document
    // changes.
    private void DrawSprite(SKCanvas canvas, PlacedTextPainter.PageMap map, PlacedTextGroup group)
    {
        var sprites = _vm.PlacedTextSprites;
        // The group's source id is tried first and its own id second, so a group derived from
        // another still finds the sprite stored under its source.
        var sprite = sprites.FirstOrDefault(s => s.PageIndex == group.PageIndex && s.GroupId == (group.SourceId ?? group.Id))
                     ?? sprites.FirstOrDefault(s => s.PageIndex == group.PageIndex && s.GroupId == group.Id);
        if (sprite is null) return;

        // The scale is rounded to hundredths for the cache key, so scales that differ by less than
        // 0.005 share one bitmap; 1.234 and 1.236 both give 124 only if they round alike.
        int px = (int)Math.Round(map.Scale * 100);
        var key = (sprite.GroupId, px);
        var dest = map.ToPx(group.Bounds);

        if (_sprites.TryGetValue(key, out var cached))
        {
            if (cached is not null) canvas.DrawBitmap(cached, dest);
            return;
        }
        // Add returns false while a render for this key is still pending, so repeated paints
        // during that time start no second render and draw nothing for the group.
        if (!_spritesInFlight.Add(key)) return; // one render per key

        // The epoch is captured now so a render that finishes after ClearSprites has bumped it is
        // thrown away instead of storing a bitmap for the old document.
        int epoch = _spriteEpoch;
        var crop = _vm.PlacedTextPageBox(group.PageIndex).Box;
        RenderSpriteAsync(sprite, map.Scale, crop, key, epoch, group.PageIndex);
    }

    private async Task RenderSpriteAsync(
        PlacedTextDisplay.Sprite sprite,
        double scale,
        RectD crop,
        (string groupId, int px) key,
        int epoch,
        int page)
    {
        byte[]? png = null;
        try
        {
            png = await _vm
                .RenderPlacedTextSpriteAsync(sprite, scale, (crop.MinX, crop.MaxY))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "placed-text", "A sprite failed to render; the group shows nothing until the page redraws.", ex);
        }

        // Runs on the UI thread through the post below, because the render resumes on a pool
        // thread after ConfigureAwait(false) and the caches are touched only from the UI side.
        void Finish()
        {
            // The key leaves the in-flight set even when the epoch is stale, so a later paint can
            // request it again.
            _spritesInFlight.Remove(key);
            if (epoch != _spriteEpoch) return; // the document changed underneath

            SKBitmap? bitmap = null;
            try
            {
                if (png is not null && png.Length > 0) bitmap = SKBitmap.Decode(png);
            }
            catch { bitmap = null; /* corrupt sprite → nothing */ }
            // A null bitmap is stored too, so a failed or empty sprite is not rendered again on
            // every paint.
            _sprites[key] = bitmap; // negative results cache too
            Repaint(page);
        }

        UiDispatcher.Post(Finish);
    }

    private void ClearSprites()
    {
        // Bumping the epoch first makes every render still pending drop its result when it lands.
        _spriteEpoch++;
        foreach (var bitmap in _sprites.Values)
            bitmap?.Dispose();
        _sprites.Clear();
        _spritesInFlight.Clear();
    }

    // The growth band, in page points: the frame geometry's gap at the
    // page's drawing scale.
    private double GapPage(PlacedTextEditor ed)
    {
        // Before the column is sized the scale falls back to 1, which makes the gap come out in
        // page points unscaled.
        double scale = MapFor(ed.PageIndex)?.Scale ?? 1;
        double gap = new TextFrameGeometry.Sizes(ed.Font.GlyphBandHeight * scale).Gap;
        // The gap is sized at view pixels and then divided back by the scale, so at scale 2 a 12
        // px gap is 6 page points.
        return gap / scale;
    }

    // The editor's geometry, page→px.
    private TextFrameGeometry EditorGeometry(
        int pageIndex,
        PlacedTextPainter.PageMap map,
        PlacedTextEditor ed,
        TextEditorLayout layout,
        out IReadOnlyList<EditorLineBox> boxes,
        out (string chars, double width, int line, double baselinePage)? ghost)
    {
        ghost = null;
        double gap = GapPage(ed);
        int caret = ed.DisplayCaret;

        if (ed.GhostSuffix() is { } suffix)
        {
            var (line, x) = layout.Caret(caret);
            var lane = ed.Lanes.Lane(line);
            // The ghost suffix is cut to what still fits between the caret and the end of its
            // lane, so it never runs past the lane.
            double fit = lane.EndX - x;
            var (chars, width) = TextBoxGhost.Visible(suffix, t => layout.Font.Width(t), fit);
            ghost = (chars, width, line, x);
        }

        // Passing the ghost's end lets the caret line's box widen to cover the suggested suffix.
        // With no ghost these are all null.
        boxes = layout.LineBoxes(caret, gap, ghost?.baselinePage + ghost?.width, ghost?.line);
        return new TextFrameGeometry(
            boxes.Select(b => b.GlyphBox).ToList(),
            map.ToViewUp(),
            layout.CaretBand(caret),
            true,
            ed.HasGrownOnce,
            ed.DisplayText.Length > 0,
            !ed.Lanes.IsUniform,
            false,
            false,
            ViewportUp(pageIndex));
    }

    /// <summary>
    /// The per-line ink rectangles of a group's selection overlay, page
    /// points: each member line's glyph band widened on its trailing
    /// edge by the size-scaled gap at this group's drawing scale. A
    /// width-set line's band moves onto its lane's box instead.
    /// </summary>
    internal static List<RectD> SelectionLineBoxes(double scale, PlacedTextGroup group)
    {
        var font = PdfViewerViewModel.GroupFont(group);
        var bands = PdfViewerViewModel.MemberGlyphBands(group, font);
        if (bands.Count == 0) return bands;

        // A scale that is zero, negative or NaN falls back to 1, which keeps the divide below
        // finite.
        if (!(scale > 0)) scale = 1;
        double gap = new TextFrameGeometry.Sizes(font.GlyphBandHeight * scale).Gap / scale;
        var boxes = new List<RectD>(bands.Count);
        for (int i = 0; i < bands.Count; i++)
        {
            var band = bands[i];
            // The i < Members.Count check guards against more bands than members; any extra band
            // gets the plain widened box.
            boxes.Add(group.WidthSet && i < group.Members.Count
                ? TextBoxAlignmentLayout.LaneBox(band, group.Lanes.Lane(group.Members[i].Line))
                : new RectD(band.MinX, band.MinY, band.Width + gap, band.Height));
        }
        return boxes;
    }

    private TextFrameGeometry SelectionGeometry(int pageIndex, PlacedTextPainter.PageMap map, PlacedTextGroup group)
        => new(
            SelectionLineBoxes(map.Scale, group),
            map.ToViewUp(),
            null,
            false,
            false,
            true,
            !group.Lanes.IsUniform,
            false,
            true,
            ViewportUp(pageIndex));
}
