// Stands in for the maker GTK library's SkiaCanvas: a GTK drawing widget (a GtkDrawingArea) whose
// frames are drawn by RenderFrame through SkiaSharp at device pixels into a cairo image surface that
// GTK composites; QueueRender asks GTK for the next frame.
using System.Runtime.InteropServices;
using SkiaSharp;

namespace BravelyAccountGtk;

public sealed unsafe class SkiaCanvas : Gtk.Widget
{
    private IntPtr _surface;          // cairo_surface_t*, reused while the pixel size holds
    private int _surfaceWidth;
    private int _surfaceHeight;

    public SkiaCanvas() : base(new GObject.Type(gtk_drawing_area_get_type()))
    {
        var weak = GCHandle.Alloc(this, GCHandleType.Weak);
        gtk_drawing_area_set_draw_func(Handle.DangerousGetHandle(), &Draw, GCHandle.ToIntPtr(weak), &FreeHandle);
        // Fills the space it is given unless the caller says otherwise (callers that want a fixed
        // size set Hexpand/Vexpand to false).
        Hexpand = true;
        Vexpand = true;
        OnUnrealize += (_, _) => ReleaseSurface();
    }

    /// <summary>Draws one frame: the canvas, and its width and height in device pixels. Null draws nothing.</summary>
    public Action<SKCanvas, int, int>? RenderFrame { get; set; }

    /// <summary>Asks for a new frame.</summary>
    public void QueueRender() => QueueDraw();

    [UnmanagedCallersOnly]
    private static void Draw(IntPtr area, IntPtr cr, int width, int height, IntPtr data)
    {
        try
        {
            if (GCHandle.FromIntPtr(data).Target is SkiaCanvas canvas) canvas.DrawFrame(cr, width, height);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"SkiaCanvas: drawing a frame failed: {ex}");
        }
    }

    [UnmanagedCallersOnly]
    private static void FreeHandle(IntPtr data) => GCHandle.FromIntPtr(data).Free();

    private void DrawFrame(IntPtr cr, int width, int height)
    {
        var render = RenderFrame;
        if (render is null || width <= 0 || height <= 0) return;

        int scale = Math.Max(1, GetScaleFactor());
        int pw = width * scale, ph = height * scale;
        if (_surface == IntPtr.Zero || _surfaceWidth != pw || _surfaceHeight != ph)
        {
            ReleaseSurface();
            _surface = cairo_image_surface_create(CairoFormatArgb32, pw, ph);
            if (cairo_surface_status(_surface) != 0)
            {
                ReleaseSurface();
                return;
            }
            _surfaceWidth = pw;
            _surfaceHeight = ph;
        }

        cairo_surface_flush(_surface);
        IntPtr pixels = cairo_image_surface_get_data(_surface);
        int stride = cairo_image_surface_get_stride(_surface);
        // cairo's ARGB32 is premultiplied, native-endian: BGRA in memory on little-endian machines.
        var info = new SKImageInfo(pw, ph, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var skSurface = SKSurface.Create(info, pixels, stride))
        {
            if (skSurface is null) return;
            var canvas = skSurface.Canvas;
            canvas.Clear(SKColors.Transparent);
            render(canvas, pw, ph);
            canvas.Flush();
        }
        cairo_surface_mark_dirty(_surface);

        cairo_save(cr);
        if (scale != 1) cairo_scale(cr, 1.0 / scale, 1.0 / scale);
        cairo_set_source_surface(cr, _surface, 0, 0);
        cairo_paint(cr);
        cairo_restore(cr);
    }

    private void ReleaseSurface()
    {
        if (_surface != IntPtr.Zero) cairo_surface_destroy(_surface);
        _surface = IntPtr.Zero;
        _surfaceWidth = _surfaceHeight = 0;
    }

    ~SkiaCanvas()
    {
        // The surface is only touched on the main loop while the widget lives; here nobody else can.
        if (_surface != IntPtr.Zero) cairo_surface_destroy(_surface);
    }

    private const int CairoFormatArgb32 = 0;

    [DllImport("libgtk-4.so.1")] private static extern nuint gtk_drawing_area_get_type();
    [DllImport("libgtk-4.so.1")]
    private static extern void gtk_drawing_area_set_draw_func(IntPtr area,
        delegate* unmanaged<IntPtr, IntPtr, int, int, IntPtr, void> draw, IntPtr data, delegate* unmanaged<IntPtr, void> destroy);

    [DllImport("libcairo.so.2")] private static extern IntPtr cairo_image_surface_create(int format, int width, int height);
    [DllImport("libcairo.so.2")] private static extern int cairo_surface_status(IntPtr surface);
    [DllImport("libcairo.so.2")] private static extern IntPtr cairo_image_surface_get_data(IntPtr surface);
    [DllImport("libcairo.so.2")] private static extern int cairo_image_surface_get_stride(IntPtr surface);
    [DllImport("libcairo.so.2")] private static extern void cairo_surface_flush(IntPtr surface);
    [DllImport("libcairo.so.2")] private static extern void cairo_surface_mark_dirty(IntPtr surface);
    [DllImport("libcairo.so.2")] private static extern void cairo_surface_destroy(IntPtr surface);
    [DllImport("libcairo.so.2")] private static extern void cairo_save(IntPtr cr);
    [DllImport("libcairo.so.2")] private static extern void cairo_restore(IntPtr cr);
    [DllImport("libcairo.so.2")] private static extern void cairo_scale(IntPtr cr, double sx, double sy);
    [DllImport("libcairo.so.2")] private static extern void cairo_set_source_surface(IntPtr cr, IntPtr surface, double x, double y);
    [DllImport("libcairo.so.2")] private static extern void cairo_paint(IntPtr cr);
}
