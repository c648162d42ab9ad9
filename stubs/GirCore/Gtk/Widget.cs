// Stands in for the GirCore GTK 4 binding: Gtk.Widget, the base of every widget.
using System.Runtime.InteropServices;
using GirCore;
using static GirCore.GObjectNative;

namespace Gtk;

[GType("gtk_widget_get_type")]
public unsafe partial class Widget : GObject.InitiallyUnowned
{
    protected internal Widget(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    protected Widget(GObject.Type type, params GObject.ConstructArgument[] constructArguments)
        : base(type, constructArguments)
    {
    }

    private IntPtr Ptr => Handle.DangerousGetHandle();

    // ---- properties ----
    public bool Visible { get => gtk_widget_get_visible(Ptr); set => gtk_widget_set_visible(Ptr, value); }
    public Align Halign { get => gtk_widget_get_halign(Ptr); set => gtk_widget_set_halign(Ptr, value); }
    public Align Valign { get => gtk_widget_get_valign(Ptr); set => gtk_widget_set_valign(Ptr, value); }
    public bool Hexpand { get => gtk_widget_get_hexpand(Ptr); set => gtk_widget_set_hexpand(Ptr, value); }
    public bool Vexpand { get => gtk_widget_get_vexpand(Ptr); set => gtk_widget_set_vexpand(Ptr, value); }
    public string? TooltipText { get => Utf8(gtk_widget_get_tooltip_text(Ptr)); set => gtk_widget_set_tooltip_text(Ptr, value); }
    public bool Sensitive { get => gtk_widget_get_sensitive(Ptr); set => gtk_widget_set_sensitive(Ptr, value); }
    public int MarginTop { get => gtk_widget_get_margin_top(Ptr); set => gtk_widget_set_margin_top(Ptr, value); }
    public int MarginBottom { get => gtk_widget_get_margin_bottom(Ptr); set => gtk_widget_set_margin_bottom(Ptr, value); }
    public int MarginStart { get => gtk_widget_get_margin_start(Ptr); set => gtk_widget_set_margin_start(Ptr, value); }
    public int MarginEnd { get => gtk_widget_get_margin_end(Ptr); set => gtk_widget_set_margin_end(Ptr, value); }
    public int WidthRequest { get => GetProperty<int>("width-request"); set => SetProperty("width-request", value); }
    public int HeightRequest { get => GetProperty<int>("height-request"); set => SetProperty("height-request", value); }
    public bool CanFocus { get => gtk_widget_get_can_focus(Ptr); set => gtk_widget_set_can_focus(Ptr, value); }
    public bool CanTarget { get => gtk_widget_get_can_target(Ptr); set => gtk_widget_set_can_target(Ptr, value); }
    public bool Focusable { get => gtk_widget_get_focusable(Ptr); set => gtk_widget_set_focusable(Ptr, value); }
    public bool FocusOnClick { get => gtk_widget_get_focus_on_click(Ptr); set => gtk_widget_set_focus_on_click(Ptr, value); }
    public bool HasTooltip { get => gtk_widget_get_has_tooltip(Ptr); set => gtk_widget_set_has_tooltip(Ptr, value); }
    public bool HasFocus => gtk_widget_has_focus(Ptr);
    public double Opacity { get => gtk_widget_get_opacity(Ptr); set => gtk_widget_set_opacity(Ptr, value); }
    public Root? Root => GetRoot();
    public Widget? Parent => GetParent();

    // ---- methods ----
    public void AddCssClass(string cssClass) => gtk_widget_add_css_class(Ptr, cssClass);
    public void RemoveCssClass(string cssClass) => gtk_widget_remove_css_class(Ptr, cssClass);
    public bool HasCssClass(string cssClass) => gtk_widget_has_css_class(Ptr, cssClass);
    public void SetName(string name) => gtk_widget_set_name(Ptr, name);
    public void SetHalign(Align align) => gtk_widget_set_halign(Ptr, align);
    public void SetVisible(bool visible) => gtk_widget_set_visible(Ptr, visible);
    public bool GetVisible() => gtk_widget_get_visible(Ptr);
    public void SetSensitive(bool sensitive) => gtk_widget_set_sensitive(Ptr, sensitive);
    public void SetSizeRequest(int width, int height) => gtk_widget_set_size_request(Ptr, width, height);
    public int GetWidth() => gtk_widget_get_width(Ptr);
    public int GetHeight() => gtk_widget_get_height(Ptr);
    public int GetAllocatedWidth() => gtk_widget_get_allocated_width(Ptr);
    public int GetAllocatedHeight() => gtk_widget_get_allocated_height(Ptr);
    public bool GetMapped() => gtk_widget_get_mapped(Ptr);
    public int GetScaleFactor() => gtk_widget_get_scale_factor(Ptr);
    public bool GrabFocus() => gtk_widget_grab_focus(Ptr);
    public void ErrorBell() => gtk_widget_error_bell(Ptr);
    public void QueueDraw() => gtk_widget_queue_draw(Ptr);
    public void SetCursorFromName(string? name) => gtk_widget_set_cursor_from_name(Ptr, name);
    public void SetParent(Widget parent) => gtk_widget_set_parent(Ptr, PtrOf(parent));
    public void Unparent() => gtk_widget_unparent(Ptr);
    public Widget? GetParent() => Wrap<Widget>(gtk_widget_get_parent(Ptr));
    public Widget? GetFirstChild() => Wrap<Widget>(gtk_widget_get_first_child(Ptr));
    public Widget? GetNextSibling() => Wrap<Widget>(gtk_widget_get_next_sibling(Ptr));
    public Root? GetRoot() => Wrap<Widget>(gtk_widget_get_root(Ptr)) as Root;
    public Gdk.Display GetDisplay() => Wrap<Gdk.Display>(gtk_widget_get_display(Ptr))!;
    public Gdk.Clipboard GetClipboard() => Wrap<Gdk.Clipboard>(gtk_widget_get_clipboard(Ptr))!;
    public Pango.Layout CreatePangoLayout(string? text) => Wrap<Pango.Layout>(gtk_widget_create_pango_layout(Ptr, text), owned: true)!;

    public Widget? Pick(double x, double y, PickFlags flags) => Wrap<Widget>(gtk_widget_pick(Ptr, x, y, flags));

    public bool TranslateCoordinates(Widget destWidget, double srcX, double srcY, out double destX, out double destY) =>
        gtk_widget_translate_coordinates(Ptr, PtrOf(destWidget), srcX, srcY, out destX, out destY);

    public void Measure(Orientation orientation, int forSize, out int minimum, out int natural,
        out int minimumBaseline, out int naturalBaseline) =>
        gtk_widget_measure(Ptr, orientation, forSize, out minimum, out natural, out minimumBaseline, out naturalBaseline);

    public uint AddTickCallback(TickCallback callback)
    {
        GCHandle gc = GCHandle.Alloc(callback);
        return gtk_widget_add_tick_callback(Ptr, &TickTrampoline, GCHandle.ToIntPtr(gc), &FreeHandle);
    }

    public void RemoveTickCallback(uint id) => gtk_widget_remove_tick_callback(Ptr, id);

    [UnmanagedCallersOnly]
    private static int TickTrampoline(IntPtr widget, IntPtr frameClock, IntPtr data)
    {
        try
        {
            var cb = (TickCallback)GCHandle.FromIntPtr(data).Target!;
            return cb(Wrap<Widget>(widget)!, Wrap<Gdk.FrameClock>(frameClock)!) ? 1 : 0;
        }
        catch (Exception e)
        {
            GLib.UnhandledException.Raise(e);
            return 0;
        }
    }

    [UnmanagedCallersOnly]
    private static void FreeHandle(IntPtr data) => GCHandle.FromIntPtr(data).Free();

    // ---- signals ----
    public event GObject.SignalHandler<Widget>? OnShow { add => AddSignal("show", value); remove => RemoveSignal("show", value); }
    public event GObject.SignalHandler<Widget>? OnHide { add => AddSignal("hide", value); remove => RemoveSignal("hide", value); }
    public event GObject.SignalHandler<Widget>? OnMap { add => AddSignal("map", value); remove => RemoveSignal("map", value); }
    public event GObject.SignalHandler<Widget>? OnUnmap { add => AddSignal("unmap", value); remove => RemoveSignal("unmap", value); }
    public event GObject.SignalHandler<Widget>? OnRealize { add => AddSignal("realize", value); remove => RemoveSignal("realize", value); }
    public event GObject.SignalHandler<Widget>? OnUnrealize { add => AddSignal("unrealize", value); remove => RemoveSignal("unrealize", value); }

    // ---- native ----
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_visible(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_visible(IntPtr w, bool v);
    [DllImport(Lib.Gtk)] private static extern Align gtk_widget_get_halign(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_halign(IntPtr w, Align a);
    [DllImport(Lib.Gtk)] private static extern Align gtk_widget_get_valign(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_valign(IntPtr w, Align a);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_hexpand(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_hexpand(IntPtr w, bool v);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_vexpand(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_vexpand(IntPtr w, bool v);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_get_tooltip_text(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_tooltip_text(IntPtr w, string? text);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_sensitive(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_sensitive(IntPtr w, bool v);
    [DllImport(Lib.Gtk)] private static extern int gtk_widget_get_margin_top(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_margin_top(IntPtr w, int m);
    [DllImport(Lib.Gtk)] private static extern int gtk_widget_get_margin_bottom(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_margin_bottom(IntPtr w, int m);
    [DllImport(Lib.Gtk)] private static extern int gtk_widget_get_margin_start(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_margin_start(IntPtr w, int m);
    [DllImport(Lib.Gtk)] private static extern int gtk_widget_get_margin_end(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_margin_end(IntPtr w, int m);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_can_focus(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_can_focus(IntPtr w, bool v);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_can_target(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_can_target(IntPtr w, bool v);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_focusable(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_focusable(IntPtr w, bool v);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_focus_on_click(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_focus_on_click(IntPtr w, bool v);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_has_tooltip(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_has_tooltip(IntPtr w, bool v);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_has_focus(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern double gtk_widget_get_opacity(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_opacity(IntPtr w, double o);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_add_css_class(IntPtr w, string c);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_remove_css_class(IntPtr w, string c);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_has_css_class(IntPtr w, string c);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_name(IntPtr w, string name);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_size_request(IntPtr w, int width, int height);
    [DllImport(Lib.Gtk)] private static extern int gtk_widget_get_width(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern int gtk_widget_get_height(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern int gtk_widget_get_allocated_width(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern int gtk_widget_get_allocated_height(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_get_mapped(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern int gtk_widget_get_scale_factor(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_grab_focus(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_error_bell(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_queue_draw(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_cursor_from_name(IntPtr w, string? name);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_set_parent(IntPtr w, IntPtr parent);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_unparent(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_get_parent(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_get_first_child(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_get_next_sibling(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_get_root(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_get_display(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_get_clipboard(IntPtr w);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_create_pango_layout(IntPtr w, string? text);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_widget_pick(IntPtr w, double x, double y, PickFlags flags);
    [DllImport(Lib.Gtk)] private static extern bool gtk_widget_translate_coordinates(IntPtr src, IntPtr dest, double srcX, double srcY, out double destX, out double destY);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_measure(IntPtr w, Orientation o, int forSize, out int min, out int nat, out int minBaseline, out int natBaseline);
    [DllImport(Lib.Gtk)] private static extern uint gtk_widget_add_tick_callback(IntPtr w, delegate* unmanaged<IntPtr, IntPtr, IntPtr, int> cb, IntPtr data, delegate* unmanaged<IntPtr, void> notify);
    [DllImport(Lib.Gtk)] private static extern void gtk_widget_remove_tick_callback(IntPtr w, uint id);
}
