// Stands in for the GirCore GTK 4 binding: display and value widgets (Image, Picture, ProgressBar,
// Spinner, DropDown, Range, Scale, Adjustment).
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_image_get_type")]
public class Image : Widget
{
    public Image() : this(gtk_image_new(), false) { }

    protected internal Image(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Image New() => new(gtk_image_new(), false);
    public static Image NewFromIconName(string? iconName) => new(gtk_image_new_from_icon_name(iconName), false);
    public static Image NewFromPaintable(Gdk.Paintable? paintable) => new(gtk_image_new_from_paintable(PtrOf(paintable)), false);

    public void SetFromPaintable(Gdk.Paintable? paintable) => gtk_image_set_from_paintable(Handle.DangerousGetHandle(), PtrOf(paintable));
    public void SetPixelSize(int pixelSize) => gtk_image_set_pixel_size(Handle.DangerousGetHandle(), pixelSize);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_image_new();
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_image_new_from_icon_name(string? name);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_image_new_from_paintable(IntPtr p);
    [DllImport(Lib.Gtk)] private static extern void gtk_image_set_from_paintable(IntPtr i, IntPtr p);
    [DllImport(Lib.Gtk)] private static extern void gtk_image_set_pixel_size(IntPtr i, int size);
}

[GType("gtk_picture_get_type")]
public class Picture : Widget
{
    protected internal Picture(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Picture New() => new(gtk_picture_new(), false);

    public void SetPaintable(Gdk.Paintable? paintable) => gtk_picture_set_paintable(Handle.DangerousGetHandle(), PtrOf(paintable));
    public void SetCanShrink(bool canShrink) => gtk_picture_set_can_shrink(Handle.DangerousGetHandle(), canShrink);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_picture_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_picture_set_paintable(IntPtr p, IntPtr paintable);
    [DllImport(Lib.Gtk)] private static extern void gtk_picture_set_can_shrink(IntPtr p, bool c);
}

[GType("gtk_progress_bar_get_type")]
public class ProgressBar : Widget
{
    public ProgressBar() : this(gtk_progress_bar_new(), false) { }

    protected internal ProgressBar(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public void SetFraction(double fraction) => gtk_progress_bar_set_fraction(Handle.DangerousGetHandle(), fraction);
    public double Fraction { get => gtk_progress_bar_get_fraction(Handle.DangerousGetHandle()); set => SetFraction(value); }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_progress_bar_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_progress_bar_set_fraction(IntPtr p, double f);
    [DllImport(Lib.Gtk)] private static extern double gtk_progress_bar_get_fraction(IntPtr p);
}

[GType("gtk_spinner_get_type")]
public class Spinner : Widget
{
    public Spinner() : this(gtk_spinner_new(), false) { }

    protected internal Spinner(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    /// <summary>
    /// Only Start is bound in this stub. GirCore's Spinner also exposes Stop and the Spinning
    /// property, so a spinner made through this class cannot be stopped through it.
    /// </summary>
    public void Start() => gtk_spinner_start(Handle.DangerousGetHandle());

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_spinner_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_spinner_start(IntPtr s);
}

[GType("gtk_drop_down_get_type")]
public class DropDown : Widget
{
    protected internal DropDown(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    /// <summary>gtk_drop_down_new_from_strings: a NULL-terminated array of UTF-8 strings.</summary>
    public static DropDown NewFromStrings(string[] strings)
    {
        var array = new IntPtr[strings.Length + 1];
        try
        {
            for (int i = 0; i < strings.Length; i++)
                array[i] = Marshal.StringToCoTaskMemUTF8(strings[i]);
            return new DropDown(gtk_drop_down_new_from_strings(array), false);
        }
        finally
        {
            foreach (var p in array)
                if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p);
        }
    }

    public uint GetSelected() => gtk_drop_down_get_selected(Handle.DangerousGetHandle());
    public void SetSelected(uint position) => gtk_drop_down_set_selected(Handle.DangerousGetHandle(), position);
    public uint Selected { get => GetSelected(); set => SetSelected(value); }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_drop_down_new_from_strings(IntPtr[] strings);
    [DllImport(Lib.Gtk)] private static extern uint gtk_drop_down_get_selected(IntPtr d);
    [DllImport(Lib.Gtk)] private static extern void gtk_drop_down_set_selected(IntPtr d, uint p);
}

[GType("gtk_range_get_type")]
public class Range : Widget
{
    protected internal Range(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public double GetValue() => gtk_range_get_value(Handle.DangerousGetHandle());
    public void SetValue(double value) => gtk_range_set_value(Handle.DangerousGetHandle(), value);

    public event GObject.SignalHandler<Range>? OnValueChanged
    {
        add => AddSignal("value-changed", value);
        remove => RemoveSignal("value-changed", value);
    }

    [DllImport(Lib.Gtk)] private static extern double gtk_range_get_value(IntPtr r);
    [DllImport(Lib.Gtk)] private static extern void gtk_range_set_value(IntPtr r, double v);
}

[GType("gtk_scale_get_type")]
public class Scale : Range
{
    protected internal Scale(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Scale NewWithRange(Orientation orientation, double min, double max, double step)
        => new(gtk_scale_new_with_range((int)orientation, min, max, step), false);

    public bool DrawValue { get => gtk_scale_get_draw_value(Handle.DangerousGetHandle()); set => gtk_scale_set_draw_value(Handle.DangerousGetHandle(), value); }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_scale_new_with_range(int o, double min, double max, double step);
    [DllImport(Lib.Gtk)] private static extern bool gtk_scale_get_draw_value(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_scale_set_draw_value(IntPtr s, bool d);
}

[GType("gtk_adjustment_get_type")]
public class Adjustment : GObject.InitiallyUnowned
{
    protected internal Adjustment(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public double Value { get => gtk_adjustment_get_value(Ptr); set => gtk_adjustment_set_value(Ptr, value); }
    public double Lower { get => gtk_adjustment_get_lower(Ptr); set => gtk_adjustment_set_lower(Ptr, value); }
    public double Upper { get => gtk_adjustment_get_upper(Ptr); set => gtk_adjustment_set_upper(Ptr, value); }
    public double PageSize { get => gtk_adjustment_get_page_size(Ptr); set => gtk_adjustment_set_page_size(Ptr, value); }

    public event GObject.SignalHandler<Adjustment>? OnChanged
    {
        add => AddSignal("changed", value);
        remove => RemoveSignal("changed", value);
    }

    public event GObject.SignalHandler<Adjustment>? OnValueChanged
    {
        add => AddSignal("value-changed", value);
        remove => RemoveSignal("value-changed", value);
    }

    [DllImport(Lib.Gtk)] private static extern double gtk_adjustment_get_value(IntPtr a);
    [DllImport(Lib.Gtk)] private static extern void gtk_adjustment_set_value(IntPtr a, double v);
    [DllImport(Lib.Gtk)] private static extern double gtk_adjustment_get_lower(IntPtr a);
    [DllImport(Lib.Gtk)] private static extern void gtk_adjustment_set_lower(IntPtr a, double v);
    [DllImport(Lib.Gtk)] private static extern double gtk_adjustment_get_upper(IntPtr a);
    [DllImport(Lib.Gtk)] private static extern void gtk_adjustment_set_upper(IntPtr a, double v);
    [DllImport(Lib.Gtk)] private static extern double gtk_adjustment_get_page_size(IntPtr a);
    [DllImport(Lib.Gtk)] private static extern void gtk_adjustment_set_page_size(IntPtr a, double v);
}
