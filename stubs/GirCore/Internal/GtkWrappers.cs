// Stands in for the GirCore GTK 4 binding: wrappers for GTK objects whose own class has no C# type.
namespace GirCore;

internal class RootWidget : Gtk.Widget, Gtk.Root
{
    protected internal RootWidget(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }
}
