// Stands in for the GirCore GTK 4 binding: Gtk.Label over GtkLabel.
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_label_get_type")]
public class Label : Widget
{
    public Label() : this(gtk_label_new(null), false) { }

    protected internal Label(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Label New(string? str) => new(gtk_label_new(str), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void SetText(string? str) => gtk_label_set_text(Ptr, str ?? string.Empty);
    public string GetText() => GObjectNative.Utf8(gtk_label_get_text(Ptr)) ?? string.Empty;
    public void SetMarkup(string? str) => gtk_label_set_markup(Ptr, str ?? string.Empty);
    public void SetLines(int lines) => gtk_label_set_lines(Ptr, lines);

    public float Xalign { get => gtk_label_get_xalign(Ptr); set => gtk_label_set_xalign(Ptr, value); }
    public bool Wrap { get => gtk_label_get_wrap(Ptr); set => gtk_label_set_wrap(Ptr, value); }
    public int MaxWidthChars { get => gtk_label_get_max_width_chars(Ptr); set => gtk_label_set_max_width_chars(Ptr, value); }
    public int WidthChars { get => gtk_label_get_width_chars(Ptr); set => gtk_label_set_width_chars(Ptr, value); }
    public Pango.EllipsizeMode Ellipsize { get => (Pango.EllipsizeMode)gtk_label_get_ellipsize(Ptr); set => gtk_label_set_ellipsize(Ptr, (int)value); }
    public Justification Justify { get => (Justification)gtk_label_get_justify(Ptr); set => gtk_label_set_justify(Ptr, (int)value); }
    public bool SingleLineMode { get => gtk_label_get_single_line_mode(Ptr); set => gtk_label_set_single_line_mode(Ptr, value); }
    public int Lines { get => gtk_label_get_lines(Ptr); set => gtk_label_set_lines(Ptr, value); }
    public Pango.WrapMode WrapMode { get => (Pango.WrapMode)gtk_label_get_wrap_mode(Ptr); set => gtk_label_set_wrap_mode(Ptr, (int)value); }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_label_new(string? str);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_text(IntPtr l, string str);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_label_get_text(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_markup(IntPtr l, string str);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_lines(IntPtr l, int lines);
    [DllImport(Lib.Gtk)] private static extern int gtk_label_get_lines(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern float gtk_label_get_xalign(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_xalign(IntPtr l, float x);
    [DllImport(Lib.Gtk)] private static extern bool gtk_label_get_wrap(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_wrap(IntPtr l, bool wrap);
    [DllImport(Lib.Gtk)] private static extern int gtk_label_get_max_width_chars(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_max_width_chars(IntPtr l, int n);
    [DllImport(Lib.Gtk)] private static extern int gtk_label_get_width_chars(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_width_chars(IntPtr l, int n);
    [DllImport(Lib.Gtk)] private static extern int gtk_label_get_ellipsize(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_ellipsize(IntPtr l, int mode);
    [DllImport(Lib.Gtk)] private static extern int gtk_label_get_justify(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_justify(IntPtr l, int j);
    [DllImport(Lib.Gtk)] private static extern bool gtk_label_get_single_line_mode(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_single_line_mode(IntPtr l, bool b);
    [DllImport(Lib.Gtk)] private static extern int gtk_label_get_wrap_mode(IntPtr l);
    [DllImport(Lib.Gtk)] private static extern void gtk_label_set_wrap_mode(IntPtr l, int mode);
}
