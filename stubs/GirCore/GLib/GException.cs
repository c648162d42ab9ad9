// Stands in for the GirCore GTK 4 binding: a GError raised as an exception.
using System.Runtime.InteropServices;
using static GirCore.GObjectNative;

namespace GLib;

public class GException : Exception
{
    // GError { GQuark domain; gint code; gchar *message; }
    internal GException(IntPtr error) : base(ReadAndFree(error, out int code)) => Code = code;

    public int Code { get; }

    private static string ReadAndFree(IntPtr error, out int code)
    {
        code = Marshal.ReadInt32(error, 4);
        string message = Utf8(Marshal.ReadIntPtr(error, 8)) ?? "GLib error";
        g_error_free(error);
        return message;
    }
}
