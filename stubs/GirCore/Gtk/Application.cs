// Stands in for the GirCore GTK 4 binding: Gtk.Application.
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_application_get_type")]
public class Application : Gio.Application
{
    protected internal Application(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    public static Application New(string? applicationId, Gio.ApplicationFlags flags) =>
        new(gtk_application_new(applicationId, flags), true);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_application_new(string? applicationId, Gio.ApplicationFlags flags);
}
