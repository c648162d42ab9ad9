// Stands in for the GirCore GTK 4 binding: Gtk.ColorButton (GtkColorChooser, present in 4.8) and
// Gtk.ColorDialog / Gtk.ColorDialogButton (GTK 4.10 API, resolved at run time: on GTK 4.8 their
// functions are missing and calling them throws PlatformNotSupportedException; the program only
// reaches them when gtk_get_minor_version() >= 10).
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_color_button_get_type")]
public class ColorButton : Widget
{
    protected internal ColorButton(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static ColorButton New() => new(gtk_color_button_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void SetTitle(string title) => gtk_color_button_set_title(Ptr, title);
    public void SetUseAlpha(bool useAlpha) => gtk_color_chooser_set_use_alpha(Ptr, useAlpha);

    public void SetRgba(Gdk.RGBA color)
    {
        var raw = color.ToNative();
        gtk_color_chooser_set_rgba(Ptr, ref raw);
    }

    public Gdk.RGBA Rgba
    {
        get
        {
            gtk_color_chooser_get_rgba(Ptr, out var raw);
            return Gdk.RGBA.FromNative(raw);
        }
    }

    public event GObject.SignalHandler<ColorButton>? OnColorSet
    {
        add => AddSignal("color-set", value);
        remove => RemoveSignal("color-set", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_color_button_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_color_button_set_title(IntPtr b, string title);
    [DllImport(Lib.Gtk)] private static extern void gtk_color_chooser_set_use_alpha(IntPtr c, bool a);
    [DllImport(Lib.Gtk)] private static extern void gtk_color_chooser_set_rgba(IntPtr c, ref Gdk.RGBA.Native color);
    [DllImport(Lib.Gtk)] private static extern void gtk_color_chooser_get_rgba(IntPtr c, out Gdk.RGBA.Native color);
}

/// <summary>Looks up GTK functions newer than the installed library.</summary>
internal static class LateGtk
{
    private static IntPtr _lib;

    /// <summary>
    /// Loads the GTK library on first use and keeps the handle in _lib for every later lookup. A
    /// function the installed GTK lacks throws PlatformNotSupportedException here. A DllImport of
    /// an absent function would instead throw EntryPointNotFoundException when called.
    /// </summary>
    public static IntPtr Fn(string name)
    {
        if (_lib == IntPtr.Zero)
            _lib = NativeLibrary.Load(Lib.Gtk);
        return NativeLibrary.TryGetExport(_lib, name, out var fn)
            ? fn
            : throw new PlatformNotSupportedException($"{name} needs a newer GTK than the installed one");
    }
}

[GType("gtk_color_dialog_get_type")]
public class ColorDialog : GObject.Object
{
    protected internal ColorDialog(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static unsafe ColorDialog New()
        => new(((delegate* unmanaged<IntPtr>)LateGtk.Fn("gtk_color_dialog_new"))(), true);

    public unsafe void SetTitle(string title)
    {
        var fn = (delegate* unmanaged<IntPtr, IntPtr, void>)LateGtk.Fn("gtk_color_dialog_set_title");
        var s = Marshal.StringToCoTaskMemUTF8(title);
        try { fn(Handle.DangerousGetHandle(), s); }
        finally { Marshal.FreeCoTaskMem(s); }
    }

    public unsafe void SetWithAlpha(bool withAlpha)
        => ((delegate* unmanaged<IntPtr, int, void>)LateGtk.Fn("gtk_color_dialog_set_with_alpha"))(Handle.DangerousGetHandle(), withAlpha ? 1 : 0);
}

[GType("gtk_color_dialog_button_get_type")]
public class ColorDialogButton : Widget
{
    protected internal ColorDialogButton(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static unsafe ColorDialogButton New(ColorDialog? dialog)
    {
        var p = PtrOf(dialog);
        // gtk_color_dialog_button_new takes ownership of the dialog (transfer full).
        if (p != IntPtr.Zero) g_object_ref(p);
        return new(((delegate* unmanaged<IntPtr, IntPtr>)LateGtk.Fn("gtk_color_dialog_button_new"))(p), false);
    }

    public unsafe Gdk.RGBA GetRgba()
    {
        var p = ((delegate* unmanaged<IntPtr, Gdk.RGBA.Native*>)LateGtk.Fn("gtk_color_dialog_button_get_rgba"))(Handle.DangerousGetHandle());
        return Gdk.RGBA.FromNative(*p);
    }

    public unsafe void SetRgba(Gdk.RGBA color)
    {
        var raw = color.ToNative();
        ((delegate* unmanaged<IntPtr, Gdk.RGBA.Native*, void>)LateGtk.Fn("gtk_color_dialog_button_set_rgba"))(Handle.DangerousGetHandle(), &raw);
    }

    [DllImport(Lib.GObject)] private static extern IntPtr g_object_ref(IntPtr o);
}
