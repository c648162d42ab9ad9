/*
 * Builds and drives the placed-text view's controls outside the canvas drawing: a Favorites
 * popover, a right-click menu for placed text, clipboard copy and paste, and the border row of the
 * Edit toolbar. Copy offers a private JSON format plus plain text when the native union provider
 * is available, and remembers the JSON in _localPayload. Paste prefers that remembered payload
 * while the clipboard still holds this view's copy, and otherwise reads plain text asynchronously.
 * BuildBorderRow creates the border controls once, and RefreshBorderRow brings them in line with
 * the view model. While it does so, _syncingBorder is set so that change notifications are not
 * sent back as style edits. The favorites and border-weight popovers rebuild their content each
 * time they are shown.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using Galvorix.Core.Color;
using Galvorix.Core.Geometry;
using SkiaSharp;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Pango;
using GLib;
using GObject;
using Rect = Galvorix.Core.Geometry.RectD;
using Task = System.Threading.Tasks.Task;
using TextEditing = Galvorix.Core.Text.TextEditing;

namespace GALVORIX.Gtk;

internal sealed partial class PlacedTextView
{
    // The Favorites header button and its popover; the list is rebuilt each time
    // the popover is shown.
    public Widget BuildFavoritesButton(Widget? face = null)
    {
        var button = NoFocus(MenuButton.New());
        var hasFace = false;
        if (face is not null)
        {
            // If setting the supplied face widget throws, the button falls back to the text label
            // below; OutOfMemoryException is not caught and propagates.
            try
            {
                button.SetChild(face);
                hasFace = true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                hasFace = false;
            }
        }
        if (!hasFace)
            button.Label = "★ Favorites";
        button.AddCssClass("flat");
        if (hasFace)
        {
            button.AddCssClass("tb-icon");
            // HasFrame has its own try; if setting it fails, the failure is ignored and the icon
            // button keeps its frame.
            try
            {
                button.HasFrame = false;
            }
            catch
            {
            }
        }
        button.TooltipText = "Favorites: text you've saved to type again";

        var popover = Popover.New();
        // Passing force matters here because RefreshFavoritesPopover otherwise returns early
        // whenever the popover is not yet visible.
        popover.OnShow += (_, _) => RefreshFavoritesPopover(true);
        button.SetPopover(popover);
        _favoritesButton = button;
        _favoritesPopover = popover;
        return button;
    }

    private void RefreshFavoritesPopover(bool force = false)
    {
        // Without force, a rebuild happens only while the popover is open; a closed popover is
        // rebuilt on its next show anyway.
        if (_favoritesPopover is null || (!force && !_favoritesPopover.Visible))
            return;

        var content = GtkUi.Box(Orientation.Vertical, 6);
        content.MarginStart = content.MarginEnd = content.MarginTop = content.MarginBottom = 12;
        content.SetSizeRequest(320, -1);

        var entries = _vm.Favorites.Entries;
        if (entries.Count == 0)
        {
            var empty = new Label { Wrap = true, MaxWidthChars = 40, Xalign = 0f };
            empty.SetText("Star a text box to save what you typed. When you type the start of a favorite, press Tab to fill in the rest.");
            empty.AddCssClass("muted");
            content.Append(empty);
        }
        else
        {
            var list = GtkUi.Box(Orientation.Vertical, 2);
            // Only the first 200 favorites are listed, which keeps the rebuild bounded when the
            // list is long.
            foreach (var favorite in entries.Take(200))
            {
                var row = GtkUi.Box(Orientation.Horizontal, 8);
                // Copying into a local captures this iteration's favorite for the remove callback.
                var text = favorite;
                var star = BarButton("", "Remove from Favorites", () =>
                {
                    _vm.RemoveFavorite(text);
                    // Rebuilding right after removal replaces the whole content, so the removed
                    // row disappears while the popover stays open.
                    RefreshFavoritesPopover(true);
                });
                var starLabel = new Label();
                starLabel.SetMarkup("<span foreground=\"#FFD60A\" size=\"large\">★</span>");
                star.SetChild(starLabel);
                row.Append(star);

                var label = new Label { Xalign = 0f, Hexpand = true, Ellipsize = EllipsizeMode.End, MaxWidthChars = 36 };
                // Newlines are flattened to spaces so a multi-line favorite fits on one ellipsized
                // row; the tooltip keeps the full text.
                label.SetText(favorite.Replace('\n', ' '));
                label.TooltipText = favorite;
                row.Append(label);
                list.Append(row);
            }

            // The scroller grows with the list up to 320 pixels and then scrolls vertically;
            // horizontal scrolling is off because the labels ellipsize instead.
            var scroller = new ScrolledWindow
            {
                HscrollbarPolicy = PolicyType.Never,
                PropagateNaturalHeight = true,
                MaxContentHeight = 320,
            };
            scroller.SetChild(list);
            content.Append(scroller);

            var hint = new Label { Xalign = 0f };
            hint.SetText("Type the start of a favorite, then press Tab.");
            hint.AddCssClass("muted");
            content.Append(hint);
        }

        _favoritesContent = content;
        _favoritesPopover.SetChild(content);
    }

    /// <summary>
    /// Hook for a menu over the page's own text. It receives the page index, pointer coordinates
    /// and canvas, and returns true when it showed a menu.
    /// </summary>
    public Func<int, double, double, Widget, bool>? PageTextMenuProvider { get; set; }

    public bool ContextMenu(int pageIndex, double px, double py, Widget canvas)
    {
        // The page-text provider gets the first chance only with no tool or the edit-text tool
        // active; if it returns false, placed-text handling continues below.
        var pageTextTool = _vm.HasDocument
            && (_vm.Tool == ViewerTool.None || _vm.Tool == ViewerTool.EditText);
        if (pageTextTool && (PageTextMenuProvider?.Invoke(pageIndex, px, py, canvas) ?? false))
            return true;

        // Returning false tells the caller that no menu was shown, so it may handle the click
        // itself.
        if (!_vm.HasDocument || _vm.IsBusy || !_vm.PlacedTextModelValid)
            return false;
        // While detected fields are being reviewed, only the detected-field menu can appear, and
        // never while Find is open.
        if (_vm.IsReviewingFields)
            return !_vm.IsFindOpen && DetectedFieldContextMenu(pageIndex, px, py, canvas);
        if (_vm.Tool != ViewerTool.None && _vm.Tool != ViewerTool.AddText)
            return false;
        if (!_vm.CanEditPlacedTextOn(pageIndex) || MapFor(pageIndex) is not { } map)
            return false;

        // A typed form field under the pointer takes precedence over placed text.
        if (TypedFieldContextMenu(pageIndex, px, py, canvas))
            return true;

        // Any live edit is committed first, so the hit test and the menu actions work on committed
        // text.
        _vm.CommitLiveEdit();
        var (fx, fy) = ToFrame(pageIndex, px, py);
        var (x, y) = map.ToPage(fx, fy);
        // The hit tolerance is 3 frame units converted to page units; at a map scale of 1.5 that
        // is 3 / 1.5 = 2 page units.
        var group = _vm.PlacedTextAtOrFraming(pageIndex, x, y, 3d / map.Scale);
        if (group is null)
        {
            if (DetectedFieldContextMenu(pageIndex, px, py, canvas))
                return true;
            // Over a form widget on a field-editable page, no menu is shown, so the widget can
            // handle the click itself.
            if (_vm.IsFieldEditablePage(pageIndex) && _vm.FieldStackFor(pageIndex).AnyWidgetAt(x, y))
                return false;
        }

        var pop = Popover.New();
        pop.SetParent(canvas);
        pop.SetHasArrow(false);
        // A 1×1 rectangle at the pointer anchors the popover exactly at the click point.
        pop.SetPointingTo(new Gdk.Rectangle { X = (int)px, Y = (int)py, Width = 1, Height = 1 });
        pop.SetPosition(PositionType.Bottom);

        var list = GtkUi.Box(Orientation.Vertical, 2);
        list.MarginStart = list.MarginEnd = list.MarginTop = list.MarginBottom = 6;

        // Each item closes the menu before running its action, so an action that opens further UI
        // starts with the menu already gone.
        void AddItem(string label, Action action, bool enabled)
        {
            var item = NoFocus(Button.NewWithLabel(label));
            item.AddCssClass("flat");
            if (item.GetChild() is Label text)
                text.Xalign = 0f;
            item.Sensitive = enabled;
            item.OnClicked += (_, _) =>
            {
                pop.Popdown();
                action();
            };
            list.Append(item);
        }

        void AddSeparator() => list.Append(Separator.New(Orientation.Horizontal));

        // ClipboardMayHaveText only checks the advertised formats, so Paste can be enabled yet
        // find nothing usable; PastePlacedTextAt then returns without pasting.
        var canPaste = ClipboardMayHaveText();
        if (group is not null)
        {
            // Selecting the group first makes Copy, Align Lines Left and Delete, which act on the
            // selection, target this group.
            _vm.SelectPlacedText(group);
            AddItem("Edit", () => _vm.BeginEditingPlacedText(group), true);
            AddItem("Copy", CopySelectedPlacedText, true);
            AddItem("Paste", () => PastePlacedTextAt(pageIndex, x, y), canPaste);
            AddSeparator();
            var isFavorite = _vm.Favorites.IsFavorite(group.Text);
            AddItem(isFavorite ? "Remove from Favorites" : "Add to Favorites", () => _vm.ToggleFavorite(group.Text), true);
            if (!group.Lanes.IsUniform)
                AddItem("Align Lines Left", _vm.AlignSelectedLinesLeft, true);
            AddSeparator();
            AddItem("Delete", () => _vm.DeleteSelectedPlacedText(), true);
        }
        else
        {
            AddItem("Add Text Here", () => _vm.BeginNewPlacedText(pageIndex, x, y), true);
            AddItem("Paste", () => PastePlacedTextAt(pageIndex, x, y), canPaste);
        }

        pop.SetChild(list);
        // The page stays pinned while the menu is open. On close it is unpinned, and the per-click
        // popover is detached from the canvas.
        _column.PinPage(pageIndex, true);
        pop.OnClosed += (_, _) =>
        {
            _column.PinPage(pageIndex, false);
            pop.Unparent();
        };
        pop.Popup();
        return true;
    }

    /// <summary>
    /// Returns null when there is no default display or the lookup throws; every caller treats null
    /// as no clipboard.
    /// </summary>
    private Gdk.Clipboard? Clipboard()
    {
        try
        {
            return Display.GetDefault()?.GetClipboard();
        }
        catch
        {
            return null;
        }
    }

    public void CopySelectedPlacedText()
    {
        // Item1 is used as the plain text and Item2 as the serialized placed-text payload, as the
        // formats below show.
        if (_vm.CopySelectedPlacedText() is not { } copied)
            return;
        var clipboard = Clipboard();
        if (clipboard is null)
            return;

        try
        {
            // One content provider offers both the private JSON format and UTF-8 plain text. Other
            // applications can paste the text, while this view can restore full placed text.
            var provider = NativeClipboard.Union(new (string, byte[])[]
            {
                ("application/x-dev.bravely.galvorix.placed-text+json", Encoding.UTF8.GetBytes(copied.Item2)),
                ("text/plain;charset=utf-8", Encoding.UTF8.GetBytes(copied.Item1)),
            });
            if (provider != IntPtr.Zero)
            {
                NativeClipboard.SetContent(clipboard.Handle.DangerousGetHandle(), provider);
                // The provider handle is stored before the local reference is released.
                // LocalPayload only compares it with the clipboard's current content handle, to
                // tell whether this copy is still on the clipboard.
                _localPayload = (provider, copied.Item2);
                NativeClipboard.Unref(provider);
                return;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }

        // Fallback path: the clipboard gets plain text only. The zero handle tells LocalPayload
        // there is nothing to compare, so only the IsLocal check applies.
        clipboard.SetText(copied.Item1);
        _localPayload = (IntPtr.Zero, copied.Item2);
    }

    private void CopyPlainText(string text)
    {
        try
        {
            Clipboard()?.SetText(text);
        }
        catch
        {
        }
    }

    private bool ClipboardMayHaveText()
    {
        try
        {
            var formats = Clipboard()?.GetFormats();
            if (formats is null)
                return false;
            // The private format or any of three common plain-text format names counts as
            // pasteable.
            return formats.ContainMimeType("application/x-dev.bravely.galvorix.placed-text+json")
                || formats.ContainMimeType("text/plain;charset=utf-8")
                || formats.ContainMimeType("text/plain")
                || formats.ContainMimeType("UTF8_STRING");
        }
        catch
        {
            return false;
        }
    }

    private TextEditing.ClipboardPayload? LocalPayload()
    {
        var clipboard = Clipboard();
        if (clipboard is null || _localPayload is not { } local)
            return null;

        try
        {
            // A clipboard owned by another process means the remembered payload no longer matches
            // what is on the clipboard.
            if (!clipboard.IsLocal())
                return null;
            var content = clipboard.GetContent();
            // When the native provider was used, the clipboard content must still be that exact
            // provider; after a later copy it is not, and no payload is returned.
            if (local.Item1 != IntPtr.Zero
                && (content is null || content.Handle.DangerousGetHandle() != local.Item1))
                return null;
            return TextEditing.DecodeClipboard(local.Item2);
        }
        catch
        {
            return null;
        }
    }

    private async Task<string?> ReadPlainAsync()
    {
        var clipboard = Clipboard();
        if (clipboard is null)
            return null;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so callers that touch widgets
            // after the await continue on the UI thread.
            return await clipboard.ReadTextAsync().ConfigureAwait(true);
        }
        catch
        {
            return null;
        }
    }

    public void PasteAtPointerFromKey()
    {
        PastePlacedTextAtPointer();
    }

    private void PastePlacedTextAtPointer()
    {
        // The last pointer tuple holds the page index and frame coordinates; it is used only when
        // that page is editable and has a map.
        if (_lastPointer is { } pointer
            && _vm.CanEditPlacedTextOn(pointer.Item1)
            && MapFor(pointer.Item1) is { } map)
        {
            var (x, y) = map.ToPage(pointer.Item2, pointer.Item3);
            PastePlacedTextAt(pointer.Item1, x, y);
            return;
        }

        var page = _vm.PageIndex;
        if (!_vm.CanEditPlacedTextOn(page))
            return;
        // Fallback spot: a quarter of the width in from MinX and a quarter of the height below
        // MaxY. For a box 600 wide and 800 high starting at 0, that is x = 150 and y = 800 − 200 =
        // 600.
        var box = _vm.PlacedTextPageBox(page).Item1;
        PastePlacedTextAt(page, box.MinX + box.Width / 4d, box.MaxY - box.Height / 4d);
    }

    private async void PastePlacedTextAt(int pageIndex, double x, double y)
    {
        var payload = LocalPayload();
        // The clipboard text is read only when no local payload matched; blank or whitespace-only
        // text cancels the paste.
        var plain = payload is null ? await ReadPlainAsync().ConfigureAwait(true) : null;
        if (payload is null && string.IsNullOrWhiteSpace(plain))
            return;
        _vm.PastePlacedText(pageIndex, x, y, payload, plain);
    }

    private async void PastePlainTextIntoBox()
    {
        var text = await ReadPlainAsync().ConfigureAwait(true);
        // Nothing is inserted when the clipboard text is empty, or when no text box is being
        // edited by the time the read completes.
        if (string.IsNullOrEmpty(text) || _vm.Editor is not { } editor)
            return;
        editor.InsertText(PlacedTextPaste.Normalize(text));
    }

    // The border row above the Edit toolbar: on/off switch, swatches, a custom
    // color, and the weight stepper with its menu.
    private Box BuildBorderRow()
    {
        var row = GtkUi.Box(Orientation.Horizontal, 6);
        row.Halign = Align.Start;

        var glyph = BorderGlyph();
        if (glyph is not null)
            row.Append(NoFocus(glyph));

        var caption = new Label { Valign = Align.Center };
        caption.SetText("Border");
        caption.TooltipText = "Border around the text box";
        row.Append(NoFocus(caption));

        var toggle = NoFocus(Switch.New());
        toggle.Valign = Align.Center;
        toggle.TooltipText = "Border around the text box";
        toggle.OnNotify += (_, args) =>
        {
            // Only changes to the active property count, and changes made by RefreshBorderRow are
            // ignored through _syncingBorder.
            if (args.Pspec.GetName() != "active" || _syncingBorder)
                return;
            var on = toggle.Active;
            // If the switch already matches whether the model has a border, no style change is
            // applied.
            if (on == (_vm.CurrentTextBorder is not null))
                return;
            // Turning the border on applies the style-default border; turning it off passes null.
            _vm.ApplyTextStyleChange(new TextStyleChange.Border(on ? _vm.StyleDefaults.Border : null));
        };
        _borderSwitch = toggle;
        row.Append(toggle);

        var details = GtkUi.Box(Orientation.Horizontal, 6);
        details.Valign = Align.Center;

        var swatches = TextBorderBar.Swatches;
        for (var i = 0; i < swatches.Count; i++)
        {
            var swatch = swatches[i];
            var swatchButton = NoFocus(Button.New());
            swatchButton.AddCssClass("text-swatch");
            swatchButton.Valign = Align.Center;
            swatchButton.TooltipText = TextBorderBar.SwatchName(swatch);
            GtkUi.AddInlineCss(swatchButton, "button.text-swatch { background-image:none; background-color:" + swatch.Hex + "; }");
            // The hex is copied for the click closure; false marks a swatch pick, whereas
            // ApplyBorderCustomColor passes true.
            var hex = swatch.Hex;
            swatchButton.OnClicked += (_, _) => _vm.ApplyTextStyleChange(new TextStyleChange.BorderInk(hex, false));
            // The swatch index is kept with the button so RefreshBorderRow can compare it with
            // CurrentSwatch.
            _borderSwatches.Add((swatchButton, i));
            details.Append(swatchButton);
        }

        _borderCustom = BuildBorderCustomColor();
        // BuildBorderCustomColor returns null when the control fails to build, and the row is then
        // laid out without it.
        if (_borderCustom is not null)
            details.Append(_borderCustom);

        _borderThinner = BarButton("−", "Thinner border", () => StepBorderWeight(false));
        details.Append(_borderThinner);

        _borderWeightButton = NoFocus(MenuButton.New());
        _borderWeightButton.TooltipText = "Border weight";
        _borderWeightButton.AddCssClass("flat");
        _borderWeightPopover = Popover.New();
        // The weight menu is refilled on every show, so its check mark follows the current weight.
        _borderWeightPopover.OnShow += (_, _) => FillBorderWeightMenu();
        _borderWeightButton.SetPopover(_borderWeightPopover);
        details.Append(_borderWeightButton);

        _borderThicker = BarButton("+", "Thicker border", () => StepBorderWeight(true));
        details.Append(_borderThicker);

        _borderDetails = details;
        row.Append(details);
        _borderRow = row;
        return row;
    }

    private void StepBorderWeight(bool up)
    {
        var border = _vm.CurrentTextBorder;
        if (border is null)
            return;
        // StepWeight returns null at either end of its range, and the weight then stays unchanged.
        if (TextBorderBar.StepWeight(border.Weight, up) is { } weight)
            _vm.ApplyTextStyleChange(new TextStyleChange.BorderWeight(weight));
    }

    private void FillBorderWeightMenu()
    {
        if (_borderWeightPopover is null || _vm.CurrentTextBorder is not { } border)
            return;

        var menu = GtkUi.Box(Orientation.Vertical, 0);
        foreach (var weight in TextBorderBar.MenuWeights(border.Weight))
        {
            // The check mark appears for a weight within 0.005 of the current one, which tolerates
            // small floating-point differences. The other items get spaces in its place.
            var item = NoFocus(Button.NewWithLabel(
                (Math.Abs(weight - border.Weight) < 0.005 ? "✓ " : "    ") + TextBorderBar.WeightTitle(weight)));
            item.AddCssClass("flat");
            if (item.GetChild() is Label label)
                label.Xalign = 0f;
            var chosen = weight;
            item.OnClicked += (_, _) =>
            {
                _borderWeightPopover.Popdown();
                _vm.ApplyTextStyleChange(new TextStyleChange.BorderWeight(chosen));
            };
            menu.Append(item);
        }
        _borderWeightPopover.SetChild(menu);
    }

    private Widget? BuildBorderCustomColor()
    {
        try
        {
            // GTK 4.10 and later get a ColorDialogButton; older runtimes get the legacy
            // ColorButton. Alpha is turned off in both.
            if (global::Gtk.Functions.GetMinorVersion() >= 10u)
            {
                var dialog = ColorDialog.New();
                dialog.SetWithAlpha(false);
                dialog.SetTitle("Border Color");
                var button = NoFocus(ColorDialogButton.New(dialog));
                button.TooltipText = "Custom border color";
                button.OnNotify += (_, args) =>
                {
                    // rgba notifications raised while RefreshBorderRow sets the color are ignored.
                    if (args.Pspec.GetName() != "rgba" || _syncingBorder)
                        return;
                    ApplyBorderCustomColor(button.GetRgba());
                };
                return button;
            }

            var legacy = NoFocus(ColorButton.New());
            legacy.SetUseAlpha(false);
            legacy.SetTitle("Border Color");
            legacy.TooltipText = "Custom border color";
            // The color-set signal fires on a user pick, not on SetRgba, so this handler does not
            // check _syncingBorder.
            legacy.OnColorSet += (_, _) => ApplyBorderCustomColor(legacy.Rgba);
            return legacy;
        }
        catch (Exception ex)
        {
            // A failure is logged as a warning, and the row is built without a custom color
            // control.
            DiagnosticLogBuffer.Shared.Warn("placed-text", "The custom border color control could not be built.", ex);
            return null;
        }
    }

    private void ApplyBorderCustomColor(RGBA rgba)
    {
        // Each 0–1 GDK channel is converted with ToByte; alpha is ignored because the border ink
        // is RGB only.
        var color = new Rgb24(ToByte(rgba.Red), ToByte(rgba.Green), ToByte(rgba.Blue));
        _vm.ApplyTextStyleChange(new TextStyleChange.BorderInk(color.Hex, true));
    }

    private void RefreshBorderRow()
    {
        if (_borderRow is null || _borderSwitch is null || _borderDetails is null)
            return;

        var border = _vm.CurrentTextBorder;
        var on = border is not null;
        // The flag covers the whole update so the control handlers skip programmatic changes; the
        // finally block clears it even if an update throws.
        _syncingBorder = true;
        try
        {
            // Active is assigned only when it differs, which avoids a needless notification.
            if (_borderSwitch.Active != on)
                _borderSwitch.Active = on;
            _borderSwitch.Sensitive = _vm.CanBorderCurrentText;
            // When the border is off, the details stay in the layout but become invisible,
            // disabled and unclickable, so the row keeps its width.
            _borderDetails.Opacity = on ? 1 : 0;
            _borderDetails.Sensitive = on;
            _borderDetails.CanTarget = on;

            // With no border, TextBorder.Fresh supplies the ink and weight shown in the idle
            // controls.
            var shown = border ?? TextBorder.Fresh;
            // No swatch is highlighted when the border is off, or when CurrentSwatch finds no
            // match, as with a custom color.
            int? selected = on ? TextBorderBar.CurrentSwatch(border) : null;
            foreach (var (swatchButton, index) in _borderSwatches)
            {
                if (selected == index)
                    swatchButton.AddCssClass("text-swatch-selected");
                else
                    swatchButton.RemoveCssClass("text-swatch-selected");
            }

            if (_borderCustom is not null)
            {
                var rgba = new RGBA();
                // The border's ink string is parsed into the RGBA used by either color control.
                rgba.Parse(shown.Ink);
                if (_borderCustom is ColorDialogButton dialogButton)
                    dialogButton.SetRgba(rgba);
                else if (_borderCustom is ColorButton colorButton)
                    colorButton.SetRgba(rgba);
            }

            _borderWeightButton.Label = TextBorderBar.WeightTitle(shown.Weight);
            // The steppers are disabled when the border is off or when StepWeight reports no
            // further step in that direction.
            _borderThinner.Sensitive = on && TextBorderBar.StepWeight(shown.Weight, false).HasValue;
            _borderThicker.Sensitive = on && TextBorderBar.StepWeight(shown.Weight, true).HasValue;
        }
        catch
        {
        }
        finally
        {
            _syncingBorder = false;
        }
    }

    private static Widget? BorderGlyph()
    {
        try
        {
            // A 36×36 surface is drawn at scale 2, so the icon is laid out in 18 units at double
            // pixel density.
            using var surface = SKSurface.Create(new SKImageInfo(36, 36, SKColorType.Rgba8888, SKAlphaType.Premul));
            if (surface is null)
                return null;

            var canvas = surface.Canvas;
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(2f);
            ToolbarGlyphs.TryParseInk(GalvorixTheme.Palette.AccentInk, out var ink);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.6f,
                Color = ink,
            };
            // A rounded rectangle 13 × 9 at (2.5, 4.5) in the 18-unit space, stroked 1.6 wide in
            // the accent ink, forms the border icon.
            canvas.DrawRoundRect(new SKRoundRect(SKRect.Create(2.5f, 4.5f, 13f, 9f), 1.5f), paint);

            using var image = surface.Snapshot();
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            // The snapshot is encoded as PNG and loaded as a texture, then shown at AlignGlyphSize
            // pixels.
            var glyph = Image.NewFromPaintable(Texture.NewFromBytes(Bytes.New(data.ToArray())));
            glyph.SetPixelSize(AlignGlyphSize);
            glyph.Valign = Align.Center;
            glyph.MarginStart = 4;
            glyph.MarginEnd = 2;
            return glyph;
        }
        catch
        {
            // Any failure returns null, and BuildBorderRow then leaves the glyph out of the row.
            return null;
        }
    }
}
