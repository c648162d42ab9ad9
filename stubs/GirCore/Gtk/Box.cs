// Stands in for the GirCore GTK 4 binding: Gtk.Box.
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_box_get_type")]
public class Box : Widget
{
    /// <summary>Creates a native GtkBox (g_object_new with the given construct properties, e.g. none).
    /// Program classes derive from Box through this constructor.</summary>
    public Box(params GObject.ConstructArgument[] constructArguments)
        : base(new GObject.Type(gtk_box_get_type()), constructArguments)
    {
    }

    protected internal Box(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public static Box New(Orientation orientation, int spacing) => new(gtk_box_new(orientation, spacing), false);

    public Orientation Orientation
    {
        get => gtk_orientable_get_orientation(Ptr);
        set => gtk_orientable_set_orientation(Ptr, value);
    }

    public bool Homogeneous { get => gtk_box_get_homogeneous(Ptr); set => gtk_box_set_homogeneous(Ptr, value); }

    public void SetOrientation(Orientation orientation) => gtk_orientable_set_orientation(Ptr, orientation);
    public void SetSpacing(int spacing) => gtk_box_set_spacing(Ptr, spacing);
    public void Append(Widget child) => gtk_box_append(Ptr, PtrOf(child));
    public void Remove(Widget child) => gtk_box_remove(Ptr, PtrOf(child));

    [DllImport(Lib.Gtk)] private static extern nuint gtk_box_get_type();
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_box_new(Orientation orientation, int spacing);
    [DllImport(Lib.Gtk)] private static extern Orientation gtk_orientable_get_orientation(IntPtr o);
    [DllImport(Lib.Gtk)] private static extern void gtk_orientable_set_orientation(IntPtr o, Orientation orientation);
    [DllImport(Lib.Gtk)] private static extern void gtk_box_set_spacing(IntPtr b, int spacing);
    [DllImport(Lib.Gtk)] private static extern bool gtk_box_get_homogeneous(IntPtr b);
    [DllImport(Lib.Gtk)] private static extern void gtk_box_set_homogeneous(IntPtr b, bool homogeneous);
    [DllImport(Lib.Gtk)] private static extern void gtk_box_append(IntPtr b, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern void gtk_box_remove(IntPtr b, IntPtr child);
}
