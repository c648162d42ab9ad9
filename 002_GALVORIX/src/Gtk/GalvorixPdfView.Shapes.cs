/*
 * Runs the Shape tool's pointer gestures on PDF pages, the floating shape style bar, and the
 * viewer's app-wide keyboard commands. A drag stores the page transform and page index seen at
 * press time in _shapeMap and _shapePage. Settle, replay, cancel and guide queries all read those
 * two fields together with _browseDrag, and SettleShapeGesture clears them once the draw or edit
 * gesture has been handed to the view model. The bar's widgets push style changes to the view
 * model, while RefreshShapeBar writes the view model's ShapeBar state back into them under
 * _syncingShapeBar so those writes don't come back as new changes. Key presses map to AppCommand
 * values, which RunAppCommand dispatches.
 */
using System;
using System.Collections.Generic;
using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Shapes;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

/// <summary>
/// The shape gestures, the shape context bar, and the app shortcuts.
/// </summary>
internal sealed partial class GalvorixPdfView
{
    /// <summary>The badge rectangle's inflation for hit tests.</summary>
    private const float BadgeInflate = 3f;

    /// <summary>
    /// GDK keyval numbers compared against the raw keyval in ShapeKey; keypad Delete and BackSpace
    /// delete the same way Delete does.
    /// </summary>
    private const uint KeyEscape = 65307;
    private const uint KeyBackSpace = 65288;
    private const uint KeyKpDelete = 65439;
    private const uint KeyDelete = 65535;

    /// <summary>
    /// Settle a shape drag: draw → <see cref="PlaceShape"/>; a move or resize releases
    /// the edit gesture — both deferred to release so the shape never re-rasterises
    /// under the cursor.
    /// </summary>
    private void SettleShapeGesture(double offsetX, double offsetY)
    {
        // read the shape the press saw — reading the live one could have
        // followed a pane switch
        var map = _shapeMap;
        int shownOn = _shapePage;
        // The release point is the drag start plus the gesture offset, converted to page space; it
        // stays default when no map was captured, and in that case neither branch passes it on.
        var cur = map is { } ? map.Value.ToPage(_dragStartX + offsetX, _dragStartY + offsetY) : default;
        if (_browseDrag == BrowseDrag.ShapeDraw && _shapeDraw is { } draw)
        {
            // The drag mode and draw are cleared before the view model is called, so anything the
            // placement triggers already sees no draw in flight.
            _browseDrag = BrowseDrag.None;
            _shapeDraw = null;
            // Without a page map the draw can't be resolved, so it yields no model and is
            // abandoned instead of placed.
            var model = map is { } ? draw.Release(cur, offsetX, offsetY, _dragMods) : null;
            // A draw that yields no model is abandoned only while the Shape tool is still the
            // active tool.
            if (model is not null) _vm.PlaceShape(model, draw.Moved);
            else if (_vm.Tool == ViewerTool.Shape) _vm.AbandonShapeDraw();
        }
        else if (_browseDrag == BrowseDrag.ShapeEdit && _shapeEdit is { } edit)
        {
            _browseDrag = BrowseDrag.None;
            // With no map, the edit settles at its last sampled position instead of the release
            // point.
            var updated = map is { } ? edit.Release(cur, _dragMods) : edit.ReleaseAtLastSample();
            _shapeEdit = null;
            // An edit that changed nothing records no undo step.
            if (edit.Changed)
            {
                // Move gives "moved", Resize "resized", and any other mode "reshaped", each after
                // the updated shape's kind name.
                string label = edit.Kind == ShapeEditGesture.Mode.Move
                    ? ShapeKinds.Name(updated.Kind) + " moved."
                    : edit.Kind == ShapeEditGesture.Mode.Resize
                        ? ShapeKinds.Name(updated.Kind) + " resized."
                        : ShapeKinds.Name(updated.Kind) + " reshaped.";
                // Every adjust is one undo step, and the shape stays selected.
                _vm.ApplyShapeEdit(updated, keepSelected: true, label);
            }
        }
        // This reset runs on every path, including when neither branch matched, so a map or page
        // from this press can't carry into the next one.
        _browseDrag = BrowseDrag.None;
        _shapeMap = null;
        _shapePage = -1;
        // Uses the page index captured before the reset, so the page that showed the gesture and
        // its guides is redrawn.
        if (shownOn >= 0) RepaintPage(shownOn);
        // The bar is placed again because the selected shape may now sit somewhere else on screen.
        PlaceShapeBar();
    }

    /// <summary>
    /// A press on a shape's badge: deletes only when it wandered neither past the slop
    /// nor back off the badge.
    /// </summary>
    private void SettleShapeBadge(double offsetX, double offsetY)
    {
        // The wander flag is consumed on every release, whether or not the delete goes ahead.
        bool wandered = _badgeWandered;
        _badgeWandered = false;
        double slop = DragSlop();
        // Any movement past the slop on either axis counts as a drag; with a slop of 4, an offset
        // of (5, 0) cancels the delete.
        if (wandered || Math.Abs(offsetX) > slop || Math.Abs(offsetY) > slop) return;
        var rect = _gestureStartRectPx;
        // The badge rectangle is grown by BadgeInflate on each side, so a release just outside the
        // drawn badge still counts; ShapeCursor uses the same inflation for its pointer cursor.
        rect.Inflate(BadgeInflate, BadgeInflate);
        if (!rect.Contains((float)(_dragStartX + offsetX), (float)(_dragStartY + offsetY))) return;
        // Deletes only when the view model isn't busy and the selected shape is still the one
        // whose badge was pressed, so a selection change during the press blocks it.
        if (_vm.IsBusy || _vm.SelectedShape is not { Id: var id } sel || id != _shapeBadgeId) return;
        _vm.DeleteShape(sel.Id);
    }

    /// <summary>Whether a shape draw or move is in flight.</summary>
    private bool IsShapeGestureActive
        => _browseDrag is BrowseDrag.ShapeDraw or BrowseDrag.ShapeEdit;

    /// <summary>
    /// Re-run the live shape gesture with the held modifiers — a held shift/ctrl
    /// constrains the shape.
    /// </summary>
    private bool ReplayShapeGesture(GuideModifiers mods)
    {
        // Returns true whenever a gesture is in flight, even when the replay changes nothing, so
        // the modifier key counts as handled.
        if (!IsShapeGestureActive) return false;
        _dragMods = mods;
        bool changed = _browseDrag == BrowseDrag.ShapeDraw
            ? _shapeDraw?.Replay(mods) == true
            : _shapeEdit?.Replay(mods) == true;
        // Repaints only when the replay actually altered the shape.
        if (changed) RepaintPage(_shapePage);
        return true;
    }

    // — Shape editing (Shape-tool gestures: draw / move / resize / recolor) ——————
    //  Gestures buffer the whole interaction and place it on release so the shape
    //  never re-rasterises under the cursor.

    /// <summary>Escape cancels the live shape draw or move, restoring a moved shape to where it began.</summary>
    private bool CancelShapeGesture()
    {
        // The Cancelled: false pattern makes a second Escape fall through and return false,
        // leaving the key for other handlers.
        if (_browseDrag == BrowseDrag.ShapeDraw && _shapeDraw is { Cancelled: false } draw)
        {
            draw.Cancel();
            // A cancelled draw is also abandoned in the view model; a cancelled edit only repaints
            // and stays in _shapeEdit until release settles it.
            _vm.AbandonShapeDraw();
            RepaintPage(_shapePage);
            return true;
        }
        if (_browseDrag == BrowseDrag.ShapeEdit && _shapeEdit is { Cancelled: false } edit)
        {
            edit.Cancel();
            RepaintPage(_shapePage);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The shape gesture's guides to draw — together with the transform that puts them on
    /// screen — when the gesture is on <paramref name="pageIndex"/>; null otherwise.
    /// </summary>
    private (IReadOnlyList<GuideSegment> Segments, Affine Map)? ShapeGuidesOn(int pageIndex)
    {
        // Guides are returned only for the page the gesture was captured on, and only when a map
        // exists.
        if (_shapePage != pageIndex || _shapeMap is not { } map) return null;
        var segments = IsShapeGestureActive ? (_browseDrag == BrowseDrag.ShapeDraw ? _shapeDraw?.Guides : _shapeEdit?.Guides) : null;
        // An empty or missing guide list is returned as null, so callers draw nothing; otherwise
        // the map's canvas affine goes with the segments.
        return segments is { Count: > 0 } ? (segments, map.ToCanvasAffine) : null;
    }

    /// <summary>The key shortcuts that act on the selected shape; false when none applies.</summary>
    private bool ShapeKey(uint keyval, ModifierType state)
    {
        // Escape is claimed only when there was a live gesture to cancel.
        if (keyval == KeyEscape && CancelShapeGesture()) return true;
        // The delete keys act only with a selected shape, no text being edited, no text entry
        // focused and no gesture in flight, so BackSpace typed into a field never deletes a shape.
        if ((keyval == KeyDelete || keyval == KeyKpDelete || keyval == KeyBackSpace)
            && _vm.SelectedShape is not null && !_vm.IsEditingText && !IsTextEntryFocused()
            && !IsShapeGestureActive)
        {
            _vm.DeleteSelectedShape();
            return true;
        }
        return false;
    }

    /// <summary>
    /// The cursor the shape tool shows over a page point — a cross while drawing or over
    /// a handle, a pointer over the selected shape's badge — or null for the default arrow.
    /// </summary>
    private string? ShapeCursor(int page, double x, double y)
    {
        // The active tool and any live gesture decide the cursor first; handle and badge hits are
        // tested only with no tool active and the selected shape on this page.
        if (_vm.Tool == ViewerTool.Shape || _browseDrag == BrowseDrag.ShapeDraw)
            return "crosshair";
        if (_browseDrag == BrowseDrag.ShapeEdit)
            return _shapeEdit?.Kind == ShapeEditGesture.Mode.Move
                ? "grabbing" : "crosshair";
        if (_vm.Tool != ViewerTool.None || _vm.SelectedShape is not { } selected
            || selected.PageIndex != page || ShapeMap(page) is not { } map) return null;
        var pointer = new PointD(x, y);
        // A line is hit-tested at its two end points and any other shape at its corner handles,
        // both in canvas coordinates.
        if (selected.IsLine)
        {
            var a = map.ToCanvas(selected.Start);
            var b = map.ToCanvas(selected.End);
            if (ShapeGeometry.PickLineEnd(new PointD(a.X, a.Y), new PointD(b.X, b.Y), pointer)
                is not null) return "crosshair";
        }
        else
        {
            var rect = map.ToCanvas(selected.Rect);
            if (ShapeGeometry.HitsCornerHandle(
                new RectD(rect.Left, rect.Top, rect.Width, rect.Height), pointer))
                return "crosshair";
        }
        var badge = ShapeBadge(selected, page, map);
        badge.Inflate(BadgeInflate, BadgeInflate);
        // The badge shows the pointer cursor only while shapes can be edited.
        return _vm.CanEditShapes && badge.Contains((float)x, (float)y)
            ? "pointer" : null;
    }

    // — The shape options bar (a tool's resting chrome; text's pattern) ————————

    private void InstallShapeBar(Overlay host)
    {
        _shapeBarHost = host;
        // The bar starts hidden; RefreshShapeBar sets its visibility from the view model's
        // ShapeBar state.
        var bar = GtkUi.Box(Orientation.Horizontal, 14);
        bar.AddCssClass("text-style-bar");
        bar.AddCssClass("shape-bar");
        bar.Halign = Align.Center;
        bar.Valign = Align.End;
        bar.MarginBottom = 18;
        bar.Visible = false;
        bar.TooltipText = null;

        _shapeBarIcon = Icon(ToolbarGlyph.ShapeRectangle, 16);
        _shapeBarIcon.Image.MarginStart = 4;
        bar.Append(NoFocus(_shapeBarIcon.Image));

        // Fill is one two-cell group: Outline/Filled reads as a mode,
        // not two free actions.
        _shapeFillGroup = GtkUi.Box(Orientation.Horizontal, 0);
        _shapeFillGroup.AddCssClass("linked");
        _shapeFillGroup.TooltipText = "Outline or filled";
        // The labels at FillSegments index 0 and 1 match the segment numbers these toggles pass to
        // PickFill.
        _shapeOutline = NoFocus(ToggleButton.NewWithLabel(ShapeBarState.FillSegments[0]));
        _shapeFilled = NoFocus(ToggleButton.NewWithLabel(ShapeBarState.FillSegments[1]));
        _shapeOutline.TooltipText = "Outline or filled";
        _shapeFilled.TooltipText = "Outline or filled";
        _shapeOutline.OnClicked += (_, _) => PickFill(0);
        _shapeFilled.OnClicked += (_, _) => PickFill(1);
        _shapeFillGroup.Append(_shapeOutline);
        _shapeFillGroup.Append(_shapeFilled);
        bar.Append(_shapeFillGroup);

        var swatches = GtkUi.Box(Orientation.Horizontal, 6);
        foreach (var swatch in TextInk.Swatches)
        {
            var button = NoFocus(Button.New());
            button.AddCssClass("text-swatch");
            button.Valign = Align.Center;
            button.TooltipText = swatch.Name;
            // Each swatch button gets its own inline CSS rule that paints the swatch's hex as its
            // background.
            GtkUi.AddInlineCss(button, "button.text-swatch { background-image:none; background-color:" + swatch.Hex + "; }");
            var pickedSwatch = swatch;
            button.OnClicked += (_, _) =>
            {
                // Clicks that arrive while RefreshShapeBar is writing into the widgets are
                // dropped.
                if (!_syncingShapeBar) _vm.ApplyShapeStyleChange(ShapeBarState.SwatchPicked(pickedSwatch));
            };
            // The button and swatch pairs are kept so RefreshShapeBar can mark the swatch that
            // matches the current ink.
            _shapeSwatches.Add((button, swatch));
            swatches.Append(button);
        }
        bar.Append(swatches);

        // The any-colour control — GTK's colour dialog button, or the older
        // colour button before GTK 4.10; absent if neither can be built.
        _shapeCustom = BuildShapeCustomColor();
        if (_shapeCustom is not null) bar.Append(_shapeCustom);

        var weight = GtkUi.Box(Orientation.Horizontal, 4);
        _shapeThinner = NoFocus(Button.NewWithLabel("−"));
        _shapeThinner.AddCssClass("flat");
        _shapeThinner.TooltipText = "Thinner";
        // When Thinner returns null, nothing is applied; the Thicker button below works the same
        // way.
        _shapeThinner.OnClicked += (_, _) => { if (_vm.ShapeBar?.Thinner() is { } c) _vm.ApplyShapeStyleChange(c); };
        weight.Append(_shapeThinner);
        _shapeWeightMenu = NoFocus(MenuButton.New());
        _shapeWeightMenu.AddCssClass("flat");
        _shapeWeightMenu.TooltipText = "Line weight";
        _shapeWeightPopover = Popover.New();
        // The popover rows are rebuilt each time it opens, so the check mark follows the current
        // weight.
        _shapeWeightPopover.OnShow += (_, _) => FillShapeWeightMenu();
        _shapeWeightMenu.SetPopover(_shapeWeightPopover);
        weight.Append(_shapeWeightMenu);
        _shapeThicker = NoFocus(Button.NewWithLabel("+"));
        _shapeThicker.AddCssClass("flat");
        _shapeThicker.TooltipText = "Thicker";
        _shapeThicker.OnClicked += (_, _) => { if (_vm.ShapeBar?.Thicker() is { } c) _vm.ApplyShapeStyleChange(c); };
        weight.Append(_shapeThicker);
        bar.Append(weight);

        var opacity = GtkUi.Box(Orientation.Horizontal, 6);
        // The slider runs from 10 to 100 in steps of 1, and its value divided by 100 gives the
        // fraction, e.g. 55 becomes 0.55; opacity below 10 % can't be picked here.
        _shapeOpacity = NoFocus(Scale.NewWithRange(Orientation.Horizontal, 10, 100, 1));
        _shapeOpacity.DrawValue = false;
        _shapeOpacity.SetSizeRequest(84, -1);
        _shapeOpacity.Valign = Align.Center;
        _shapeOpacity.TooltipText = "Opacity";
        _shapeOpacity.OnValueChanged += (_, _) =>
        {
            if (_syncingShapeBar || _shapeOpacity is null) return;
            var picked = ShapeBarState.SliderMoved(_shapeOpacity.GetValue() / 100);
            // The label is updated at once only when the change is an Opacity change; other change
            // kinds leave it to the next refresh.
            if (picked is ShapeStyleChange.Opacity o)
                _shapeOpacityLabel?.SetText(ShapeStyleCatalog.OpacityTitle(o.Value));
            _vm.ApplyShapeStyleChange(picked);
        };
        opacity.Append(_shapeOpacity);
        _shapeOpacityLabel = new Label { WidthChars = 4, Xalign = 1 };
        _shapeOpacityLabel.AddCssClass("image-bar-weight");
        _shapeOpacityLabel.TooltipText = "Opacity";
        opacity.Append(NoFocus(_shapeOpacityLabel));
        bar.Append(opacity);

        _shapeBar = bar;
        host.AddOverlay(bar);
    }

    /// <summary>
    /// Pick a fill-mode segment and resync the toggles to the shape's state.
    /// </summary>
    private void PickFill(int segment)
    {
        // The resync afterwards sets both toggles from the view model's FillSegment, so the
        // clicked toggle's own state doesn't stand on its own.
        if (_syncingShapeBar) return;
        _vm.ApplyShapeStyleChange(ShapeBarState.FillPicked(segment));
        RefreshShapeBar();
    }

    /// <summary>The bar's any-colour widget; null when neither dialog flavour can be built.</summary>
    private Widget? BuildShapeCustomColor()
    {
        try
        {
            // The runtime GTK minor version picks between the dialog button and the legacy
            // ColorButton; alpha is off in both.
            if (global::Gtk.Functions.GetMinorVersion() >= 10)
            {
                var dialog = ColorDialog.New();
                dialog.SetWithAlpha(false);
                dialog.SetTitle("Shape Color");
                var button = NoFocus(ColorDialogButton.New(dialog));
                button.TooltipText = "Custom color";
                button.OnNotify += (_, a) =>
                {
                    // Notify fires for every property; only an rgba change outside a refresh is
                    // applied.
                    if (a.Pspec.GetName() != "rgba" || _syncingShapeBar) return;
                    ApplyShapeCustomColor(button.GetRgba());
                };
                return button;
            }
            var legacy = NoFocus(ColorButton.New());
            legacy.SetUseAlpha(false);
            legacy.SetTitle("Shape Color");
            legacy.TooltipText = "Custom color";
            legacy.OnColorSet += (_, _) => ApplyShapeCustomColor(legacy.Rgba);
            return legacy;
        }
        catch (Exception e)
        {
            // A failure is logged and the bar is built without a custom colour control.
            GALVORIX.Services.DiagnosticLogBuffer.Shared.Warn(
                "shapes", "The shape bar's custom color control could not be built.", e);
            return null;
        }
    }

    private void ApplyShapeCustomColor(Gdk.RGBA rgba)
    {
        // Each 0–1 channel is scaled by 255, rounded and clamped to a byte; e.g. 0.5 gives 127.5,
        // which Math.Round's default to-even rounding turns into 128.
        static byte ToByte(float v) => (byte)Math.Clamp(Math.Round(v * 255), 0, 255);
        _vm.ApplyShapeStyleChange(ShapeBarState.CustomColor(
            new Rgb24(ToByte(rgba.Red), ToByte(rgba.Green), ToByte(rgba.Blue))));
    }

    /// <summary>Rebuild the weight popover rows, current on every open.</summary>
    private void FillShapeWeightMenu()
    {
        // Without a popover or bar state the rows are left as they were.
        if (_shapeWeightPopover is null || _vm.ShapeBar is not { } state) return;
        var rows = GtkUi.Box(Orientation.Vertical, 0);
        rows.MarginStart = rows.MarginEnd = rows.MarginTop = rows.MarginBottom = 6;
        foreach (var (value, title) in state.WeightMenu)
        {
            // The current weight's title gets a check mark, and the other rows get three spaces so
            // the titles line up.
            var row = NoFocus(Button.NewWithLabel(
                (title == state.SelectedWeightTitle ? "✓ " : "   ") + title));
            row.AddCssClass("flat");
            if (row.GetChild() is Label menuLabel) menuLabel.Xalign = 0;
            // The loop value is copied into a local that each row's click handler keeps.
            double chosen = value;
            row.OnClicked += (_, _) =>
            {
                // shut the popover first, then apply
                _shapeWeightPopover.Popdown();
                _vm.ApplyShapeStyleChange(ShapeBarState.WeightPicked(chosen));
            };
            rows.Append(row);
        }
        _shapeWeightPopover.SetChild(rows);
    }

    private void RefreshShapeBar()
    {
        if (_shapeBar is null) return;
        var state = _vm.ShapeBar;
        // The bar's visibility follows whether the view model offers bar state; null hides it and
        // skips the sync.
        _shapeBar.Visible = state is not null;
        if (state is null) return;

        // The flag covers every widget write below, and the finally clause drops it even if a
        // write throws, so the bar keeps reacting to input afterwards.
        _syncingShapeBar = true;
        try
        {
            _shapeBarIcon.Set(GlyphOf(state.Kind));
            _shapeBarIcon.Image.TooltipText = state.IconHelp;
            _shapeFillGroup.Visible = state.ShowsFill;
            _shapeOutline.Active = state.FillSegment == 0;
            _shapeFilled.Active = state.FillSegment == 1;

            foreach (var (button, swatch) in _shapeSwatches)
            {
                if (state.CurrentSwatch?.Hex == swatch.Hex)
                    button.AddCssClass("text-swatch-selected");
                else
                    button.RemoveCssClass("text-swatch-selected");
            }

            try
            {
                var rgba = new Gdk.RGBA();
                // The ink string is parsed by Gdk; a parse failure is caught below.
                rgba.Parse(state.Style.Ink);
                if (_shapeCustom is ColorDialogButton cdb) cdb.SetRgba(rgba);
                else if (_shapeCustom is ColorButton cb) cb.SetRgba(rgba);
            }
            catch
            {
                // An ink Gdk cannot parse leaves the widget's last colour.
            }

            _shapeWeightMenu.Label = state.SelectedWeightTitle;
            _shapeThinner.Sensitive = state.CanThinner;
            _shapeThicker.Sensitive = state.CanThicker;

            double percent = Math.Round(state.Style.Opacity * 100);
            // The slider is set only when it differs by more than 0.001, so a matching value
            // triggers no change.
            if (Math.Abs(_shapeOpacity.GetValue() - percent) > 0.001)
                _shapeOpacity.SetValue(percent);
            _shapeOpacityLabel.SetText(state.OpacityTitle);
        }
        finally
        {
            _syncingShapeBar = false;
        }
        // Placement comes after the refresh because the bar may have just become visible.
        PlaceShapeBar();
    }

    /// <summary>The same top/bottom choice as the text bar, off the selected shape.</summary>
    private void PlaceShapeBar()
    {
        // A hidden bar isn't placed.
        if (_shapeBar is null || _shapeBarHost is null || !_shapeBar.Visible) return;
        bool atTop = false;
        try
        {
            if (_vm.SelectedShape is { } shape
                && ShapeMap(shape.PageIndex) is { } map
                && _continuousView.PageWidget(shape.PageIndex) is { } page)
            {
                // The shape's visible rectangle is projected to the canvas, and its top and bottom
                // edges are translated into host coordinates.
                var shown = ShownShape(shape);
                var proj = map.ToCanvas(shown.VisibleRect);
                if (page.TranslateCoordinates(_shapeBarHost,
                        proj.Left, proj.Top, out _, out var top)
                    && page.TranslateCoordinates(_shapeBarHost,
                        proj.Left, proj.Bottom, out _, out var bottom))
                {
                    var clear = ShapeBarState.KeepClearOf(new RectD(0, top, 1, bottom - top));
                    double viewHeight = _shapeBarHost.GetHeight();
                    double topInset = viewHeight - 76 - 18;
                    // The bar moves to the top when the kept-clear span reaches past viewHeight −
                    // 94 and starts below 94; in a 600-high host, a span of 520–560 moves it up,
                    // while one of 60–560 keeps it at the bottom.
                    atTop = clear.MaxY > topInset && clear.MinY > 94;
                }
            }
        }
        catch
        {
            // the bar keeps the bottom
        }
        // The 18-px margin follows the alignment, so the gap stays on whichever edge holds the
        // bar.
        _shapeBar.Valign = atTop ? Align.Start : Align.End;
        _shapeBar.MarginTop = atTop ? 18 : 0;
        _shapeBar.MarginBottom = atTop ? 0 : 18;
    }

    // — App shortcuts ——————————————————————————————————————————————

    internal bool HandleAppShortcut(uint keyval, ModifierType state)
    {
        // While renaming, no shortcut is handled, so keys go to the rename entry.
        if (_renaming) return false;
        var command = AppShortcuts.For(keyval,
            state.HasFlag(ModifierType.ControlMask),
            state.HasFlag(ModifierType.ShiftMask),
            state.HasFlag(ModifierType.AltMask));
        // Returns true only when a command matched and RunAppCommand handled it.
        return command != AppCommand.None && RunAppCommand(command);
    }

    internal bool RunAppCommand(AppCommand command)
    {
        // Commands that need a document return false when none is open.
        if (AppShortcuts.NeedsDocument(command) && !_vm.HasDocument) return false;
        switch (command)
        {
            case AppCommand.Print:
                _vm.PrintCommand.Execute(null);
                return true;
            case AppCommand.CloseDocument:
                // With a document open it is closed; otherwise an empty tab is closed, and when
                // there is no tab host or that close fails, the window closes.
                if (_vm.HasDocument) _vm.CloseDocumentCommand.Execute(null);
                else if (_tabs?.CloseEmptyTab() != true) Win()?.Close();
                return true;
            case AppCommand.NewTab:
                // Without a tab host NewTab returns false, so the key isn't claimed.
                if (_tabs is null) return false;
                _tabs.NewTab();
                return true;
            case AppCommand.NextTab:
                // Tab switching reports the tab host's own result, and false when there is no tab
                // host.
                return _tabs?.SelectNext() ?? false;
            case AppCommand.PreviousTab:
                return _tabs?.SelectPrevious() ?? false;
            case AppCommand.Settings:
                SettingsRequested?.Invoke();
                return true;
            case AppCommand.ZoomIn:
                StepZoom(1);
                return true;
            case AppCommand.ZoomOut:
                StepZoom(-1);
                return true;
            case AppCommand.ActualSize:
                ApplyFit(PdfViewerViewModel.FitMode.ActualSize);
                return true;
            case AppCommand.FitWidth:
                ApplyFit(PdfViewerViewModel.FitMode.FitWidth);
                return true;
            case AppCommand.FitPage:
                ApplyFit(PdfViewerViewModel.FitMode.FitPage);
                return true;
            case AppCommand.ToggleAppearance:
                // The "shortcut" surface name marks this toggle for theme tracking, apart from the
                // toolbar's "pdf_toolbar".
                ToggleAppearance("shortcut");
                return true;
            case AppCommand.Help:
                PlatformLauncher.OpenUrl("https://docs.example/galvorix");
                return true;
            case AppCommand.ShortcutList:
                KeyboardShortcutsWindow.Present(Win());
                return true;
            default:
                return false;
        }
    }

    private void ToggleAppearance() => ToggleAppearance("pdf_toolbar");

    private void ToggleAppearance(string surface)
    {
        // The theme is toggled first, so both the toggle sync and the tracked IsLight value
        // reflect the new appearance.
        GalvorixTheme.Toggle();
        SyncThemeToggle();
        _vm.TrackThemeChanged(GalvorixTheme.IsLight, surface);
    }

    private void StepZoom(int direction)
    {
        RelayCommand command = direction > 0 ? _vm.ZoomInCommand : _vm.ZoomOutCommand;
        // When the command can't run, the fit mode is left untouched.
        if (!command.CanExecute(null)) return;
        // A manual zoom step leaves any fit mode.
        _fitMode = null;
        // The centre anchor is set only when the step changes the zoom by more than 1e-6, so a
        // step at the zoom limit sets no anchor.
        if (Math.Abs(PdfViewerViewModel.StepZoom(_vm.Zoom, direction) - _vm.Zoom) > 1e-6)
            _continuousView.AnchorNextZoomAtCentre();
        command.Execute(null);
    }
}
