// Stands in for the GirCore GTK 4 binding: Gtk.Window and Gtk.ApplicationWindow.
using System.Runtime.InteropServices;
using GirCore;
using static GirCore.GObjectNative;

namespace Gtk;

[GType("gtk_window_get_type")]
public class Window : Widget, Root
{
    protected internal Window(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    protected Window(GObject.Type type, params GObject.ConstructArgument[] constructArguments)
        : base(type, constructArguments)
    {
    }

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public static Window New() => new(gtk_window_new(), false);

    public string? Title { get => Utf8(gtk_window_get_title(Ptr)); set => gtk_window_set_title(Ptr, value); }

    public Application? Application
    {
        get => Wrap<Application>(gtk_window_get_application(Ptr));
        set => gtk_window_set_application(Ptr, PtrOf(value));
    }

    public bool IsActive => gtk_window_is_active(Ptr);

    public void SetTitle(string? title) => gtk_window_set_title(Ptr, title);
    public void SetChild(Widget? child) => gtk_window_set_child(Ptr, PtrOf(child));
    public Widget? GetChild() => Wrap<Widget>(gtk_window_get_child(Ptr));
    public void SetDefaultSize(int width, int height) => gtk_window_set_default_size(Ptr, width, height);
    public void SetModal(bool modal) => gtk_window_set_modal(Ptr, modal);
    public void SetResizable(bool resizable) => gtk_window_set_resizable(Ptr, resizable);
    public void SetTransientFor(Window? parent) => gtk_window_set_transient_for(Ptr, PtrOf(parent));
    public void Present() => gtk_window_present(Ptr);
    public void Close() => gtk_window_close(Ptr);
    public Widget? GetFocus() => Wrap<Widget>(gtk_window_get_focus(Ptr));
    public Gdk.Surface? GetSurface() => Wrap<Gdk.Surface>(gtk_native_get_surface(Ptr));

    /// <summary>"close-request": return true to keep the window open.</summary>
    public event GObject.ReturningSignalHandler<Window, bool>? OnCloseRequest
    {
        add => AddSignal("close-request", value);
        remove => RemoveSignal("close-request", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_window_new();
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_window_get_title(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_window_set_title(IntPtr w, string? title);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_window_get_application(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_window_set_application(IntPtr w, IntPtr app);
    [DllImport(Lib.Gtk)] private static extern bool gtk_window_is_active(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_window_set_child(IntPtr w, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_window_get_child(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_window_set_default_size(IntPtr w, int width, int height);
    [DllImport(Lib.Gtk)] private static extern void gtk_window_set_modal(IntPtr w, bool modal);
    [DllImport(Lib.Gtk)] private static extern void gtk_window_set_resizable(IntPtr w, bool resizable);
    [DllImport(Lib.Gtk)] private static extern void gtk_window_set_transient_for(IntPtr w, IntPtr parent);
    [DllImport(Lib.Gtk)] private static extern void gtk_window_present(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_window_close(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_window_get_focus(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_native_get_surface(IntPtr native);
}

[GType("gtk_application_window_get_type")]
public class ApplicationWindow : Window
{
    /// <summary>Creates a native GtkApplicationWindow; set Application before presenting it.</summary>
    public ApplicationWindow() : base(new GObject.Type(gtk_application_window_get_type()))
    {
    }

    protected internal ApplicationWindow(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    public static ApplicationWindow New(Application application) =>
        new(gtk_application_window_new(PtrOf(application)), false);

    [DllImport(Lib.Gtk)] private static extern nuint gtk_application_window_get_type();
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_application_window_new(IntPtr app);
}
