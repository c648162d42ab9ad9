using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galvorix.Core.Color;
using Galvorix.Core.Pictures;
using Galvorix.Core.Shapes;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gtk;

namespace GALVORIX.Gtk;

internal sealed partial class GalvorixPdfView : Box
{
    private bool PictureKey(uint keyval, Gdk.ModifierType state)
    {
        bool control = state.HasFlag(Gdk.ModifierType.ControlMask);
        bool shift = state.HasFlag(Gdk.ModifierType.ShiftMask);
        bool alt = state.HasFlag(Gdk.ModifierType.AltMask);

        // Crop mode owns Escape and Enter.
        if (_vm.IsCropping)
        {
            switch (keyval)
            {
                case KeyEscape:
                    // The first Escape during a handle drag restores the crop the drag started from.
                    if (_browseDrag == BrowseDrag.CropHandle && !_cropEscaped) { _cropEscaped = true; _vm.SetCropKept(_cropStartKept); }
                    else _vm.CancelCrop();
                    return true;
                case 0xFF0D: case 0xFF8D: case 0xFE34: // Return, keypad Enter, ISO Enter
                    _vm.CommitCrop();
                    return true;
            }
        }

        // Every shortcut below needs Ctrl without Alt; Ctrl+Alt combinations are left to other
        // handlers.
        if (!control || alt) return false;
        // Lowercasing lets Shift-modified keys match the same letters, so shift is tested
        // separately.
        uint k = Gdk.Functions.KeyvalToLower(keyval);

        // Ctrl+N opens a new document, Ctrl+Shift+N inserts a blank page.
        if (k == 'n')
        {
            if (shift) _vm.InsertBlankPageCommand.Execute(null);
            else _vm.NewDocumentCommand.Execute(null);
            return true;
        }
        // Ctrl+Shift+I inserts an image.
        if (k == 'i' && shift)
        {
            _vm.InsertImageCommand.Execute(null);
            return true;
        }
        // Text editing and its entries keep their own clipboard: never intercepted here.
        if (_vm.IsEditingText || IsTextEntryFocused()) return false;
        // Ctrl+C over a selected picture copies that picture.
        if (k == 'c' && !shift && _vm.SelectedPicture is not null)
        {
            CopySelectedPicture();
            return true;
        }
        // Ctrl+V pastes while browsing or adding text.
        if (k == 'v' && !shift && _vm.HasDocument && _vm.Tool is ViewerTool.None or ViewerTool.AddText)
        {
            // Not awaited: the key handler must return at once, and the paste finishes on its own.
            PasteAsync();
            return true;
        }

        return false;
    }

    /// <summary>The default display's clipboard, or null when there is no display.</summary>
    private static global::Gdk.Clipboard? SystemClipboard()
    {
        try { return global::Gdk.Display.GetDefault()?.GetClipboard(); }
        catch { return null; }
    }

    /// <summary>
    /// Copies the selected picture onto the system clipboard: its JSON for pasting back into this app, and its
    /// PNG bytes for other applications.  The native provider is remembered so a later paste can tell whether
    /// the clipboard still holds this copy.
    /// </summary>
    private void CopySelectedPicture()
    {
        if (_vm.CopySelectedPicture() is not var (json, png)) return;
        var clipboard = SystemClipboard();
        if (clipboard is null) return;
        try
        {
            var targets = new List<(string Mime, byte[] Bytes)>
            {
                ("application/x-dev.bravely.galvorix.image-stamp+json", System.Text.Encoding.UTF8.GetBytes(json))
            };
            if (png is { Length: > 0 }) targets.Add(("image/png", png));
            var provider = PlacedTextView.NativeClipboard.Union(targets.ToArray());
            if (provider != IntPtr.Zero)
            {
                PlacedTextView.NativeClipboard.SetContent(clipboard.Handle.DangerousGetHandle(), provider);
                _localPicture = (provider, json);
                // The clipboard holds its own reference to the provider, so this one is dropped;
                // the pointer is kept only to compare against later and is never dereferenced.
                PlacedTextView.NativeClipboard.Unref(provider);
                return;
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without the native clipboard the copy is only kept in process.
        }
        // Reached when the native union yields no provider or its library is missing; a zero
        // cookie makes a later paste accept any local clipboard.
        _localPicture = (IntPtr.Zero, json);
    }

    /// <summary>
    /// The picture this process copied last, while the clipboard is still local and, when a native provider
    /// was recorded, still holds that provider; otherwise null.
    /// </summary>
    /// <param name="clip">The display's clipboard — the same one the copy used.</param>
    private static Galvorix.Core.Pictures.PictureClipboard? LocalPicturePayload(global::Gdk.Clipboard clip)
    {
        if (_localPicture is not var (cookie, json)) return null;
        try
        {
            if (!clip.IsLocal()) return null;
            var provider = clip.GetContent();
            // A recorded provider must still be the clipboard's current content; with no provider
            // (in-process copy only) being local is enough.
            if (cookie != IntPtr.Zero && (provider is null || provider.Handle.DangerousGetHandle() != cookie)) return null;
            return Galvorix.Core.Pictures.PictureClipboard.FromJson(json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Ctrl+V: our own picture copy comes first; otherwise the clipboard's offers (placed text, files,
    /// image, text) are listed and the paste rule decides between picture files, image bytes and the
    /// placed-text paste.
    /// </summary>
    private async Task PasteAsync()
    {
        if (SystemClipboard() is not { } clip) return;

        // Our own picture copy, still on the clipboard: paste it back as it was.
        if (LocalPicturePayload(clip) is { } pasted)
        {
            _vm.PastePictureCopy(pasted, null);
            return;
        }

        string[] mimes;
        try { mimes = clip.GetFormats()?.GetMimeTypes(out _) ?? []; }
        catch { mimes = []; }
        var entries = new System.Collections.Generic.List<Galvorix.Core.Pictures.ClipboardEntry>();
        bool hasPlacedText = mimes.Contains("application/x-dev.bravely.galvorix.placed-text+json");
        if (hasPlacedText)
            entries.Add(Galvorix.Core.Pictures.ClipboardEntry.OwnPlacedText);
        IReadOnlyList<string> files = [];
        // Placed-text JSON wins over file lists, so files are not read when it is present.
        if (!hasPlacedText && (mimes.Contains("text/uri-list") || mimes.Contains("x-special/gnome-copied-files")))
        {
            files = await NativeClipboardRead.ReadFilesAsync(clip.Handle.DangerousGetHandle());
            // Only the supported picture files count; a list without any is recorded as such.
            var pictures = files.Where(ImageFiles.IsSupported).ToList();
            entries.Add(pictures.Count > 0
                ? Galvorix.Core.Pictures.ClipboardEntry.ImageFiles
                : Galvorix.Core.Pictures.ClipboardEntry.OtherFiles);
            // From here on only the supported picture files are kept for the FileUris paste.
            files = pictures;
        }
        // Image and text offers count in the clipboard's own order; text listed ahead of an image only
        // counts when it actually holds something.
        int imageAt = Array.FindIndex(mimes, m => ImageMimes.Contains(m, StringComparer.OrdinalIgnoreCase));
        int textAt = Array.FindIndex(mimes, m => TextMimes.Contains(m, StringComparer.OrdinalIgnoreCase));
        // Text ranks first when it is offered and either no image is offered or the text comes
        // earlier in the clipboard's list.
        bool textRanksFirst = textAt >= 0 && (imageAt < 0 || textAt < imageAt);
        // Text ahead of an image is only recorded when it reads as non-blank, so an empty text
        // offer cannot outrank the image; reading the text costs a round trip, so it is skipped
        // when no image competes.
        if (textRanksFirst && imageAt >= 0
            && !string.IsNullOrWhiteSpace(await ReadClipboardTextAsync(clip)))
            entries.Add(Galvorix.Core.Pictures.ClipboardEntry.Text);
        if (imageAt >= 0)
            entries.Add(Galvorix.Core.Pictures.ClipboardEntry.ImageData);
        // Text after the image, or text with no image at all, is recorded without reading it.
        if (textAt >= 0 && !textRanksFirst)
            entries.Add(Galvorix.Core.Pictures.ClipboardEntry.Text);
        var choice = Galvorix.Core.Pictures.ImagePasteRule.Decide(entries);
        switch (choice)
        {
            case Galvorix.Core.Pictures.PicturePasteKind.Files:
                await _vm.InsertPictureFilesAsync(files, null, "paste");
                return;
            case Galvorix.Core.Pictures.PicturePasteKind.Data:
            {
                // Image bytes straight off the display; when none can be read it falls through to the
                // text paste below.
                var png = await NativeClipboardRead.ReadTexturePngAsync(clip.Handle.DangerousGetHandle());
                if (png is { Length: > 0 })
                {
                    await _vm.InsertPictureBytesAsync(png, null, "paste");
                    return;
                }
                // No usable image bytes: break out so the placed-text paste below still runs.
                break;
            }
        }

        // Every choice other than a successful file or image insert ends in the placed-text paste.
        _ptView.PasteAtPointerFromKey();
    }

    /// <summary>The clipboard's text, or null when it cannot be read.</summary>
    private static async Task<string?> ReadClipboardTextAsync(global::Gdk.Clipboard clip)
    {
        try { return await clip.ReadTextAsync(); }
        catch { return null; }
    }

    /// <summary>
    /// Installs string drop targets on the page column and on the home page; drops on the column keep their
    /// position, drops on the home page have none.
    /// </summary>
    private void WirePictureDrop(Widget column, Widget home)
    {
        foreach (var (target, onColumn) in new[] { (column, true), (home, false) })
        {
            try
            {
                var dropTarget = global::Gtk.DropTarget.New(GObject.Type.String, global::Gdk.DragAction.Copy);
                // A per-iteration copy captured by the drop handler.
                bool isColumn = onColumn;
                dropTarget.OnDrop += (_, args) =>
                {
                    string? text;
                    try { text = args.Value.GetString(); } catch { text = null; }
                    return HandleDrop(GALVORIX.Services.Pdf.PictureImport.LocalPaths(text),
                        isColumn ? args.X : double.NaN, isColumn ? args.Y : double.NaN);
                };
                target.AddController(dropTarget);
            }
            catch (Exception exception)
            {
                DiagnosticLogBuffer.Shared.Warn("pictures", "The drop target could not be installed.", exception);
            }
        }
    }

    /// <summary>
    /// Dropped paths: picture files land on the page under the drop point; otherwise the first PDF opens;
    /// anything else declines the drop.
    /// </summary>
    internal bool HandleDrop(IReadOnlyList<string> paths, double columnX, double columnY)
    {
        if (paths.Count == 0) return false;

        var pictures = paths.Where(ImageFiles.IsSupported).ToList();
        // Pictures need an open document and a real drop point over a page; otherwise the drop
        // falls through to the PDF check.
        if (pictures.Count > 0 && _vm.HasDocument && !double.IsNaN(columnX)
            && _continuousView.PageAt(columnX, columnY) is var (pageIndex, pageX, pageY))
        {
            var (pageWidth, pageHeight) = PageSizeFor(pageIndex);
            // A zero page size would make the fractions below divide by zero, so such a page is
            // skipped.
            if (pageWidth > 0 && pageHeight > 0)
            {
                // The position is passed as fractions of the page, e.g. x 150 on a 600 px wide
                // page gives 0.25.
                _ = _vm.InsertPictureFilesAsync(pictures, (pageIndex, pageX / pageWidth, pageY / pageHeight), "drop");
                return true;
            }
        }

        var pdfPath = paths.FirstOrDefault(GALVORIX.Services.Pdf.PictureImport.IsPdf);
        if (pdfPath is not null)
        {
            _ = _vm.OpenDroppedPdfAsync(pdfPath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Keeps bar controls from taking keyboard focus, so shortcuts keep reaching the view while the
    /// bar is used.
    /// </summary>
    private static T NoFocus<T>(T widget) where T : Widget
    {
        widget.CanFocus = false;
        widget.FocusOnClick = false;
        return widget;
    }

    private global::Gtk.Image GlyphImage(ToolbarGlyph glyph, int size = 16) => Icon(glyph, size).Image;

    private Button BarButton(ToolbarGlyph? glyph, string? label, string tooltip, Action onClick)
    {
        var button = NoFocus(Button.New());
        var content = GtkUi.Box(Orientation.Horizontal, 5);
        if (glyph is { } value) content.Append(GlyphImage(value));
        if (label is not null) { var l = new Label(); l.SetText(label); content.Append(l); }
        button.SetChild(content);
        button.AddCssClass("flat");
        button.TooltipText = tooltip;
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    private void InstallImageBar(Overlay host)
    {
        _imageBarHost = host;

        var bar = GtkUi.Box(Orientation.Horizontal, 10);
        bar.AddCssClass("text-style-bar");
        bar.AddCssClass("image-bar");
        bar.Halign = Align.Center;
        bar.Valign = Align.End;
        bar.MarginBottom = 18;
        bar.Visible = false;

        // ---- Normal: Crop + border + Delete ----
        var normal = GtkUi.Box(Orientation.Horizontal, 10);
        var titleBox = GtkUi.Box(Orientation.Horizontal, 6);
        titleBox.Append(NoFocus(GlyphImage(ToolbarGlyph.Image)));
        var title = new Label(); title.SetText("Image"); title.AddCssClass("image-bar-title");
        titleBox.Append(NoFocus(title));
        normal.Append(titleBox);

        _cropButton = BarButton(ToolbarGlyph.Crop, "Crop", "Crop the image", () => _vm.BeginCrop());
        normal.Append(_cropButton);
        _resetCropButton = BarButton(ToolbarGlyph.ResetCrop, "Reset Crop", "Show the whole image again", () => _vm.ResetCrop());
        normal.Append(_resetCropButton);

        normal.Append(NoFocus(Separator.New(Orientation.Vertical)));

        var borderLabel = new Label(); borderLabel.SetText("Border");
        normal.Append(NoFocus(borderLabel));
        _borderSwitch = NoFocus(Switch.New());
        _borderSwitch.Valign = Align.Center;
        _borderSwitch.TooltipText = "Border around the picture";
        _borderSwitch.OnStateSet += (_, args) =>
        {
            // Set while RefreshImageBar writes the switch, so syncing the UI does not push a
            // change back to the view model.
            if (!_syncingImageBar) _vm.SetSelectedPictureBorderOn(args.State);
            // Returning false lets the switch take on the new state itself.
            return false;
        };
        normal.Append(_borderSwitch);

        _borderControls = GtkUi.Box(Orientation.Horizontal, 6);
        foreach (var entry in TextInk.Swatches)
        {
            var dot = NoFocus(Button.New());
            dot.AddCssClass("text-swatch");
            dot.Valign = Align.Center;
            dot.TooltipText = entry.Name;
            GtkUi.AddInlineCss(dot, $"button.text-swatch {{ background-image:none; background-color:{entry.Hex}; }}");
            var hex = entry.Hex;
            dot.OnClicked += (_, _) =>
            {
                // Swatches only recolour an existing border; with the border off they do nothing.
                if (_vm.SelectedPicture?.PictureBorder is { } b)
                    _vm.SetSelectedPictureBorder(b with { Ink = hex }, false);
            };
            _borderSwatches.Add((dot, hex));
            _borderControls.Append(dot);
        }
        _borderCustom = BuildBorderCustomColor();
        if (_borderCustom is not null) _borderControls.Append(_borderCustom);
        _weightDown = NoFocus(Button.NewWithLabel("−"));
        _weightDown.AddCssClass("flat");
        _weightDown.TooltipText = "Thinner";
        _weightDown.OnClicked += (_, _) => StepBorderWeight(up: false);
        _borderControls.Append(_weightDown);
        _weightLabel = new Label { WidthChars = 6 };
        _weightLabel.AddCssClass("image-bar-weight");
        _borderControls.Append(NoFocus(_weightLabel));
        _weightUp = NoFocus(Button.NewWithLabel("+"));
        _weightUp.AddCssClass("flat");
        _weightUp.TooltipText = "Thicker";
        _weightUp.OnClicked += (_, _) => StepBorderWeight(up: true);
        _borderControls.Append(_weightUp);
        normal.Append(_borderControls);

        _deleteImageButton = BarButton(ToolbarGlyph.Trash, null, "Delete image", () => _vm.RemoveSelectedOverlay());
        _deleteImageButton.AddCssClass("image-bar-delete");
        normal.Append(_deleteImageButton);

        bar.Append(normal);
        _imageBarNormal = normal;

        // ---- Cropping: just the title and "Done" ----
        var cropping = GtkUi.Box(Orientation.Horizontal, 10);
        cropping.Append(NoFocus(GlyphImage(ToolbarGlyph.Crop)));
        var cropTitle = new Label(); cropTitle.SetText("Crop"); cropTitle.AddCssClass("image-bar-title");
        cropping.Append(NoFocus(cropTitle));
        _doneButton = NoFocus(Button.NewWithLabel("Done"));
        _doneButton.AddCssClass("suggested-action");
        _doneButton.AddCssClass("image-bar-done");
        _doneButton.TooltipText = "Finish cropping (Enter)";
        _doneButton.OnClicked += (_, _) => _vm.CommitCrop();
        cropping.Append(_doneButton);
        bar.Append(cropping);
        _imageBarCropping = cropping;

        _imageBar = bar;
        host.AddOverlay(bar);
    }

    /// <summary>The border's custom colour control: a colour dialog button on GTK 4.10 and later, the older
    /// colour button before that.  Null when the control cannot be built (the swatches remain).</summary>
    private Widget? BuildBorderCustomColor()
    {
        try
        {
            if (global::Gtk.Functions.GetMinorVersion() >= 10)
            {
                var dialog = global::Gtk.ColorDialog.New();
                dialog.SetWithAlpha(false);
                dialog.SetTitle("Border Color");
                var button = NoFocus(global::Gtk.ColorDialogButton.New(dialog));
                button.TooltipText = "Custom color";
                button.OnNotify += (_, args) =>
                {
                    // Only changes to the rgba property count, and not those made while the bar is
                    // being synced.
                    if (args.Pspec.GetName() != "rgba" || _syncingImageBar) return;
                    ApplyBorderCustomColor(button.GetRgba());
                };
                return button;
            }
            var legacy = NoFocus(global::Gtk.ColorButton.New());
            legacy.SetUseAlpha(false);
            legacy.SetTitle("Border Color");
            legacy.TooltipText = "Custom color";
            legacy.OnColorSet += (_, _) => ApplyBorderCustomColor(legacy.Rgba);
            return legacy;
        }
        catch (Exception exception)
        {
            DiagnosticLogBuffer.Shared.Warn("pictures", "The border's custom color control could not be built.", exception);
            return null;
        }
    }

    private void ApplyBorderCustomColor(Gdk.RGBA rgba)
    {
        // Channels 0..1 scale to 0..255, e.g. 0.5 gives 127.5, rounded to 128; clamping guards
        // values outside the range.
        static byte ToByte(float v) => (byte)Math.Clamp(Math.Round(v * 255), 0, 255);
        if (_vm.SelectedPicture?.PictureBorder is not { } b) return;
        var ink = new Rgb24(ToByte(rgba.Red), ToByte(rgba.Green), ToByte(rgba.Blue));
        _vm.SetSelectedPictureBorder(b with { Ink = ink.Hex }, true);
    }

    private void StepBorderWeight(bool up)
    {
        if (_vm.SelectedPicture?.PictureBorder is not { } b) return;
        if (ShapeStyleCatalog.StepWeight(b.Weight, up) is { } weight)
            _vm.SetSelectedPictureBorder(b with { Weight = weight }, false);
    }

    /// <summary>Shows the image bar while a picture is selected and brings its controls in line with that
    /// picture's crop and border.</summary>
    private void RefreshImageBar()
    {
        if (_imageBar is null) return;
        var state = _vm.PictureBar;
        _imageBar.Visible = state is not null;
        if (state is not { } s) return;

        _syncingImageBar = true;
        try
        {
            _imageBarNormal!.Visible = !s.IsCropping;
            _imageBarCropping!.Visible = s.IsCropping;
            _resetCropButton!.Visible = s.IsCropped;

            // Both Active and State are set so the switch shows the border state without a pending
            // transition.
            _borderSwitch!.Active = s.Border is not null;
            _borderSwitch.State = s.Border is not null;
            _borderControls!.Visible = s.Border is not null;
            if (s.Border is { } b)
            {
                foreach (var (dot, hex) in _borderSwatches!)
                    if (string.Equals(hex, b.Ink, StringComparison.OrdinalIgnoreCase)) dot.AddCssClass("text-swatch-selected");
                    else dot.RemoveCssClass("text-swatch-selected");
                _weightLabel!.SetText(ShapeStyleCatalog.WeightTitle(b.Weight));
                _weightDown!.Sensitive = ShapeStyleCatalog.StepWeight(b.Weight, up: false) is not null;
                _weightUp!.Sensitive = ShapeStyleCatalog.StepWeight(b.Weight, up: true) is not null;
                try
                {
                    var rgba = new Gdk.RGBA();
                    // An ink the RGBA parser rejects throws, leaving the custom button on its last
                    // colour.
                    rgba.Parse(b.Ink);
                    if (_borderCustom is global::Gtk.ColorDialogButton modern) modern.SetRgba(rgba);
                    else if (_borderCustom is global::Gtk.ColorButton legacy) legacy.SetRgba(rgba);
                }
                catch { /* keep the previous custom swatch */ }
            }
        }
        finally { _syncingImageBar = false; }

        PlaceImageBar();
    }

    /// <summary>
    /// Keeps the image bar at the bottom of the view, and moves it to the top when the selected picture
    /// reaches down into the bar's band and there is room above it.
    /// </summary>
    private void PlaceImageBar()
    {
        if (_imageBar is null || _imageBarHost is null) return;
        bool above = false;
        try
        {
            if (_vm.SelectedPicture is { } p
                && _continuousView.PageWidget(p.PageIndex) is { } pageWidget
                && PictureRectPx(p) is var rect
                && pageWidget.TranslateCoordinates(_imageBarHost, rect.Left, rect.Top, out _, out double topY)
                && pageWidget.TranslateCoordinates(_imageBarHost, rect.Left, rect.Bottom, out _, out double bottomY))
            {
                // The clear line lies the bar's height and bottom margin above the host's bottom,
                // e.g. 600 - 76 - 18 = 506 on a 600 px host.
                double lowestClear = _imageBarHost.GetHeight() - 76 - 18;
                // The bar moves up only when the picture's bottom crosses that line and its top
                // sits below the band the raised bar would take.
                above = bottomY > lowestClear && topY > 106;
            }
        }
        catch { /* geometry unavailable: keep the low position */ }
        _imageBar.Valign = above ? Align.Start : Align.End;
        // Margins follow the side the bar sits on, so it always keeps 18 px from the nearest edge.
        _imageBar.MarginTop = above ? 18 : 0;
        _imageBar.MarginBottom = above ? 0 : 18;
    }

    private Button BuildOpenRecentRow()
    {
        var row = GtkUi.Box(Orientation.Horizontal, 8);
        var title = new Label { Xalign = 0, Hexpand = true };
        title.SetText("Open Recent");
        row.Append(title);
        var chevron = new Label();
        chevron.AddCssClass("muted");
        chevron.SetText("›");
        row.Append(chevron);
        var button = Button.New();
        button.SetChild(row);
        button.AddCssClass("flat");
        button.SetHalign(Align.Fill);
        button.OnClicked += (_, _) => ShowRecentPage();
        _openRecentRow = button;
        return button;
    }

    /// <summary>Moves the popover's content into a Stack beside an empty "recent" page; every time the
    /// popover shows it starts on the main page.</summary>
    private void AddRecentPage(Popover pop)
    {
        if (pop.GetChild() is not { } main) return;
        // The child is detached first, since a widget can have only one parent before the stack
        // adopts it.
        pop.SetChild(null);
        var stack = Stack.New();
        stack.SetTransitionType(StackTransitionType.SlideLeftRight);
        stack.Hhomogeneous = false;
        stack.Vhomogeneous = false;
        stack.AddNamed(main, "main");
        var page = GtkUi.Box(Orientation.Vertical, 2);
        page.MarginTop = page.MarginBottom = 6;
        page.MarginStart = page.MarginEnd = 6;
        stack.AddNamed(page, "recent");
        pop.SetChild(stack);
        _morePopover = pop;
        _moreStack = stack;
        _moreRecentPage = page;
        pop.OnShow += (_, _) =>
        {
            // Reset on every show, so a popover closed on the recent page reopens on the main
            // page.
            stack.SetVisibleChildName("main");
            SyncOpenRecentRow();
        };
    }

    /// <summary>Enables the Open Recent row only when there are recent PDFs to show.</summary>
    private void SyncOpenRecentRow()
    {
        if (_openRecentRow is null) return;
        // Asking for at most one entry is enough to tell whether any recent PDF exists; with no
        // recents list the row is disabled.
        bool any = (_vm.Recents?.Visible(null, 1).Count ?? 0) > 0;
        _openRecentRow.Sensitive = any;
        _openRecentRow.TooltipText = any ? "Reopen a PDF you opened lately" : "No recent PDFs yet";
    }
}
