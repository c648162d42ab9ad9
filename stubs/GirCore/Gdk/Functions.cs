// Stands in for the GirCore GTK 4 binding: Gdk.Functions (keyval helpers).
using System.Runtime.InteropServices;
using GirCore;

namespace Gdk;

public static class Functions
{
    public static uint KeyvalToLower(uint keyval) => gdk_keyval_to_lower(keyval);

    public static uint KeyvalToUnicode(uint keyval) => gdk_keyval_to_unicode(keyval);

    [DllImport(Lib.Gtk)] private static extern uint gdk_keyval_to_lower(uint keyval);
    [DllImport(Lib.Gtk)] private static extern uint gdk_keyval_to_unicode(uint keyval);
}
