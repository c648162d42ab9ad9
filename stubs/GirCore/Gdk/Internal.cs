// Stands in for the GirCore GTK 4 binding: Gdk.Internal (raw calls and wrappers of unknown Gdk objects).
using System.Runtime.InteropServices;
using GirCore;

namespace Gdk.Internal;

public static class Clipboard
{
    /// <summary>Raw gdk_clipboard_read_texture_async(clipboard, cancellable, callback, user_data).</summary>
    public static void ReadTextureAsync(IntPtr clipboard, IntPtr cancellable, IntPtr callback, IntPtr userData) =>
        gdk_clipboard_read_texture_async(clipboard, cancellable, callback, userData);

    [DllImport(Lib.Gtk)] private static extern void gdk_clipboard_read_texture_async(IntPtr clipboard, IntPtr cancellable, IntPtr callback, IntPtr userData);
}

internal class PaintableObject : GObject.Object, Paintable
{
    protected internal PaintableObject(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }
}
