/*
 * Keeps the app's Dark or Light appearance and restyles the GTK display to match it. Install reads
 * the saved choice from SettingsStore, registers three display-wide CSS providers and fills them.
 * SetMode and Toggle change the shared mode, save it, rebuild and reload all three sheets, and
 * only then raise Changed. Every sheet builder reads the same static mode through IsLight and
 * Palette, and Palette picks one of two fixed palettes. Until Install finds a default display, the
 * providers stay null, so mode changes update state and raise Changed but load no CSS.
 */
using System;
using GALVORIX.Services;

namespace GALVORIX.Gtk
{
    /// <summary>
    /// The window theme (Preferences > Appearance > Theme).
    /// No system mode: the user chooses Dark or Light, and the choice persists in SettingsStore.
    /// </summary>
    /// <remarks>
    /// A single palette value object drives the CSS composers. The page itself stays white in
    /// both appearances; only the chrome around it follows <see cref="Current"/>.
    /// </remarks>
    internal static class GalvorixTheme
    {
        /// <summary>SettingsStore key. It holds "dark"/"light".</summary>
        private const string ThemeModeKey = "themeMode";

        /// <summary>
        /// Until Install runs, Current reports Dark. ReadPersisted also falls back to Dark, so Dark
        /// is the appearance whenever no saved "light" can be read.
        /// </summary>
        private static GalvorixThemeMode _current = GalvorixThemeMode.Dark;

        /// <summary>
        /// The three providers are null until Install finds a default display. Load treats a null
        /// provider as nothing to do, so LoadAll can run before Install without failing.
        /// </summary>
        private static global::Gtk.CssProvider? _chrome;
        /// <summary>
        /// Holds the shared app sheet from BuildAppSheet. It is registered at the same priority as
        /// the extras provider.
        /// </summary>
        private static global::Gtk.CssProvider? _app;
        /// <summary>
        /// Holds the sheet from BuildExtrasSheet, which is composed from this palette and from
        /// ChooserRules.
        /// </summary>
        private static global::Gtk.CssProvider? _extras;

        /// <summary>
        /// Only SetMode and Install write the backing field, so this reflects the last requested
        /// mode even if saving it failed.
        /// </summary>
        public static GalvorixThemeMode Current => _current;

        /// <summary>
        /// Every per-appearance choice in the sheet builders branches on this one flag, so they all
        /// follow the same mode.
        /// </summary>
        public static bool IsLight => _current == GalvorixThemeMode.Light;

        /// <summary>
        /// Returns one of two static readonly instances, so repeated reads in the same mode give
        /// the same object. LoadAll reads it once per reload.
        /// </summary>
        public static GalvorixPalette Palette => IsLight ? Light : Dark;

        /// <summary>Ticks AFTER the CSS reload. Repainting the open page is the subscriber's job.</summary>
        public static event Action? Changed;

        /// <summary>
        /// Must run once a GTK display can exist. Calling it sets the mode and registers and fills
        /// the providers; any later change goes through SetMode.
        /// </summary>
        public static void Install()
        {
            // Read before the display check, so Current and IsLight show the saved choice even
            // when no display is available and nothing is styled.
            _current = ReadPersisted();

            // Providers are attached per display, so a default display is needed before any sheet
            // can take effect.
            var display = Gdk.Display.GetDefault();
            // With no display, the method returns before registering providers. No CSS is loaded
            // here and ApplyWindowScheme is not called.
            if (display is null)
            {
                // The providers stay null, so later SetMode calls still save the mode and raise
                // Changed, but Load skips every sheet.
                return;
            }

            // Chrome sits just below the app sheet; extras shares the app sheet's priority and
            // only ADDS classes.
            _chrome = AddProvider(display, 599u);
            // 600 is GTK's application priority. The chrome provider at 599 sits just under it, so
            // at equal specificity a rule here overrides a chrome rule.
            _app = AddProvider(display, 600u);
            // Shares the app sheet's priority, so conflicts between these two sheets are not
            // settled by priority.
            _extras = AddProvider(display, 600u);

            // The providers were registered empty. Until this call fills them, they change nothing
            // on screen.
            LoadAll();
        }

        /// <summary>
        /// Flips the mode: Light becomes Dark and Dark becomes Light. It goes through SetMode, so
        /// the new choice is saved, the sheets reload and Changed fires as for any other change.
        /// </summary>
        public static void Toggle() => SetMode(IsLight ? GalvorixThemeMode.Dark : GalvorixThemeMode.Light);

        /// <summary>
        /// Order matters: set the field, save it, reload the CSS, then notify. The sheet builders
        /// read the field, so it must change before LoadAll.
        /// </summary>
        public static void SetMode(GalvorixThemeMode mode)
        {
            // Asking for the current mode does nothing. Nothing is written and nothing is
            // reloaded, and Changed does not fire, so subscribers do not repaint for no change.
            if (mode == _current)
            {
                // Returning here also means no redundant SettingsStore write for a repeated
                // request.
                return;
            }

            // Assigned before saving, so a failed save still leaves this session in the new mode.
            _current = mode;

            // Saving is best effort. The empty catch below keeps a storage failure from stopping
            // the reload and the Changed event.
            try
            {
                // Writes lowercase "light" or "dark". ReadPersisted matches "light" in any letter
                // case, so both values read back as written.
                SettingsStore.SetString(
                    ThemeModeKey,
                    mode == GalvorixThemeMode.Light ? "light" : "dark");
            }
            catch
            {
                // A theme that cannot persist is still a theme for this session.
            }

            // Rebuilds all three sheets from the new palette and reapplies the window scheme. If
            // ChooserRules throws, the exception leaves SetMode before Changed is raised.
            LoadAll();

            // Last, and after the reload, so a subscriber (the open page repainting) reads
            // the NEW state.
            Changed?.Invoke();
        }

        /// <summary>Missing / corrupt / unreadable all mean Dark. Coercion, not throw.</summary>
        private static GalvorixThemeMode ReadPersisted()
        {
            // Any exception from SettingsStore becomes Dark rather than a failed Install.
            try
            {
                // A null default means a missing key reaches the comparison as null, which matches
                // nothing and gives Dark.
                var raw = SettingsStore.GetString(ThemeModeKey, null);
                // Only an exact case-insensitive "light" gives Light. For example, "LIGHT" is
                // Light, while "light " with a trailing space, "dark" or null are Dark, because no
                // trimming is done.
                return string.Equals(raw, "light", StringComparison.OrdinalIgnoreCase)
                    ? GalvorixThemeMode.Light
                    : GalvorixThemeMode.Dark;
            }
            catch
            {
                // Reached when SettingsStore throws. The result is the same Dark as for a missing
                // value.
                return GalvorixThemeMode.Dark;
            }
        }

        /// <summary>
        /// Creates an empty provider and attaches it to the display at the given priority.
        /// Returning it lets LoadAll replace its contents later without registering it again.
        /// </summary>
        private static global::Gtk.CssProvider AddProvider(Gdk.Display display, uint priority)
        {
            // Starts empty. Its rules come only from a later LoadFromData.
            var provider = global::Gtk.CssProvider.New();
            // Applies the provider to every widget on the display, not to one widget's own style
            // context.
            global::Gtk.StyleContext.AddProviderForDisplay(display, provider, priority);
            // Install keeps the returned provider in a static field. Reloads go into this same
            // object, so a theme change does not add more providers.
            return provider;
        }

        /// <summary>
        /// Builds and loads the chrome, app and extras sheets in that order, then tells the window
        /// to use the matching dark or light scheme. Install and SetMode both end here.
        /// </summary>
        private static void LoadAll()
        {
            // Read once, so the chrome sheet and the extras sheet are built from the same palette
            // instance.
            var palette = Palette;

            // The chrome sheet comes from GalvorixChromeTheme with this palette and goes into the
            // lowest-priority provider.
            Load(_chrome, GalvorixChromeTheme.BuildSheet(palette));
            // If BuildAppSheet failed, it returned an empty string. Load then skips it, and the
            // app provider keeps whatever sheet it held before.
            Load(_app, BuildAppSheet());
            // BuildExtrasSheet calls ChooserRules, which does not catch its own failures. Such an
            // exception leaves LoadAll here, and the window scheme call below is not reached.
            Load(_extras, BuildExtrasSheet(palette));

            // This is the last step. Swallowing its failure keeps SetMode going on to raise
            // Changed.
            try
            {
                // Passes true for Dark and false for Light, the reverse of IsLight.
                BravelyAccountGtk.GtkUi.ApplyWindowScheme(!IsLight);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads a sheet into a provider, skipping a missing provider or an empty sheet and
        /// swallowing load failures.
        /// </summary>
        private static void Load(global::Gtk.CssProvider? provider, string css)
        {
            // An empty or whitespace-only sheet leaves the provider untouched, so its previous
            // rules stay in force instead of being cleared.
            if (provider is null || string.IsNullOrWhiteSpace(css))
            {
                // This also covers a null provider before Install has found a display.
                return;
            }

            // A failure here affects only this one provider. LoadAll still goes on to the next
            // sheet.
            try
            {
                // The length is counted in UTF-8 bytes, not characters. The extras sheet has em
                // dashes in its CSS comments, and each is one char but three bytes, so a char
                // count would cut the sheet short.
                provider.LoadFromData(css, System.Text.Encoding.UTF8.GetByteCount(css));
            }
            catch
            {
                // Never let a bad colour string restyle the whole app into nothing.
            }
        }

        /// <summary>
        /// Builds the shared app sheet from the offer theme named "galvorix" and the current
        /// appearance. Any exception gives an empty string, which Load then skips.
        /// </summary>
        private static string BuildAppSheet()
        {
            // Failures from the offer theme or the CSS builder are caught here, unlike in
            // ChooserRules.
            try
            {
                // IsLight is read at call time, which is the same mode that LoadAll's palette was
                // taken from.
                return BravelyAccountGtk.GtkUi.BuildAppCss(
                    BravelyAccount.Offer.OfferTheme.For("galvorix"),
                    IsLight);
            }
            catch
            {
                // Empty is the signal Load uses to leave the provider's previous sheet in place.
                return string.Empty;
            }
        }

        /// <summary>
        /// The app's own per-widget colour rules.
        /// </summary>
        /// <remarks>
        /// Named classes rather than <c>#id</c>: GTK4 CSS has no ID selector, and
        /// <c>gtk_widget_set_name</c> surfaces as a CSS NODE NAME, which Adwaita's own rules key on.
        /// </remarks>
        private static string BuildExtrasSheet(GalvorixPalette p)
        {
            // The accent yellow as a wash: 0.30 alpha on the light window and 0.16 on the dark
            // one. It fills the armed tool and the tab in view.
            var hot = IsLight ? "rgba(255,214,10,0.30)" : "rgba(255,214,10,0.16)";
            // Worked out once and used in three rules: the title reason, the home card error and
            // the signature import error.
            var error = ErrorInk(IsLight);

            // A 1pt edge around the page on the backdrop: none in dark, the palette's edge in light.
            var pageEdge = PageEdgeRule(p);

            // Accent as INK: action borders that name the accent.
            var accentInk = AccentInkOverrides(p);

            // Chooser ink tokens (#931).
            var chooser = ChooserRules(p, IsLight);

            // The well a toolbar cluster sits in, and the hover wash on its controls.
            var inset = IsLight ? "#F0F0F0" : "#27272D";
            // A black wash on light and a white wash on dark. It darkens or lightens whatever is
            // under it, and is shared by the toolbar icons, tool cells, tabs and the Shapes menu
            // button.
            var hover = IsLight ? "rgba(0,0,0,0.06)" : "rgba(255,255,255,0.08)";

            // In this verbatim interpolated string, doubled braces produce literal CSS braces and
            // doubled quotes produce literal quotes, as in "tnum". When pageEdge or accentInk is
            // empty, only a blank line is left.
            return
$@"{pageEdge}
{accentInk}
{chooser}
/* Armed editing tool. The outline and label are INK, so they take accentink
   — a #FFD60A outline is 1.41:1 on a white toolbar and simply is not there. */
button.tool-active {{
    outline: 2px solid {p.AccentInk};
    outline-offset: -1px;
    border-radius: 7px;
    background-image: none;
    background-color: {hot};
    color: {p.AccentInk};
    font-weight: 700;
}}
button.tool-active:hover {{ background-color: {hot}; color: {p.AccentInk}; }}
button.tool-active label {{ color: {p.AccentInk}; font-weight: 700; }}

/* The pinned end of the top toolbar (#896). It lives OUTSIDE that row's
   horizontal scroller so a narrow window can never clip it, which also means it
   does not inherit the scroller's surface — paint it to match, or the last
   three buttons read as a slab stuck on the end of the bar. */
.toolbar-tail {{
    background-color: {p.Surface};
    /* The bar inside the scroller uses margins for the same 8/6/10 spacing, but
       a GTK margin is OUTSIDE the background — out here that would cut a notch
       of window background into the toolbar strip. Padding keeps it filled. */
    padding: 8px 10px 6px 0;
}}

/* Colour swatches. The inset hairline gives a swatch an edge against the
   bar; it inverts with the theme, because a white-alpha hairline is
   invisible on a light toolbar. */
button.swatch {{
    min-width: 22px;
    min-height: 22px;
    padding: 0;
    border: none;
    border-radius: 6px;
    box-shadow: inset 0 0 0 1px {p.SwatchRing};
}}
/* Selected: the ring is OFFSET off the swatch so the gap is bar background
   and the ring stays legible on the yellow swatch, whose fill IS the accent.
   Drawn flush it vanished there, which is the one case that had to work. */
button.swatch.swatch-selected {{
    outline: 2px solid {p.AccentInk};
    outline-offset: 3px;
    box-shadow: inset 0 0 0 1px {p.Text};
}}

/* THE MAC-STYLE CHROME (#1723). Row 1 is the window toolbar (Close, the document's name,
   the document tools as icons); row 2 is the tool strip (tool cells, colours, undo/redo,
   zoom, appearance). Every group is a bordered cluster on the ELEVATED surface, the family's
   inset-control ladder, so it reads as something to press (Mac #879). */
.tb-row1 {{ background-color: {p.Surface}; padding: 6px 8px 3px 8px; }}
.tb-strip {{
    background-color: {p.Surface};
    padding: 3px 12px 6px 12px;
    border-bottom: 1px solid {p.Border};
}}
.tb-scroller, .tb-scroller > viewport {{ background-color: transparent; }}
.tb-cluster {{
    background-color: {inset};
    border: 1px solid {p.Border};
    border-radius: 8px;
    min-height: 42px;
}}
.tb-cluster.tb-doc-tools {{ min-height: 36px; padding: 0 2px; }}
.tb-cluster.tb-swatches {{ padding: 0 10px; }}
button.tb-icon {{
    min-width: 34px;
    min-height: 34px;
    padding: 0 4px;
    border-radius: 7px;
    background-image: none;
    box-shadow: none;
}}
button.tb-cell-icon {{ min-width: 34px; min-height: 42px; padding: 0; border-radius: 7px; }}
button.tb-icon:hover, button.tb-cell-icon:hover, menubutton > button.tb-icon:hover {{ background-color: {hover}; }}
button.tb-icon:disabled, button.tb-cell-icon:disabled {{ opacity: 0.35; }}
menubutton.tb-icon > button,
menubutton.tb-fit > button {{
    min-width: 34px;
    min-height: 34px;
    padding: 0 4px;
    border: none;
    border-radius: 7px;
    background: none;
    background-image: none;
    box-shadow: none;
}}
menubutton.tb-icon > button:hover,
menubutton.tb-fit > button:hover,
menubutton.tb-icon > button:checked,
menubutton.tb-fit > button:checked {{ background-color: {hover}; }}
menubutton.tb-icon:disabled {{ opacity: 0.35; }}
image.tb-chevron {{ opacity: 0.6; -gtk-icon-size: 12px; }}
/* One tool cell: its glyph over its caption, 58 x 42 like the Mac's (#969). The armed tool
   fills the actual #FFD60A with dark ink and a 1pt accent-ink edge, inset 3pt (ladder §7). */
button.tool-cell {{
    min-width: 58px;
    min-height: 42px;
    padding: 3px;
    border: none;
    border-radius: 8px;
    background: none;
    background-image: none;
    box-shadow: none;
}}
button.tool-cell .tool-cell-face {{ border-radius: 6px; padding: 1px 2px; }}
button.tool-cell:hover .tool-cell-face {{ background-color: {hover}; }}
button.tool-cell label.tool-caption {{ font-size: 10px; color: {p.Text}; }}
button.tool-cell.tool-cell-active .tool-cell-face,
button.tool-cell.tool-cell-active:hover .tool-cell-face {{
    background-color: #FFD60A;
    box-shadow: inset 0 0 0 1px {p.AccentInk};
}}
button.tool-cell.tool-cell-active label.tool-caption {{ color: {p.OnAccent}; font-weight: 600; }}
button.tool-cell:disabled {{ opacity: 0.45; }}
/* The Shapes cell (spec §8.1) is a menu button whose own button wears the tool cell above, so it is drawn
   exactly like its neighbours: the menu button itself adds nothing, and the chrome's menu-button frame,
   fill and checked accent stand down for it. */
menubutton.shapes-cell {{ padding: 0; margin: 0; min-width: 0; min-height: 0; border: none; background: none; box-shadow: none; }}
menubutton.shapes-cell > button.tool-cell,
menubutton.shapes-cell > button.tool-cell:hover,
menubutton.shapes-cell > button.tool-cell:checked {{
    min-width: 58px;
    min-height: 42px;
    padding: 3px;
    border: none;
    border-radius: 8px;
    background: none;
    background-image: none;
    box-shadow: none;
    color: {p.Text};
}}
menubutton.shapes-cell > button.tool-cell:checked .tool-cell-face {{ background-color: {hover}; }}
/* The document's name (spec §6.1): 13pt semibold, and the rename field in the same width. */
label.tb-title {{ font-size: 13px; font-weight: 600; color: {p.Text}; }}
entry.tb-title-entry {{ font-size: 13px; font-weight: 600; min-height: 26px; padding: 0 5px; }}
label.tb-title-reason {{ font-size: 11px; color: {error}; }}
/* THE TAB STRIP (#1918): the open documents side by side in the title row, where the one name was. The look is
   the Mac's and Markd.ly's in GALVORIX's tokens: a wash and a 2px accent-ink rule under the tab in view, a fainter
   wash under the pointer, a hairline between tabs, a dot before the name of a document with unsaved changes,
   a close X on the tab in view and on the one under the pointer, and ""+"" after the last tab.
   Declared HERE, display-wide: a provider added to a widget's own style context is consulted for that node
   only, which is how Markd.ly's strip once shipped with none of its look (#1188). */
.doc-tabs-scroller, .doc-tabs-scroller > viewport {{ background-color: transparent; }}
.doc-tab {{ min-height: 26px; border-radius: 6px; }}
.doc-tab-face {{ padding: 0 2px 0 10px; }}
.doc-tab.doc-tab-plain .doc-tab-face {{ padding: 0; }}
.doc-tab.doc-tab-hovered {{ background-color: {hover}; }}
.doc-tab.doc-tab-selected, .doc-tab.doc-tab-selected.doc-tab-hovered {{ background-color: {hot}; }}
.doc-tab-underline {{ min-height: 2px; border-radius: 1px; background-color: {p.AccentInk}; }}
label.doc-tab-name {{ font-size: 13px; color: {p.Muted}; }}
.doc-tab-dot {{ min-width: 6px; min-height: 6px; border-radius: 3px; background-color: {p.AccentInk}; }}
.doc-tab-gap {{ min-width: 2px; }}
.doc-tab-gap.doc-tab-rule {{
    background-image: linear-gradient({p.Border}, {p.Border});
    background-size: 1px 14px;
    background-position: center;
    background-repeat: no-repeat;
}}
button.doc-tab-close, button.doc-tab-new {{
    padding: 0;
    border: none;
    background: none;
    background-image: none;
    box-shadow: none;
}}
button.doc-tab-close {{ min-width: 20px; min-height: 20px; border-radius: 10px; }}
button.doc-tab-new {{ min-width: 28px; min-height: 26px; border-radius: 6px; }}
button.doc-tab-close:hover, button.doc-tab-new:hover {{ background-color: {hover}; }}
label.tb-hint {{ font-size: 11px; color: {p.Muted}; margin-left: 4px; }}
label.tb-zoom-label {{ font-size: 12px; font-weight: 600; min-width: 46px; font-feature-settings: ""tnum""; }}
separator.tb-hair {{ min-width: 1px; margin: 9px 0; background-color: {p.Border}; }}
menubutton.tb-fit > button {{ min-height: 42px; padding: 0 10px 0 9px; border-radius: 7px; }}
label.tb-fit-label {{ font-size: 12px; font-weight: 500; }}
menubutton.tb-fit.tb-fit-active label.tb-fit-label {{ color: {p.AccentInk}; font-weight: 600; }}

/* The text style bar (port spec §2.1, §1.10): the document area's one floating bar,
   over the page column. A card, so it reads as chrome in both appearances. */
.text-style-bar {{
    background-color: {p.Surface};
    border: 1px solid {p.Border};
    border-radius: 12px;
    padding: 6px 10px;
    box-shadow: 0 4px 16px rgba(0,0,0,0.28);
}}
/* The image bar (port spec §4.1) is the same card in the same slot; its words read as the
   Mac's 13 pt medium title and a tabular weight readout. */
.image-bar label.image-bar-title {{ font-weight: 600; font-size: 13px; color: {p.Text}; }}
.image-bar label.image-bar-weight {{ font-size: 13px; font-feature-settings: ""tnum""; color: {p.Text}; }}
/* New Document on the home screen (port spec §3.1): beside Open, the same size, and not the
   accent, so Open stays the one main action. */
button.home-new {{ padding: 10px 18px; font-weight: 600; border-radius: 8px; }}
/* Its five swatches: 22 pt discs; the current one wears a 3 pt #FFD60A ring (§2.1). */
button.text-swatch {{
    min-width: 22px;
    min-height: 22px;
    padding: 0;
    border: none;
    border-radius: 11px;
    box-shadow: inset 0 0 0 1px {p.SwatchRing};
}}
button.text-swatch.text-swatch-selected {{
    outline: 3px solid #FFD60A;
    outline-offset: 1px;
}}

/* The pages sidebar (port spec §9.1): a 200 pt column on the card background with a 1 px
   hairline on its right; a pinned header over the thumbnails. */
.pages-sidebar {{ background-color: {p.Surface}; }}
separator.pages-edge {{ min-width: 1px; background-color: {p.Border}; }}
.pages-header {{ padding: 10px; }}
label.pages-title {{ font-size: 13px; font-weight: 600; color: {p.Text}; }}
label.pages-count {{ font-size: 11px; color: {p.Muted}; }}
/* #2218: the Scan from Phone window's line naming where the pages go, under the code. */
label.scan-target {{ font-weight: 600; color: {p.Text}; }}
.pages-actions {{ min-height: 28px; border-radius: 8px; background-color: alpha({p.Text}, 0.06); }}
/* The seven share the bar's width evenly; their own width stays small so the column is 200. */
button.pages-action {{ min-height: 28px; min-width: 0; padding: 0; border-radius: 7px; }}
button.pages-action image {{ opacity: 0.85; }}
/* A greyed action stays visible, its glyph at 30 % (§9.1); no well behind it. */
button.pages-action:disabled {{ background: none; box-shadow: none; }}
button.pages-action:disabled image {{ opacity: 0.3; }}
separator.pages-hair {{ min-width: 1px; margin: 6px 0; background-color: {p.Border}; }}
.pages-list {{ padding: 6px 0 10px 0; }}
/* The ring: 2.5 pt in the accent ink on the current page, 1.5 pt at 22 % text on hover, radius 5. */
.pages-ring {{ border: 2.5px solid transparent; border-radius: 5px; padding: 1.5px; }}
.pages-ring.hover {{ box-shadow: inset 0 0 0 1.5px alpha({p.Text}, 0.22); }}
.pages-ring.current {{ border-color: {p.AccentInk}; box-shadow: none; }}
/* X12: where a dragged page lands: a 3 pt accent line at the gap (a shadow, so nothing moves). */
.pages-cell.drop-before {{ box-shadow: 0 -4px 0 -1px {p.AccentInk}; }}
.pages-cell.drop-after {{ box-shadow: 0 4px 0 -1px {p.AccentInk}; }}
.organize-card.drop-before {{ box-shadow: -5px 0 0 -2px {p.AccentInk}; }}
.organize-card.drop-after {{ box-shadow: 5px 0 0 -2px {p.AccentInk}; }}
/* The page on white, a 1 px page edge and a soft shadow. */
.pages-thumb {{
    background-color: #FFFFFF;
    outline: 1px solid rgba(0,0,0,0.16);
    box-shadow: 0 1px 2px rgba(0,0,0,0.18);
}}
label.pages-number {{ font-size: 11px; font-feature-settings: ""tnum""; padding: 1px 7px; border-radius: 9px; color: {p.Text}; }}
label.pages-number.current {{
    background-color: #FFD60A;
    color: #0B0716;
    box-shadow: inset 0 0 0 1px {p.AccentInk};
    font-weight: 600;
}}

/* THE HOME SCREEN (#1288) — the default-app card and the Recent list at the
   bottom of the empty state. Every colour here resolves through the palette:
   an unreadable home screen is the exact failure this app has already shipped
   once (#557's black-on-black), and it has to hold in BOTH appearances. */
/* The scroller the home screen sits in. The baseline chrome sheet paints every
   scrolledwindow/viewport @surface — the TOOLBAR's colour — so without this the
   home screen would sit a shade off the window it fills. */
.home-scroller,
.home-scroller > viewport {{ background-color: transparent; }}
.home-card {{ padding: 14px 16px; }}
.home-card-title {{ font-weight: 700; font-size: 14px; color: {p.Text}; }}
.home-card-error {{ font-size: 12px; color: {error}; }}
/* Why a signature picture couldn't be used (#1339). Same per-appearance red. */
.sig-import-error {{ font-size: 12px; color: {error}; }}
/* ""Recent"". Deliberately NOT the shared .section-title, which is 10px at 45%
   opacity and measures ~2.5:1 on paper; this takes the palette's muted ink. */
.home-section-title {{ font-weight: 700; font-size: 13px; color: {p.Muted}; }}
.recent-row {{ padding: 6px 8px; border-radius: 8px; }}
.recent-name {{ font-weight: 600; }}
.recent-folder {{ font-size: 11px; }}
.recent-opened {{ font-size: 11px; }}
/* Send for signature (L11): the live mirror's hint sits on the white pad in both appearances, so it
   takes a fixed dark grey; the Verified pill is the Mac's accent-ink badge. */
.sig-mirror-hint {{ font-size: 12px; color: #595959; }}
.verified-pill {{
    font-size: 12px;
    font-weight: 600;
    color: {p.AccentInk};
    border: 1px solid {p.AccentInk};
    border-radius: 999px;
    padding: 4px 10px;
}}
/* The PDF badge is drawn from TEXT rather than a themed icon name: the AppImage
   bundles no icon theme, so an icon name renders GTK's broken-image placeholder
   on a host without Adwaita (the #896 lesson). AccentInk is the accent that is
   allowed to be ink, so it clears contrast on paper as well as coal. */
.recent-badge {{
    font-size: 9px;
    font-weight: 800;
    color: {p.AccentInk};
    border: 1px solid {p.AccentInk};
    border-radius: 4px;
    padding: 5px 4px;
    min-width: 26px;
}}

/* THE DOCUMENT SURFACES.
   .pdf-page-slot is the PAGE: white in BOTH appearances, because it is
   document content and document content is never inverted.
   .pdf-canvas is what it sits ON. As of ladder r2 the backdrop is near-white
   and no longer carries the separation — PageEdgeRule does. */
.pdf-page-slot {{ background-color: #ffffff; }}
.pdf-canvas, .pdf-canvas > viewport {{ background-color: {p.PageBackdrop}; }}";
        }

        /// <summary>The 1pt page edge, only where the palette names one (Dark: none).</summary>
        private static string PageEdgeRule(GalvorixPalette p)
            => p.PageEdge is null
                ? string.Empty
                : $".pdf-page-slot {{ box-shadow: 0 0 0 1px {p.PageEdge}; }}";

        /// <summary>
        /// In light mode, action borders take the readable accent ink instead of the #FFD60A fill.
        /// </summary>
        private static string AccentInkOverrides(GalvorixPalette p)
        {
            // Dark mode adds no override. The extras sheet still loads, because Load skips only a
            // sheet that is whitespace as a whole.
            if (!IsLight)
            {
                // Returns an empty string rather than null, so the interpolation in
                // BuildExtrasSheet leaves just an empty line.
                return string.Empty;
            }

            // Puts a 1px border in the palette's accent ink around both call-to-action classes.
            return $".cta-loud, .cta-default {{ border: 1px solid {p.AccentInk}; }}";
        }

        // Status red used as a color is /error (#B42318) on light, /error-soft (#FF8A80) on dark.
        internal static string ErrorInkColor => ErrorInk(IsLight);

        /// <summary>
        /// Both colours are fixed strings. ErrorInkColor and ChooserRules pass in the mode, so each
        /// reads the current appearance at the time of the call.
        /// </summary>
        private static string ErrorInk(bool isLight) => isLight ? "#B42318" : "#FF8A80";

        // The purchase chooser (#922). Its colours are TOKENS from the offer theme.

        /// <summary>
        /// The chooser's ink. Button borders are STROKES, so they take the offer theme's stroke
        /// and stay legible on the light window's card (#939).
        /// </summary>
        internal static string ChooserRules(GalvorixPalette p, bool isLight)
        {
            // Chooser colours come from the offer theme for "galvorix"; if For or Stroke throws, the
            // exception reaches the caller, and here that is LoadAll, which does not catch it.
            var theme = BravelyAccount.Offer.OfferTheme.For("galvorix");
            // Used only for the secondary money-door border, at 1.5px. The primary button's border
            // uses focusRing instead.
            var stroke = theme.Stroke(BravelyAccount.Offer.OfferInkRole.Primary, isLight);
            // Light gives the primary button an accent-ink border. Dark keeps a 1px transparent
            // border, so the button's size stays the same in its normal, active and hover states.
            var focusRing = isLight ? p.AccentInk : "transparent";
            // The same yellow as a hover wash: 0.18 alpha on light and 0.10 on dark. It applies
            // only to the secondary money door's hover and active states.
            var secondaryHover = isLight
                ? "rgba(255,214,10,0.18)"
                : "rgba(255,214,10,0.10)";

            // The Accent, AccentStrong and Cyan colours come from the offer theme, while text and
            // muted inks come from the window palette. Doubled braces produce literal CSS braces.
            return $@"button.money-door {{
    min-height: 46px;
    padding: 0 18px;
    border-radius: 13px;
    box-shadow: none;
}}
button.money-door label.money-door-title {{ font-size: 16px; font-weight: 700; }}
button.money-door:disabled {{ opacity: 0.7; }}
button.money-door-primary,
button.money-door-primary:active {{
    background-color: {theme.Accent};
    background-image: linear-gradient(to right, {theme.Accent}, {theme.AccentStrong});
    border: 1px solid {focusRing};
}}
button.money-door-primary:hover {{
    background-color: {theme.AccentStrong};
    background-image: none;
    border: 1px solid {focusRing};
}}
button.money-door-primary label.money-door-title {{ color: {p.OnAccent}; }}
button.money-door-secondary,
button.money-door-secondary:hover,
button.money-door-secondary:active {{
    background-image: none;
    border: 1.5px solid {stroke};
}}
button.money-door-secondary {{ background-color: transparent; }}
button.money-door-secondary:hover,
button.money-door-secondary:active {{ background-color: {secondaryHover}; }}
button.money-door-secondary label.money-door-title {{ color: {p.Text}; }}
label.money-door-tag {{
    background-image: linear-gradient(to right, {theme.Cyan}, {theme.Accent});
    color: {p.OnAccent};
    border-radius: 999px;
    padding: 3px 9px;
    font-size: 11px;
    font-weight: 800;
}}
.money-title {{ font-size: 20px; font-weight: 700; color: {p.Text}; }}
.money-headline {{ font-size: 24px; font-weight: 800; color: {p.Text}; }}
.money-body {{ font-size: 15px; color: {p.Muted}; }}
.money-error {{ font-size: 13px; color: {ErrorInk(isLight)}; }}
.money-footer {{ font-size: 12px; color: {p.Muted}; }}
button.money-footer-link,
button.money-footer-link:hover,
button.money-footer-link:active {{
    min-height: 0;
    min-width: 0;
    padding: 2px 4px;
    background: none;
    background-image: none;
    border: none;
    box-shadow: none;
    font-size: 12px;
    font-weight: 400;
}}
button.money-footer-link {{ color: {p.Muted}; }}
button.money-footer-link:hover {{ color: {p.Text}; }}
button.money-footer-link:disabled {{ opacity: 0.5; }}
button.money-footer-link label {{ color: inherit; }}";
        }

        /// <summary>
        /// PageEdge is null, so PageEdgeRule emits nothing in Dark. AccentInk equals Accent here,
        /// so every accent-ink rule draws in the fill yellow.
        /// </summary>
        private static readonly GalvorixPalette Dark = new(
            PageBackdrop: "#18181B",
            Surface: "#1F1F24",
            Text: "#FFFFFF",
            Muted: "rgba(255,255,255,0.68)",
            Border: "#3A3A42",
            Accent: "#FFD60A",
            AccentInk: "#FFD60A",
            OnAccent: "#0B0716",
            Canvas: "#0A0A0A",
            PageEdge: null,
            SwatchRing: "rgba(255,255,255,0.22)");

        /// <summary>
        /// AccentInk differs from Accent here, so borders, outlines and ink use the darker value
        /// while fills keep the yellow. PageEdge is set, so PageEdgeRule adds the page outline.
        /// </summary>
        private static readonly GalvorixPalette Light = new(
            PageBackdrop: "#F8F8F8",
            Surface: "#FFFFFF",
            Text: "#171717",
            Muted: "#525252",
            Border: "#D4D4D4",
            Accent: "#FFD60A",
            AccentInk: "#6F5A00",
            OnAccent: "#0B0716",
            Canvas: "#F8F8F8",
            PageEdge: "#767676",
            SwatchRing: "rgba(0,0,0,0.45)");
    }
}
