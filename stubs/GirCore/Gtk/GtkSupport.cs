// Stands in for the GirCore GTK 4 binding: small helpers shared by the Gtk widget and controller
// classes (C strings).
using System.Runtime.InteropServices;

namespace GirCore;

internal static class GtkStr
{
    /// <summary>Reads a C string GTK keeps (transfer none).</summary>
    public static string? Str(IntPtr p) => p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);

    /// <summary>Reads and frees a newly allocated C string (transfer full).</summary>
    public static string? TakeStr(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        var s = Marshal.PtrToStringUTF8(p);
        g_free(p);
        return s;
    }

    [DllImport(Lib.GLib)] private static extern void g_free(IntPtr p);
}
