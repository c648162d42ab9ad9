// Stands in for the GirCore GTK 4 binding: Gdk.Display, Monitor, Surface, FrameClock, ContentProvider, Paintable.
using System.Runtime.InteropServices;
using GirCore;

namespace Gdk;

/// <summary>
/// This interface is empty in the stub, whereas the real Paintable declares snapshot and
/// intrinsic-size members.
/// </summary>
[GType("gdk_paintable_get_type", Impl = typeof(Internal.PaintableObject))]
public interface Paintable
{
}

[GType("gdk_display_get_type")]
public class Display : GObject.Object
{
    protected internal Display(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    public static Display? GetDefault() => Wrap<Display>(gdk_display_get_default());

    public Clipboard? GetClipboard() => Wrap<Clipboard>(gdk_display_get_clipboard(Handle.DangerousGetHandle()));

    public void Beep() => gdk_display_beep(Handle.DangerousGetHandle());

    public Monitor? GetMonitorAtSurface(Surface surface) =>
        Wrap<Monitor>(gdk_display_get_monitor_at_surface(Handle.DangerousGetHandle(), PtrOf(surface)));

    public Gio.ListModel GetMonitors() => Wrap<Gio.ListModel>(gdk_display_get_monitors(Handle.DangerousGetHandle()))!;

    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_display_get_default();
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_display_get_clipboard(IntPtr display);
    [DllImport(Lib.Gtk)] private static extern void gdk_display_beep(IntPtr display);
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_display_get_monitor_at_surface(IntPtr display, IntPtr surface);
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_display_get_monitors(IntPtr display);
}

[GType("gdk_monitor_get_type")]
public class Monitor : GObject.Object
{
    protected internal Monitor(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    public Rectangle Geometry
    {
        get
        {
            gdk_monitor_get_geometry(Handle.DangerousGetHandle(), out Rectangle.Native r);
            return Rectangle.FromNative(r);
        }
    }

    [DllImport(Lib.Gtk)] private static extern void gdk_monitor_get_geometry(IntPtr monitor, out Rectangle.Native geometry);
}

/// <summary>
/// Surface, FrameClock and ContentProvider carry only a constructor here, unlike the real classes,
/// which have methods, properties and signals.
/// </summary>
[GType("gdk_surface_get_type")]
public class Surface : GObject.Object
{
    protected internal Surface(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }
}

[GType("gdk_frame_clock_get_type")]
public class FrameClock : GObject.Object
{
    protected internal FrameClock(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }
}

[GType("gdk_content_provider_get_type")]
public class ContentProvider : GObject.Object
{
    protected internal ContentProvider(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }
}
