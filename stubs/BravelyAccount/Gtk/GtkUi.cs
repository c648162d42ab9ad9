// Stands in for the maker GTK library's GtkUi helpers: box/label/switch/link factories, inline CSS,
// the commerce stylesheet built from an OfferTheme, the dark/light scheme and embedded textures.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BravelyAccount.Offer;
using Gtk;

namespace BravelyAccountGtk;

public static class GtkUi
{
    /// <summary>The construct arguments a Gtk.Box subclass passes to its base (none).</summary>
    public static readonly GObject.ConstructArgument[] NoArgs = Array.Empty<GObject.ConstructArgument>();

    // Switches whose handler must not run while SetSwitchValue writes them.
    private static readonly ConditionalWeakTable<Switch, StrongBox<bool>> Muted = new();

    /// <summary>Applies orientation and spacing to a Box subclass built with <see cref="NoArgs"/>.</summary>
    public static void ConfigureBox(Box self, Orientation orientation, int spacing)
    {
        ArgumentNullException.ThrowIfNull(self);
        self.SetOrientation(orientation);
        self.SetSpacing(spacing);
    }

    public static Box Box(Orientation orientation, int spacing = 0) => global::Gtk.Box.New(orientation, spacing);

    /// <summary>A start-aligned label; <paramref name="wrap"/> lets it wrap.</summary>
    public static Label LeadLabel(string text, bool wrap)
    {
        var label = Label.New(text);
        label.Halign = Align.Start;
        label.Xalign = 0;
        label.Wrap = wrap;
        return label;
    }

    public static Widget SwitchRow(string label, bool initial, Action<bool> onToggle)
        => SwitchRow(label, initial, onToggle, out _);

    /// <summary>A full-width row: the label at the start, a switch at the end calling <paramref name="onToggle"/>.</summary>
    public static Widget SwitchRow(string label, bool initial, Action<bool> onToggle, out Switch toggle)
    {
        var row = Box(Orientation.Horizontal, 12);
        row.AddCssClass("switch-row");
        var text = LeadLabel(label, wrap: true);
        text.Hexpand = true;
        row.Append(text);

        var sw = Switch.New();
        sw.Active = initial;
        sw.Valign = Align.Center;
        var muted = Muted.GetValue(sw, _ => new StrongBox<bool>());
        sw.OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() != "active" || muted.Value) return;
            onToggle?.Invoke(sw.Active);
        };
        row.Append(sw);
        toggle = sw;
        return row;
    }

    /// <summary>Sets a switch without running its row's handler.</summary>
    public static void SetSwitchValue(Switch? toggle, bool value)
    {
        if (toggle is null || toggle.Active == value) return;
        var muted = Muted.GetValue(toggle, _ => new StrongBox<bool>());
        muted.Value = true;
        try { toggle.Active = value; }
        finally { muted.Value = false; }
    }

    /// <summary>A flat, link-styled button.</summary>
    public static Button LinkRow(string label, Action onClick)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.AddCssClass("link-row");
        button.OnClicked += (_, _) => onClick?.Invoke();
        return button;
    }

    /// <summary>Adds a stylesheet to one widget (its own style context) at <paramref name="priority"/>.</summary>
    public static void AddInlineCss(Widget widget, string css, int priority = 800)
    {
        ArgumentNullException.ThrowIfNull(widget);
        var provider = CssProvider.New();
        provider.LoadFromData(css ?? string.Empty, -1);
        var context = gtk_widget_get_style_context(widget.Handle.DangerousGetHandle());
        gtk_style_context_add_provider(context, provider.Handle.DangerousGetHandle(), (uint)Math.Max(0, priority));
        // The style context holds its own reference to the provider.
    }

    /// <summary>Loads an embedded image resource as a texture; null when missing or unreadable.</summary>
    public static Gdk.Texture? LoadEmbeddedTexture(Assembly assembly, string resourceName)
    {
        try
        {
            using var stream = assembly?.GetManifestResourceStream(resourceName);
            if (stream is null) return null;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            using var bytes = GLib.Bytes.New(memory.ToArray());
            return Gdk.Texture.NewFromBytes(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Asks GTK for the dark or the light variant of the theme.</summary>
    public static unsafe void ApplyWindowScheme(bool dark)
    {
        var settings = gtk_settings_get_default();
        if (settings == IntPtr.Zero) return;
        GValue value = default;
        g_value_init(&value, GTypeBoolean);
        g_value_set_boolean(&value, dark ? 1 : 0);
        g_object_set_property(settings, "gtk-application-prefer-dark-theme", &value);
        g_value_unset(&value);
    }

    /// <summary>The stylesheet of the ready-made commerce and onboarding screens, in the theme's colours.</summary>
    public static string BuildAppCss(OfferTheme theme, bool isLight)
    {
        ArgumentNullException.ThrowIfNull(theme);
        string text = isLight ? "#1B1530" : "#F4F1FA";
        string muted = isLight ? "rgba(27, 21, 48, 0.66)" : "rgba(244, 241, 250, 0.66)";
        string card = isLight ? "#FFFFFF" : "#1D1730";
        string page = isLight ? "#F6F4FA" : "#0B0716";
        string stroke = theme.Stroke(OfferInkRole.Secondary, isLight);
        string ink = theme.Stroke(OfferInkRole.Primary, isLight);
        return FormattableString.Invariant($$"""
.account-surface { background-color: {{page}}; color: {{text}}; padding: 24px; }
.account-title { font-size: 26px; font-weight: 800; color: {{text}}; }
.account-subtitle { font-size: 15px; color: {{muted}}; }
.account-muted { color: {{muted}}; }
.account-error { color: #E5484D; }
.account-card { background-color: {{card}}; border: 1px solid {{stroke}}; border-radius: 14px; padding: 18px; }
.account-card.account-card-featured { border: 2px solid {{ink}}; }
.account-badge { background-color: {{theme.Accent}}; color: #0B0716; border-radius: 8px; padding: 2px 8px; font-size: 11px; font-weight: 700; }
.account-price { font-size: 15px; font-weight: 600; }
button.account-cta { background-image: linear-gradient(to right, {{theme.Accent}}, {{theme.AccentStrong}}); color: #0B0716; font-weight: 700; border-radius: 10px; padding: 8px 18px; }
button.account-cta label { color: #0B0716; }
button.account-secondary { border: 1px solid {{stroke}}; border-radius: 10px; padding: 6px 14px; }
button.account-link { background: none; border: none; box-shadow: none; color: {{ink}}; padding: 2px 6px; }
.account-chip { background-color: {{card}}; border: 1px solid {{ink}}; border-radius: 999px; padding: 2px 4px 2px 12px; }
.account-coach-card { background-color: {{card}}; color: {{text}}; border-radius: 14px; padding: 16px; border: 1px solid {{stroke}}; }
.account-scrim { background-color: rgba(0, 0, 0, 0.55); }
""");
    }

    private const nuint GTypeBoolean = 5 << 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct GValue
    {
        public nuint GType;
        public long Data0;
        public long Data1;
    }

    [DllImport("libgtk-4.so.1")] private static extern IntPtr gtk_widget_get_style_context(IntPtr widget);
    [DllImport("libgtk-4.so.1")] private static extern void gtk_style_context_add_provider(IntPtr context, IntPtr provider, uint priority);
    [DllImport("libgtk-4.so.1")] private static extern IntPtr gtk_settings_get_default();
    [DllImport("libgobject-2.0.so.0")] private static extern unsafe IntPtr g_value_init(GValue* value, nuint type);
    [DllImport("libgobject-2.0.so.0")] private static extern unsafe void g_value_set_boolean(GValue* value, int v);
    [DllImport("libgobject-2.0.so.0")] private static extern unsafe void g_value_unset(GValue* value);
    [DllImport("libgobject-2.0.so.0")] private static extern unsafe void g_object_set_property(IntPtr obj, string name, GValue* value);
}
