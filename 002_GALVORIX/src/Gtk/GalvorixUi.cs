using System;
using System.Reflection;

namespace GALVORIX.Gtk
{
    /// <summary>
    /// The app's chrome colours. The accent is GALVORIX's own yellow, #FFD60A; in light mode it
    /// becomes INK (#6F5A00). <see cref="Bg"/> is the BACKDROP behind the rendered pages. Every
    /// surface reads from <see cref="GalvorixTheme.Palette"/>.
    /// </summary>
    internal static class GalvorixUi
    {
        /// <summary>
        /// A constant, the same in both appearances; colours that change with the appearance come
        /// from GalvorixTheme.Palette.
        /// </summary>
        public const string Accent = "#FFD60A";

        /// <summary>Backdrop behind rendered pages — GalvorixTheme.Palette.PageBackdrop (#18181B dark / #F8F8F8 light).</summary>
        public static string Bg => GalvorixTheme.Palette.PageBackdrop;

        /// <summary>
        /// The resource name has to match the embedded resource's manifest name exactly; the result
        /// is nullable, so callers must handle a null icon.
        /// </summary>
        public static Gdk.Texture? LoadAppIcon() =>
            BravelyAccountGtk.GtkUi.LoadEmbeddedTexture(
                Assembly.GetExecutingAssembly(),
                "GALVORIX.Assets.galvorix-icon-256.png");
    }

    /// <summary>
    /// The first-run coach's dimming layer: black at an appearance-dependent opacity.
    /// </summary>
    /// <remarks>
    /// The dim layer is CHROME, so it is painted per class rather than left to the theme's default.
    /// The <c>galvorix-coach-shell</c> class is added to the shell in <see cref="Install"/>, and the
    /// rule covers both of the shell's dim layers.
    /// </remarks>
    internal static class CoachMarkDim
    {
        /// <summary>
        /// The selectors in Css only match when the overlay carries this class, which Install adds
        /// to the shell.
        /// </summary>
        internal const string ShellClass = "galvorix-coach-shell";

        // The dim opacity per appearance: lighter over a light window, stronger over a dark one.
        internal const double LightWindowOpacity = 0.15;
        /// <summary>
        /// Rgba formats these with "0.##" and the invariant culture, so 0.22 becomes "0.22" even in
        /// a locale that writes a decimal comma, which CSS would reject.
        /// </summary>
        internal const double DarkWindowOpacity = 0.22;

        /// <summary>
        /// Set only after the provider loads and is added to the display, so a failed install is
        /// tried again on the next Install call.
        /// </summary>
        private static global::Gtk.CssProvider? _provider;

        /// <summary>The dim colour: black at the appearance's opacity.</summary>
        internal static string Rgba(bool windowIsLight) =>
            "rgba(0, 0, 0, "
            + (windowIsLight ? LightWindowOpacity : DarkWindowOpacity)
                .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            + ")";

        /// <summary>The rule that paints both dim layers inside the shell's overlay.</summary>
        internal static string Css(bool windowIsLight) =>
            $"overlay.{ShellClass} > box > fixed > box, overlay.{ShellClass} > box > widget > box "
            + $"{{ background-color: {Rgba(windowIsLight)}; background-image: none; }}";

        /// <summary>Tags the shell, and installs the provider once for the display (priority 801);
        /// it reloads whenever the app theme changes.</summary>
        internal static void Install(global::Gtk.Widget shell)
        {
            // Every shell gets the class, even if the provider already exists or the install
            // fails.
            shell.AddCssClass(ShellClass);
            // Only one provider and one Changed handler are ever registered, no matter how many
            // shells are installed.
            if (_provider is not null)
            {
                return;
            }

            try
            {
                // With no default display, nothing is registered and _provider stays null, so a
                // later Install tries again.
                var display = Gdk.Display.GetDefault();
                if (display is null)
                {
                    return;
                }

                var provider = global::Gtk.CssProvider.New();
                Load(provider);
                // Priority 801 is above the theme sheets (599 and 600), so the dim colour wins
                // over any background they set on these nodes.
                global::Gtk.StyleContext.AddProviderForDisplay(display, provider, 801u);
                _provider = provider;

                // Recolour on the in-app theme toggle too, not only at install.
                GalvorixTheme.Changed += () => { if (_provider is not null) Load(_provider); };
            }
            catch (Exception ex)
            {
                // Install's failures are only logged; the shell keeps its class, and the dim falls
                // back to whatever other sheets paint.
                GALVORIX.Services.DiagnosticLogBuffer.Shared.Warn(
                    "onboarding",
                    "Installing the light coach-mark dim failed",
                    ex);
            }
        }

        // Black in both appearances, at an appearance-gated opacity.
        private static void Load(global::Gtk.CssProvider provider)
        {
            // This reads the current mode each time it is called, so the same provider is reloaded
            // in place on every theme change.
            var css = Css(GalvorixTheme.IsLight);
            // Unlike GalvorixTheme.Load, this does not catch errors, so an exception thrown during a
            // theme change reaches the code that raised Changed.
            provider.LoadFromData(css, System.Text.Encoding.UTF8.GetByteCount(css));
        }
    }
}
