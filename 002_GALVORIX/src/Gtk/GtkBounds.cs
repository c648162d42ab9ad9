using System;
using System.Runtime.InteropServices;
using Galvorix.Core.Geometry;
using Gtk;

namespace GALVORIX.Gtk;

/// <summary>Thin shim over GTK4's <c>gtk_widget_compute_bounds</c>, with a
/// <c>translate_coordinates</c> fallback when the native call is unavailable.</summary>
internal static class GtkBounds
{
    [StructLayout(LayoutKind.Sequential)]
    private struct GrapheneRect
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
    }

    [DllImport("libgtk-4.so.1", EntryPoint = "gtk_widget_compute_bounds")]
    private static extern int gtk_widget_compute_bounds(nint widget, nint target, out GrapheneRect bounds);

    /// <summary>
    /// Once the native call fails to load, it is not tried again for the rest of the process; every
    /// later call uses the fallback.
    /// </summary>
    private static bool _unavailable;

    /// <summary>
    /// The widget's bounding box in <paramref name="target"/>'s coordinate space, or
    /// <see cref="RectD.Null"/> if the widget isn't mapped or the two aren't related.
    /// </summary>
    public static RectD BorderBox(Widget widget, Widget target)
    {
        if (!widget.GetMapped())
            return RectD.Null;
        if (!_unavailable)
        {
            try
            {
                // A zero result means the bounds could not be computed (for example, the widgets
                // share no common ancestor), which maps to RectD.Null rather than to the fallback.
                if (gtk_widget_compute_bounds(widget.Handle.DangerousGetHandle(), target.Handle.DangerousGetHandle(), out var bounds) != 0)
                    return new RectD(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                return RectD.Null;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                _unavailable = true; // fall through to the translate_coordinates fallback
            }
        }
        // The fallback takes the widget's origin plus its allocated width and height, so any
        // transform applied to the widget is not reflected in the size.
        if (!widget.TranslateCoordinates(target, 0, 0, out var x, out var y))
            return RectD.Null;
        return new RectD(x, y, widget.GetWidth(), widget.GetHeight());
    }
}
