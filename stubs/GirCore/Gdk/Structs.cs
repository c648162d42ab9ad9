// Stands in for the GirCore GTK 4 binding: Gdk.Rectangle and Gdk.RGBA (managed copies of the C structs).
using System.Runtime.InteropServices;
using GirCore;

namespace Gdk;

public class Rectangle
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Native
    {
        public int X, Y, Width, Height;
    }

    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }

    internal Native ToNative() => new() { X = X, Y = Y, Width = Width, Height = Height };

    internal static Rectangle FromNative(Native n) => new() { X = n.X, Y = n.Y, Width = n.Width, Height = n.Height };
}

public class RGBA
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Native
    {
        public float Red, Green, Blue, Alpha;
    }

    public float Red { get; set; }
    public float Green { get; set; }
    public float Blue { get; set; }
    public float Alpha { get; set; } = 1f;

    /// <summary>gdk_rgba_parse: "#rrggbb", "rgb(...)", colour names...</summary>
    public bool Parse(string spec)
    {
        if (!gdk_rgba_parse(out Native n, spec))
            return false;
        (Red, Green, Blue, Alpha) = (n.Red, n.Green, n.Blue, n.Alpha);
        return true;
    }

    internal Native ToNative() => new() { Red = Red, Green = Green, Blue = Blue, Alpha = Alpha };

    internal static RGBA FromNative(Native n) => new() { Red = n.Red, Green = n.Green, Blue = n.Blue, Alpha = n.Alpha };

    [DllImport(Lib.Gtk)] private static extern bool gdk_rgba_parse(out Native rgba, string spec);
}
