// Stands in for the GirCore GTK 4 binding: Pango (Layout and the enums the UI sets).
using System.Runtime.InteropServices;
using GirCore;

namespace Pango;

public enum EllipsizeMode
{
    None = 0,
    Start = 1,
    Middle = 2,
    End = 3,
}

public enum WrapMode
{
    Word = 0,
    Char = 1,
    WordChar = 2,
}

[GType("pango_layout_get_type")]
public class Layout : GObject.Object
{
    protected internal Layout(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    public void GetPixelSize(out int width, out int height) =>
        pango_layout_get_pixel_size(Handle.DangerousGetHandle(), out width, out height);

    [DllImport(Lib.Pango)] private static extern void pango_layout_get_pixel_size(IntPtr layout, out int width, out int height);
}
