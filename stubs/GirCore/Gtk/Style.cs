// Stands in for the GirCore GTK 4 binding: styling and settings (StyleProvider, CssProvider,
// StyleContext, Settings) and Gtk.Tooltip.
using System.Runtime.InteropServices;
using System.Text;
using GirCore;

namespace Gtk;

/// <summary>GtkStyleProvider.</summary>
[GType("gtk_style_provider_get_type")]
public interface StyleProvider
{
}

[GType("gtk_css_provider_get_type")]
public class CssProvider : GObject.Object, StyleProvider
{
    protected internal CssProvider(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static CssProvider New() => new(gtk_css_provider_new(), true);

    /// <summary>gtk_css_provider_load_from_data (GTK 4.8: data and its length in bytes, -1 = NUL-terminated).</summary>
    public void LoadFromData(string data, long length)
    {
        var bytes = Encoding.UTF8.GetBytes(data + "\0");
        // This stub replaces a negative length, or one larger than the UTF-8 byte count, with that
        // byte count; for "a{}" the bytes are 4 with the NUL, so the length becomes 3. GirCore's
        // LoadFromData passes the length to GTK unchanged.
        if (length < 0 || length > bytes.Length - 1) length = bytes.Length - 1;
        gtk_css_provider_load_from_data(Handle.DangerousGetHandle(), bytes, (nint)length);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_css_provider_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_css_provider_load_from_data(IntPtr p, byte[] data, nint length);
}

[GType("gtk_style_context_get_type")]
public class StyleContext : GObject.Object
{
    protected internal StyleContext(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static void AddProviderForDisplay(Gdk.Display display, StyleProvider provider, uint priority)
        => gtk_style_context_add_provider_for_display(PtrOf(display), PtrOf(provider), priority);

    public void AddProvider(StyleProvider provider, uint priority)
        => gtk_style_context_add_provider(Handle.DangerousGetHandle(), PtrOf(provider), priority);

    [DllImport(Lib.Gtk)] private static extern void gtk_style_context_add_provider_for_display(IntPtr d, IntPtr p, uint priority);
    [DllImport(Lib.Gtk)] private static extern void gtk_style_context_add_provider(IntPtr c, IntPtr p, uint priority);
}

[GType("gtk_settings_get_type")]
public class Settings : GObject.Object
{
    protected internal Settings(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Settings? GetDefault() => Wrap<Settings>(gtk_settings_get_default());

    /// <summary>
    /// This stub can only read this setting, while GirCore's Settings also lets it be set.
    /// </summary>
    public int GtkDndDragThreshold => GetProperty<int>("gtk-dnd-drag-threshold");

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_settings_get_default();
}

[GType("gtk_tooltip_get_type")]
public class Tooltip : GObject.Object
{
    protected internal Tooltip(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public void SetText(string? text) => gtk_tooltip_set_text(Handle.DangerousGetHandle(), text);

    public void SetTipArea(Gdk.Rectangle rect)
    {
        var raw = rect.ToNative();
        gtk_tooltip_set_tip_area(Handle.DangerousGetHandle(), ref raw);
    }

    [DllImport(Lib.Gtk)] private static extern void gtk_tooltip_set_text(IntPtr t, string? text);
    [DllImport(Lib.Gtk)] private static extern void gtk_tooltip_set_tip_area(IntPtr t, ref Gdk.Rectangle.Native rect);
}
