// Stands in for the GirCore GTK 4 binding: Cairo (Context, Surface, ImageSurface, Format) for printing.
using System.Runtime.InteropServices;
using GirCore;

namespace Cairo;

public enum Format
{
    Invalid = -1,
    Argb32 = 0,
    Rgb24 = 1,
    A8 = 2,
    A1 = 3,
    Rgb16565 = 4,
    Rgb30 = 5,
}

/// <summary>A cairo_t*. Holds its own reference (cairo_reference), dropped on Dispose.</summary>
public class Context : IDisposable
{
    private IntPtr _cr;

    internal Context(IntPtr cr, bool owned) => _cr = owned ? cr : cairo_reference(cr);

    ~Context() => Release();

    internal IntPtr Ptr => _cr;

    public void Save() => cairo_save(_cr);
    public void Restore() => cairo_restore(_cr);
    public void Translate(double tx, double ty) => cairo_translate(_cr, tx, ty);
    public void Scale(double sx, double sy) => cairo_scale(_cr, sx, sy);
    public void SetSourceSurface(Surface surface, double x, double y) => cairo_set_source_surface(_cr, surface.Ptr, x, y);
    public void Paint() => cairo_paint(_cr);

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    private void Release()
    {
        IntPtr cr = Interlocked.Exchange(ref _cr, IntPtr.Zero);
        if (cr != IntPtr.Zero)
            cairo_destroy(cr);
    }

    [DllImport(Lib.Cairo)] private static extern IntPtr cairo_reference(IntPtr cr);
    [DllImport(Lib.Cairo)] private static extern void cairo_destroy(IntPtr cr);
    [DllImport(Lib.Cairo)] private static extern void cairo_save(IntPtr cr);
    [DllImport(Lib.Cairo)] private static extern void cairo_restore(IntPtr cr);
    [DllImport(Lib.Cairo)] private static extern void cairo_translate(IntPtr cr, double tx, double ty);
    [DllImport(Lib.Cairo)] private static extern void cairo_scale(IntPtr cr, double sx, double sy);
    [DllImport(Lib.Cairo)] private static extern void cairo_set_source_surface(IntPtr cr, IntPtr surface, double x, double y);
    [DllImport(Lib.Cairo)] private static extern void cairo_paint(IntPtr cr);
}

/// <summary>A cairo_surface_t* (destroyed on Dispose).</summary>
public class Surface : IDisposable
{
    private IntPtr _ptr;

    internal Surface(IntPtr ptr) => _ptr = ptr;

    ~Surface() => Release();

    internal IntPtr Ptr => _ptr;

    public void Flush() => cairo_surface_flush(_ptr);

    public void MarkDirty() => cairo_surface_mark_dirty(_ptr);

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    private void Release()
    {
        IntPtr p = Interlocked.Exchange(ref _ptr, IntPtr.Zero);
        if (p != IntPtr.Zero)
            cairo_surface_destroy(p);
    }

    [DllImport(Lib.Cairo)] private static extern void cairo_surface_destroy(IntPtr surface);
    [DllImport(Lib.Cairo)] private static extern void cairo_surface_flush(IntPtr surface);
    [DllImport(Lib.Cairo)] private static extern void cairo_surface_mark_dirty(IntPtr surface);
}

public class ImageSurface : Surface
{
    public ImageSurface(Format format, int width, int height)
        : base(cairo_image_surface_create(format, width, height))
    {
    }

    public int Width => cairo_image_surface_get_width(Ptr);
    public int Height => cairo_image_surface_get_height(Ptr);
    public int Stride => cairo_image_surface_get_stride(Ptr);

    /// <summary>The pixel buffer (Stride * Height bytes); call MarkDirty after writing.</summary>
    public unsafe Span<byte> GetData()
    {
        IntPtr data = cairo_image_surface_get_data(Ptr);
        return data == IntPtr.Zero ? Span<byte>.Empty : new Span<byte>((void*)data, Stride * Height);
    }

    [DllImport(Lib.Cairo)] private static extern IntPtr cairo_image_surface_create(Format format, int width, int height);
    [DllImport(Lib.Cairo)] private static extern IntPtr cairo_image_surface_get_data(IntPtr surface);
    [DllImport(Lib.Cairo)] private static extern int cairo_image_surface_get_width(IntPtr surface);
    [DllImport(Lib.Cairo)] private static extern int cairo_image_surface_get_height(IntPtr surface);
    [DllImport(Lib.Cairo)] private static extern int cairo_image_surface_get_stride(IntPtr surface);
}
