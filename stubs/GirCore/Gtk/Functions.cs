// Stands in for the GirCore GTK 4 binding: Gtk.Functions (version queries).
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

public static class Functions
{

    public static uint GetMinorVersion() => gtk_get_minor_version();

    [DllImport(Lib.Gtk)] private static extern uint gtk_get_minor_version();
}
