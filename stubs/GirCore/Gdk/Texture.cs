// Stands in for the GirCore GTK 4 binding: Gdk.Texture.
using System.Runtime.InteropServices;
using GirCore;

namespace Gdk;

[GType("gdk_texture_get_type")]
public class Texture : GObject.Object, Paintable
{
    protected internal Texture(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    public static GObject.Type GetGType() => gdk_texture_get_type();

    /// <summary>gdk_texture_new_from_bytes (PNG, JPEG, TIFF); throws GLib.GException when the data
    /// cannot be loaded.</summary>
    public static Texture NewFromBytes(GLib.Bytes bytes)
    {
        IntPtr ptr = gdk_texture_new_from_bytes(bytes.Ptr, out IntPtr error);
        GObjectNative.ThrowOnError(error);
        return Wrap<Texture>(ptr, owned: true)!;
    }

    public GLib.Bytes SaveToPngBytes() => new(gdk_texture_save_to_png_bytes(Handle.DangerousGetHandle()));

    [DllImport(Lib.Gtk)] private static extern nuint gdk_texture_get_type();
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_texture_new_from_bytes(IntPtr bytes, out IntPtr error);
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_texture_save_to_png_bytes(IntPtr texture);
}
