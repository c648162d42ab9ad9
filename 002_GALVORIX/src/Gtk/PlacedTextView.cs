using Galvorix.Core.Color;
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Pdf;
using Galvorix.Core.Text;
using GALVORIX.Services;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using global::Gtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

/// <summary>
/// The placed-text tool on the GTK canvas. This part builds the text style bar (font, size, colour
/// swatches, custom colour, alignment and border) and keeps it in sync with the edited box.
/// </summary>
internal sealed partial class PlacedTextView
{
    private readonly PdfViewerViewModel _vm;
    private readonly GalvorixContinuousView _column;
    private readonly System.Func<global::Gtk.Window> _window;
    private readonly global::Gtk.IMMulticontext _im;
    private SkiaCanvas? _imCanvas;
    private PtDrag? _drag;
    private int _spriteEpoch;
    private (int Index, double W, double H)? _lastPointer;
    private FieldDrag? _fieldDrag;

    // ─── Style bar ───

    /// <summary>Pixel size of the alignment glyphs; also the bar's margin from the edge of its host.</summary>
    private const int AlignGlyphSize = 18;

    /// <summary>Bytes allocated for the GValue handed to GTK's accessibility API.</summary>
    private const int GValueSize = 24;

    /// <summary>GType STRING — the fundamental type id libgobject exports (16 << 2).</summary>
    private const nuint GTypeString = 16u << 2;
    private global::Gtk.Box? _bar;
    private global::Gtk.MenuButton? _fontButton;
    private global::Gtk.Label? _fontLabel;
    private global::Gtk.Popover? _fontPopover;
    private global::Gtk.MenuButton? _sizeButton;
    private global::Gtk.Popover? _sizePopover;
    private global::Gtk.Button? _sizeDown;
    private global::Gtk.Button? _sizeUp;
    /// <summary>The custom colour button; <see cref="_settingCustomColor"/> suppresses its change signal while the bar mirrors the edited box.</summary>
    private global::Gtk.Widget? _customColor;
    private bool _settingCustomColor;
    private global::Gtk.Overlay? _barHost;
    private global::Gtk.MenuButton? _favoritesButton;
    private global::Gtk.Popover? _favoritesPopover;
    private global::Gtk.Box? _favoritesContent;
    /// <summary>Process-local drag payload: the source and its hex colour.</summary>
    private static (nint Source, string Hex)? _localPayload;

    // ─── Border editing ───
    private global::Gtk.Box? _borderRow;
    private global::Gtk.Switch? _borderSwitch;
    private global::Gtk.Box? _borderDetails;
    private global::Gtk.Widget? _borderCustom;
    private global::Gtk.Button? _borderThinner;
    private global::Gtk.Button? _borderThicker;
    private global::Gtk.MenuButton? _borderWeightButton;
    private global::Gtk.Popover? _borderWeightPopover;
    private bool _syncingBorder;
    /// <summary>The bar's alignment group: linked glyph toggle buttons, one per alignment segment; RefreshAlignGroup is the one-of mirror.</summary>
    private global::Gtk.Box? _alignGroup;
    private bool _syncingAlign;

    public void InstallStyleBar(global::Gtk.Overlay host)
    {
        _barHost = host;
        var bar = GtkUi.Box(Orientation.Vertical, 6);
        bar.AddCssClass("text-style-bar");
        bar.Halign = Align.Center;
        bar.Valign = Align.End;
        // The glyph size also serves as the bar's inset from the host edge, and PlaceStyleBar
        // moves it between top and bottom.
        bar.MarginBottom = AlignGlyphSize;
        bar.Visible = false;

        // ONE row, left to right: font · size · the colour swatches · the custom colour.
        var fontRow = GtkUi.Box(Orientation.Horizontal, 6);
        bar.Append(fontRow);

        // Font: an "Aa"-sample button → popover of faces each IN its own face
        var aa = new global::Gtk.Label();
        aa.SetMarkup("<b>A</b>a");
        aa.AddCssClass("muted");
        aa.MarginStart = 4;
        aa.MarginEnd = 4;
        fontRow.Append(NoFocus(aa));
        _fontLabel = new global::Gtk.Label();
        _fontButton = NoFocus(global::Gtk.MenuButton.New());
        _fontButton.SetChild(_fontLabel);
        _fontButton.TooltipText = "Font";
        _fontButton.AddCssClass("flat");
        _fontPopover = global::Gtk.Popover.New();
        // The menus are rebuilt each time they open, so the check marks and the face list always
        // match the current style.
        _fontPopover.OnShow += (_, _) => FillFontMenu();
        _fontButton.SetPopover(_fontPopover);
        fontRow.Append(_fontButton);

        // Size: smaller · current size on the button → popover of sizes · larger
        _sizeDown = BarButton(
            "−",
            "Smaller",
            () =>
            {
                if (_vm.CurrentTextStyle is { } s && TextStyleCatalog.Step(s.Size, false) is { } v)
                    _vm.ApplyTextStyleChange(new Galvorix.Core.Text.TextStyleChange.Size(v));
            });
        fontRow.Append(_sizeDown);
        _sizeButton = NoFocus(global::Gtk.MenuButton.New());
        _sizeButton.TooltipText = "Size";
        _sizeButton.AddCssClass("flat");
        _sizePopover = global::Gtk.Popover.New();
        _sizePopover.OnShow += (_, _) => FillSizeMenu();
        _sizeButton.SetPopover(_sizePopover);
        fontRow.Append(_sizeButton);
        _sizeUp = BarButton(
            "+",
            "Larger",
            () =>
            {
                if (_vm.CurrentTextStyle is { } s && TextStyleCatalog.Step(s.Size, true) is { } v)
                    _vm.ApplyTextStyleChange(new Galvorix.Core.Text.TextStyleChange.Size(v));
            });
        fontRow.Append(_sizeUp);

        fontRow.Append(NoFocus(Separator.New(Orientation.Vertical)));

        foreach (var sw in TextInk.Swatches)
        {
            var b = NoFocus(global::Gtk.Button.New());
            b.AddCssClass("text-swatch");
            b.Valign = Align.Center;
            b.TooltipText = sw.Name;
            GtkUi.AddInlineCss(b, "button.text-swatch { background-image:none; background-color:" + sw.Hex + "; }");
            // Each swatch's hex is copied into a local so every click handler keeps its own
            // colour.
            var hex = sw.Hex;
            // The false flag marks this as a preset colour, while ApplyCustomColor passes true.
            b.OnClicked += (_, _) => _vm.ApplyTextStyleChange(new Galvorix.Core.Text.TextStyleChange.Ink(hex, false));
            _swatches.Add((b, hex));
            fontRow.Append(b);
        }

        // A custom text colour beyond the preset swatches.
        _customColor = BuildCustomColorButton();
        if (_customColor != null) fontRow.Append(_customColor);

        var styleRow = GtkUi.Box(Orientation.Horizontal, 12);
        styleRow.Halign = Align.Start;
        styleRow.Append(BuildAlignGroup());
        styleRow.Append(BuildBorderRow());
        bar.Append(styleRow);

        _bar = bar;
        host.AddOverlay(bar);
    }

    /// <summary>
    /// The CUSTOM colour button — ColorDialogButton on GTK 4.10 and later, else the legacy
    /// ColorButton. Alpha is never offered. Null when the control cannot be built.
    /// </summary>
    private global::Gtk.Widget? BuildCustomColorButton()
    {
        try
        {
            const string title = "Text Color";
            const string tooltip = "Custom color";
            // ColorDialog and ColorDialogButton exist only from GTK 4.10, so older runtimes get
            // the legacy ColorButton. The check reads the minor version alone, which assumes a GTK
            // 4 runtime.
            if (global::Gtk.Functions.GetMinorVersion() >= 10)
            {
                var dialog = global::Gtk.ColorDialog.New();
                dialog.SetWithAlpha(false);
                dialog.SetTitle(title);
                var button = NoFocus(global::Gtk.ColorDialogButton.New(dialog));
                button.TooltipText = tooltip;
                button.OnNotify += (_, args) =>
                {
                    // Every property change on the button raises OnNotify, so only "rgba" counts.
                    // Changes made while SyncCustomColor mirrors the box are dropped, so mirroring
                    // never writes a colour back as an edit.
                    if (args.Pspec.GetName() != "rgba" || _settingCustomColor) return;
                    ApplyCustomColor(button.GetRgba());
                };
                return button;
            }
            var legacy = NoFocus(global::Gtk.ColorButton.New());
            legacy.SetUseAlpha(false);
            legacy.SetTitle(title);
            legacy.TooltipText = tooltip;
            // The legacy button reports only colours the user confirmed, so no suppression flag is
            // needed here; SyncCustomColor's SetRgba does not go through this path.
            legacy.OnColorSet += (_, _) => ApplyCustomColor(legacy.Rgba);
            return legacy;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("placed-text", "The custom color control could not be built.", ex);
            return null;
        }
    }

    private void ApplyCustomColor(Gdk.RGBA rgba)
    {
        var hex = new Rgb24(ToByte(rgba.Red), ToByte(rgba.Green), ToByte(rgba.Blue)).Hex;
        _vm.ApplyTextStyleChange(new Galvorix.Core.Text.TextStyleChange.Ink(hex, true));
    }

    /// <summary>
    /// The value is rounded, not truncated, so 0.5 gives 128 (127.5 rounds to even). The clamp
    /// keeps a component slightly outside 0..1 from wrapping when cast to byte.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp(Math.Round(v * 255), 0, 255);

    public void RefreshStyleBar()
    {
        if (_bar is null) return;
        var style = _vm.CurrentTextStyle;
        // The bar hides while find is open or no document is loaded, even when a text style is
        // current.
        var visible = style is not null && !_vm.IsFindOpen && _vm.HasDocument;
        _bar.Visible = visible;
        if (!visible) return;

        // The label tries the placed-text catalog first, then MacFaces by stored name, and finally
        // the raw stored face string.
        _fontLabel!.SetText(PdfViewerViewModel.PlacedTextCatalog.Resolve(style!.Face)?.Title
            ?? MacFaces.ByStoredName(style.Face)?.Title ?? style.Face);
        _sizeButton!.Label = TextStyleCatalog.SizeTitle(style.Size);
        _sizeDown!.Sensitive = TextStyleCatalog.Step(style.Size, false) != null;
        _sizeUp!.Sensitive = TextStyleCatalog.Step(style.Size, true) != null;

        foreach (var (b, hex) in _swatches)
        {
            // Hex values are compared case-insensitively, so "#ff0000" selects a swatch stored as
            // "#FF0000".
            if (string.Equals(hex, style.Ink, StringComparison.OrdinalIgnoreCase)) b.AddCssClass("text-swatch-selected");
            else b.RemoveCssClass("text-swatch-selected");
        }

        // The custom button mirrors the edited box without echoing back as a change.
        SyncCustomColor(style.Color);
        RefreshAlignGroup();
        RefreshBorderRow();
        PlaceStyleBar();
    }

    private void SyncCustomColor(Rgb24 c)
    {
        if (_customColor == null) return;
        // The flag must be set before SetRgba, since the notify handler fires during that call.
        // The finally block clears it even if parsing throws.
        _settingCustomColor = true;
        try
        {
            var rgba = new Gdk.RGBA();
            rgba.Parse(c.Hex);
            if (_customColor is global::Gtk.ColorDialogButton d) d.SetRgba(rgba);
            else if (_customColor is global::Gtk.ColorButton cb) cb.SetRgba(rgba);
        }
        catch
        {
        }
        finally
        {
            _settingCustomColor = false;
        }
    }

    /// <summary>
    /// Keeps the bar at the bottom of its host, and moves it to the top when the edited box would
    /// sit under it and there is room above the box.
    /// </summary>
    private void PlaceStyleBar()
    {
        if (_bar is null || _barHost is null) return;
        var below = false;
        try
        {
            // The edited box's bounds in page coordinates: the editor's line boxes, else the selected
            // group's bounds together with its wrapped lines.
            RectD? r = null;
            int overIndex = -1;
            // The live editor has priority over a selected group. Its bounds come from the glyph
            // boxes of its laid-out lines, and an empty union leaves r null.
            if (_vm.Editor is { } ed && MapFor(ed.PageIndex) is not null)
            {
                overIndex = ed.PageIndex;
                var all = RectD.Null;
                foreach (var b in ed.Layout().LineBoxes(ed.DisplayCaret, GapPage(ed)))
                    all = all.Union(b.GlyphBox);
                if (!all.IsNull) r = all;
            }
            else if (_vm.SelectedPlacedText is { } g)
            {
                overIndex = g.PageIndex;
                r = g.Bounds;
                // A box with a set width can wrap, so its wrapped lines are unioned in; the stored
                // bounds alone may be shorter than the drawn text.
                if (g.WidthSet && MapFor(overIndex) is { } gm)
                    foreach (var line in SelectionLineBoxes(gm.Scale, g))
                        r = r.Value.Union(line);
            }

            if (r is { } rect && MapFor(overIndex) is { } m && _column.PageWidget(overIndex) is { } widget)
            {
                var px = FrameRectToCanvas(overIndex, m.ToPx(rect));
                // Both edges are translated into the host's coordinates, so the comparison uses
                // the same space as the host's height. If either translation fails, the bar stays
                // at the bottom.
                if (widget.TranslateCoordinates(_barHost, px.Left, px.Top,
                        out _, out var canvasTop) &&
                    widget.TranslateCoordinates(_barHost, px.Left, px.Bottom,
                        out _, out var canvasBottom))
                {
                    var barHeight = TextBorderBar.ReservedSize.Height;
                    // 18 px margin below the box before flipping, 30 px room needed above it
                    below = canvasBottom > _barHost.GetHeight() - barHeight - 18 && canvasTop > barHeight + 30;
                }
            }
        }
        catch
        {
        }

        // Only one of the two margins is used at a time: the 18 px inset sits on whichever edge
        // the bar is anchored to.
        _bar.Valign = below ? Align.Start : Align.End;
        _bar.MarginTop = below ? AlignGlyphSize : 0;
        _bar.MarginBottom = below ? 0 : AlignGlyphSize;
    }

    private void FillFontMenu()
    {
        if (_fontPopover is null) return;
        var pop = GtkUi.Box(Orientation.Vertical, 2);
        pop.MarginStart = pop.MarginEnd = pop.MarginTop = pop.MarginBottom = 6;
        var current = _vm.CurrentTextStyle?.Face ?? "";
        foreach (var f in PdfViewerViewModel.PlacedTextCatalog.MenuFaces)
        {
            var row = GtkUi.Box(Orientation.Horizontal, 8);
            var check = new global::Gtk.Label { WidthChars = 2 };
            check.SetText(f.StyleName == current ? "✓" : "");
            row.Append(check);
            row.Append(FaceSample(f, _fontButton?.GetScaleFactor() ?? 1));
            var b = NoFocus(global::Gtk.Button.New());
            b.AddCssClass("flat");
            b.SetChild(row);
            b.TooltipText = f.Title;
            var name = f.StyleName;
            b.OnClicked += (_, _) =>
            {
                _fontPopover.Popdown();
                _vm.ApplyTextStyleChange(new Galvorix.Core.Text.TextStyleChange.Face(name));
            };
            pop.Append(b);
        }
        _fontPopover.SetChild(pop);
    }

    /// <summary>A menu row's sample — the face name drawn in its OWN face on a SkiaCanvas at its natural width, vertically centred; a plain label when the sample cannot be drawn.</summary>
    private static global::Gtk.Widget FaceSample(FontFace face, int scale)
    {
        const int rowHeight = 24;
        try
        {
            var font = new TextFont(face, 15);
            // Four extra pixels of width keep the last glyph from being clipped at its rounded
            // natural width.
            var width = (int)Math.Ceiling(font.Width(face.Title)) + 4;
            // The theme's text colour is used when it parses; otherwise the sample is drawn in
            // white.
            var ink = SKColor.TryParse(GalvorixTheme.Palette.Text, out var c) ? c : SKColors.White;
            var canvas = new SkiaCanvas { Hexpand = false, Vexpand = false, Halign = Align.Start, Valign = Align.Center };
            canvas.SetSizeRequest(width, rowHeight);
            canvas.RenderFrame = (c2, _, _) =>
                DrawWords(c2, new GALVORIX.Services.Pdf.PlacedTextPainter.PageMap(0, rowHeight, 1), font, face.Title, 1, 7, ink, 255);
            return canvas;
        }
        catch
        {
            var label = new global::Gtk.Label();
            label.SetText(face.Title);
            return label;
        }
    }

    private void FillSizeMenu()
    {
        if (_sizePopover is null || _vm.CurrentTextStyle is not { } style) return;
        var pop = GtkUi.Box(Orientation.Vertical, 0);
        pop.MarginStart = pop.MarginEnd = pop.MarginTop = pop.MarginBottom = 6;
        var sizes = TextStyleCatalog.Sizes.ToList();
        // A current size that is not in the catalog is added to the list, so the menu still shows
        // it checked. Two sizes within 0.01 count as the same.
        if (!sizes.Any(s => Math.Abs(s - style.Size) < 0.01)) sizes.Add(style.Size);
        foreach (var s in sizes.OrderBy(s => s))
        {
            var chosen = s;
            var b = BarButton((Math.Abs(s - style.Size) < 0.01 ? "✓ " : "   ") + TextStyleCatalog.SizeTitle(s),
                TextStyleCatalog.SizeTitle(s) + " pt",
                () =>
                {
                    _sizePopover.Popdown();
                    _vm.ApplyTextStyleChange(new Galvorix.Core.Text.TextStyleChange.Size(chosen));
                });
            pop.Append(b);
        }
        var scroll = new global::Gtk.ScrolledWindow
        {
            HscrollbarPolicy = PolicyType.Never,
            PropagateNaturalHeight = true,
            MaxContentHeight = 360,
        };
        scroll.SetChild(pop);
        _sizePopover.SetChild(scroll);
    }

    /// <summary>
    /// The alignment cluster from the <see cref="TextAlignBar.Segments"/> table: one glyph toggle
    /// button per segment in a linked ".text-align-group" inside a chrome-less frame. Toggling a
    /// segment applies its alignment through ApplyTextStyleChange.
    /// </summary>
    private global::Gtk.Widget BuildAlignGroup()
    {
        var group = GtkUi.Box(Orientation.Horizontal, 0);
        group.AddCssClass("linked");
        group.AddCssClass("text-align-group");
        group.Valign = Align.Center;
        group.SetName("text-align-group");
        global::Gtk.ToggleButton? first = null;
        foreach (var segment in TextAlignBar.Segments)
        {
            var glyph = new global::Gtk.Image { Valign = Align.Center, Halign = Align.Center };
            glyph.SetPixelSize(AlignGlyphSize);
            var b = NoFocus(global::Gtk.ToggleButton.New());
            b.AddCssClass("flat");
            b.Valign = Align.Center;
            b.SetChild(glyph);
            b.TooltipText = segment.Tooltip;
            b.SetName(AlignWidgetName(segment.Alignment));
            SetAccessibleLabel(b, segment.Name);
            // The first button is the group anchor. Grouping makes the toggles mutually exclusive,
            // so activating one deactivates the one that was on.
            if (first == null) first = b; else b.SetGroup(first);
            var alignment = segment.Alignment;
            b.OnToggled += (_, _) =>
            {
                SyncAlignGlyphs();
                // The glyphs are re-tinted on every toggle, including the implicit untoggle of the
                // previous sibling, so this runs before the guard. The guard then ignores
                // programmatic mirroring and the deactivation half of a switch, so each user
                // choice applies once.
                if (_syncingAlign || !b.Active) return;
                _vm.ApplyTextStyleChange(new Galvorix.Core.Text.TextStyleChange.Align(alignment));
                // The refresh is posted, not called, so it runs after the toggle signal finishes.
                // It then snaps the group back to whatever alignment the view model actually
                // holds.
                UiDispatcher.Post(RefreshAlignGroup);
            };
            _alignButtons.Add((b, glyph, segment));
            group.Append(b);
        }
        _alignGroup = group;
        SyncAlignGlyphs();
        var frame = global::Gtk.Frame.New(null);
        frame.AddCssClass("text-align-frame");
        // Strip the frame's own chrome so only the linked buttons show.
        GtkUi.AddInlineCss(frame, "frame.text-align-frame { border: none; border-radius: 0; padding: 0; margin: 0; background: none; box-shadow: none; }");
        frame.Valign = Align.Center;
        frame.SetChild(group);
        SetAccessibleLabel(frame, "Alignment");
        return frame;
    }

    /// <summary>The widget name of an alignment toggle: "text-align-" plus the alignment's codec name.</summary>
    internal static string AlignWidgetName(TextBoxAlignment alignment)
        => "text-align-" + TextBoxAlignmentCodec.Name(alignment);

    /// <summary>Maps an alignment to its toolbar glyph.</summary>
    internal static ToolbarGlyph AlignGlyph(TextBoxAlignment alignment) => alignment switch
    {
        TextBoxAlignment.Center => ToolbarGlyph.AlignCenter,
        TextBoxAlignment.Right => ToolbarGlyph.AlignRight,
        _ => ToolbarGlyph.AlignLeft,
    };

    /// <summary>Mirrors the current alignment into the toggles without applying it again; the group
    /// is insensitive while there is no current alignment.</summary>
    private void RefreshAlignGroup()
    {
        if (_alignGroup == null) return;
        var current = _vm.CurrentTextAlignment;
        _syncingAlign = true;
        try
        {
            // With no current alignment the group is greyed out and every toggle is turned off,
            // since no segment equals null.
            _alignGroup.Sensitive = current != null;
            foreach (var (Button, _, Segment) in _alignButtons)
            {
                var on = current == Segment.Alignment;
                // A button is written only when its state differs, which avoids extra OnToggled
                // signals and glyph redraws.
                if (Button.Active != on) Button.Active = on;
            }
        }
        catch
        {
        }
        finally
        {
            _syncingAlign = false;
        }
    }

    /// <summary>
    /// Paints the active segment's glyph in <see cref="GalvorixPalette.OnAccent"/> and its siblings
    /// in <see cref="GalvorixPalette.Text"/>, redrawing a glyph only when its colour or pixel size
    /// changed since it was last drawn.
    /// </summary>
    internal void SyncAlignGlyphs()
    {
        var palette = GalvorixTheme.Palette;
        foreach (var (button, glyph, segment) in _alignButtons)
        {
            try
            {
                var scale = 2;
                // Glyphs are rendered at twice the display scale, and never below 2×, so they stay
                // sharp on HiDPI screens. If the scale query throws, 2 is used.
                try { scale = Math.Max(2, glyph.GetScaleFactor() * 2); } catch { }
                var hex = button.Active ? palette.OnAccent : palette.Text;
                var size = AlignGlyphSize * scale;
                // The cache is keyed per alignment by colour and pixel size, so a theme or scale
                // change redraws only the glyphs affected.
                if (_alignGlyphDrawn.TryGetValue(segment.Alignment, out var drawn)
                    && drawn.assetName == hex && drawn.drawnPx == size) continue;
                var png = ToolbarGlyphs.RenderPng(AlignGlyph(segment.Alignment), hex, size);
                // When the renderer returns nothing, the old image and cache entry are kept, so
                // the next sync tries again.
                if (png == null) continue;
                glyph.SetFromPaintable(Gdk.Texture.NewFromBytes(GLib.Bytes.New(png.AsSpan())));
                _alignGlyphDrawn[segment.Alignment] = (hex, size);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("placed-text", "An alignment glyph could not be drawn.", ex);
            }
        }
    }

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0", EntryPoint = "g_value_init")]
    private static extern nint g_value_init(nint value, nuint gtype);

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0", EntryPoint = "g_value_set_string")]
    private static extern void g_value_set_string(nint value, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string text);

    [System.Runtime.InteropServices.DllImport("libgobject-2.0.so.0", EntryPoint = "g_value_unset")]
    private static extern void g_value_unset(nint value);

    [System.Runtime.InteropServices.DllImport("libgtk-4.so.1", EntryPoint = "gtk_accessible_update_property_value")]
    private static extern void gtk_accessible_update_property_value(nint self, int count, int[] properties, nint values);

    [System.Runtime.InteropServices.DllImport("libgtk-4.so.1", EntryPoint = "gtk_im_context_get_preedit_string")]
    private static extern void gtk_im_context_get_preedit_string(nint context, out nint str, out nint attrs, out int cursorPos);

    [System.Runtime.InteropServices.DllImport("libglib-2.0.so.0", EntryPoint = "g_free")]
    private static extern void g_free(nint mem);

    [System.Runtime.InteropServices.DllImport("libpango-1.0.so.0", EntryPoint = "pango_attr_list_unref")]
    private static extern void pango_attr_list_unref(nint list);

    /// <summary>Sets a widget's accessible LABEL property through gtk_accessible_update_property_value with a string GValue.</summary>
    internal static void SetAccessibleLabel(global::Gtk.Widget widget, string label)
    {
        var value = IntPtr.Zero;
        var init = false;

        try
        {
            value = System.Runtime.InteropServices.Marshal.AllocHGlobal(GValueSize);
            for (var i = 0; i < GValueSize; i++) System.Runtime.InteropServices.Marshal.WriteByte(value, i, 0);
            // The block is zero-filled before g_value_init, because GLib only initialises a
            // cleared GValue. A leftover type id in fresh memory would make the init call fail.
            g_value_init(value, GTypeString);
            init = true;
            g_value_set_string(value, label);
            // The handle is passed raw, so the widget must stay alive for the call. Exactly one
            // property and one value are sent, which matches the count of 1.
            gtk_accessible_update_property_value(widget.Handle.DangerousGetHandle(), 1,
                new[] { (int)AccessibleProperty.Label }, value);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn("placed-text", "An accessible name could not be set.", ex);
        }
        finally
        {
            // Unset runs only after a successful init. It releases the string copy the GValue
            // holds, and only then is the raw block freed; freeing first would lose that copy.
            if (init) { try { g_value_unset(value); } catch { } }
            if (value != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(value);
        }
    }

    /// <summary>Toolbar buttons never take focus so colour/alignment/font changes leave the edited box alone.</summary>
    private static T NoFocus<T>(T widget) where T : global::Gtk.Widget
    {
        widget.CanFocus = false;
        widget.FocusOnClick = false;
        return widget;
    }

    private static global::Gtk.Button BarButton(string label, string tooltip, Action onClick)
    {
        var b = NoFocus(global::Gtk.Button.NewWithLabel(label));
        b.AddCssClass("flat");
        b.TooltipText = tooltip;
        b.OnClicked += (_, _) => onClick();
        return b;
    }
}
