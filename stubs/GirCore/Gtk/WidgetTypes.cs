// Stands in for the GirCore GTK 4 binding: small Gtk types the Widget/Window/Box base classes need
// (Align, Orientation, PickFlags, Root, TickCallback).
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

public enum Align
{
    Fill = 0,
    Start = 1,
    End = 2,
    Center = 3,
    Baseline = 4,
}

public enum Orientation
{
    Horizontal = 0,
    Vertical = 1,
}

[Flags]
public enum PickFlags
{
    Default = 0,
    Insensitive = 1,
    NonTargetable = 2,
}

/// <summary>gtk_widget_add_tick_callback's callback: return true to keep it.</summary>
public delegate bool TickCallback(Widget widget, Gdk.FrameClock frameClock);

/// <summary>GtkRoot, implemented by toplevel widgets (windows).</summary>
[GType("gtk_root_get_type", Impl = typeof(GirCore.RootWidget))]
public interface Root
{
    Widget? GetFocus() => GObject.Object.Wrap<Widget>(gtk_root_get_focus(((GObject.Object)this).Handle.DangerousGetHandle()));

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_root_get_focus(IntPtr root);
}
