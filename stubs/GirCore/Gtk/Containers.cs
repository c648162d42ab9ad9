// Stands in for the GirCore GTK 4 binding: the container widgets (Stack, Overlay, ScrolledWindow,
// Viewport, Frame, Fixed, FlowBox, Grid, Notebook, Popover, Separator).
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_stack_get_type")]
public class Stack : Widget
{
    public Stack() : this(gtk_stack_new(), false) { }

    protected internal Stack(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Stack New() => new(gtk_stack_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public StackPage AddNamed(Widget child, string? name) => Wrap<StackPage>(gtk_stack_add_named(Ptr, PtrOf(child), name))!;
    public void Remove(Widget child) => gtk_stack_remove(Ptr, PtrOf(child));
    public void SetVisibleChild(Widget child) => gtk_stack_set_visible_child(Ptr, PtrOf(child));
    public void SetVisibleChildName(string name) => gtk_stack_set_visible_child_name(Ptr, name);
    public void SetTransitionType(StackTransitionType transition) => gtk_stack_set_transition_type(Ptr, (int)transition);
    public bool Hhomogeneous { get => gtk_stack_get_hhomogeneous(Ptr); set => gtk_stack_set_hhomogeneous(Ptr, value); }
    public bool Vhomogeneous { get => gtk_stack_get_vhomogeneous(Ptr); set => gtk_stack_set_vhomogeneous(Ptr, value); }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_stack_new();
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_stack_add_named(IntPtr s, IntPtr child, string? name);
    [DllImport(Lib.Gtk)] private static extern void gtk_stack_remove(IntPtr s, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern void gtk_stack_set_visible_child(IntPtr s, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern void gtk_stack_set_visible_child_name(IntPtr s, string name);
    [DllImport(Lib.Gtk)] private static extern void gtk_stack_set_transition_type(IntPtr s, int transition);
    [DllImport(Lib.Gtk)] private static extern bool gtk_stack_get_hhomogeneous(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_stack_set_hhomogeneous(IntPtr s, bool h);
    [DllImport(Lib.Gtk)] private static extern bool gtk_stack_get_vhomogeneous(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_stack_set_vhomogeneous(IntPtr s, bool h);
}

/// <summary>
/// Empty in this stub. GTK's stack page has properties such as name, title and visible, but none of
/// them can be read or set through this class.
/// </summary>
[GType("gtk_stack_page_get_type")]
public class StackPage : GObject.Object
{
    protected internal StackPage(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }
}

[GType("gtk_overlay_get_type")]
public class Overlay : Widget
{
    public Overlay() : this(gtk_overlay_new(), false) { }

    protected internal Overlay(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Overlay New() => new(gtk_overlay_new(), false);

    public void SetChild(Widget? child) => gtk_overlay_set_child(Handle.DangerousGetHandle(), PtrOf(child));
    public void AddOverlay(Widget widget) => gtk_overlay_add_overlay(Handle.DangerousGetHandle(), PtrOf(widget));

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_overlay_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_overlay_set_child(IntPtr o, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern void gtk_overlay_add_overlay(IntPtr o, IntPtr widget);
}

[GType("gtk_scrolled_window_get_type")]
public class ScrolledWindow : Widget
{
    public ScrolledWindow() : this(gtk_scrolled_window_new(), false) { }

    protected internal ScrolledWindow(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static ScrolledWindow New() => new(gtk_scrolled_window_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void SetChild(Widget? child) => gtk_scrolled_window_set_child(Ptr, PtrOf(child));
    public void SetPolicy(PolicyType hscrollbarPolicy, PolicyType vscrollbarPolicy)
        => gtk_scrolled_window_set_policy(Ptr, (int)hscrollbarPolicy, (int)vscrollbarPolicy);
    public Adjustment GetHadjustment() => Wrap<Adjustment>(gtk_scrolled_window_get_hadjustment(Ptr))!;
    public Adjustment GetVadjustment() => Wrap<Adjustment>(gtk_scrolled_window_get_vadjustment(Ptr))!;
    public bool GetKineticScrolling() => gtk_scrolled_window_get_kinetic_scrolling(Ptr);
    public void SetKineticScrolling(bool kineticScrolling) => gtk_scrolled_window_set_kinetic_scrolling(Ptr, kineticScrolling);
    public void SetMaxContentHeight(int height) => gtk_scrolled_window_set_max_content_height(Ptr, height);
    public void SetPropagateNaturalHeight(bool propagate) => gtk_scrolled_window_set_propagate_natural_height(Ptr, propagate);

    public int MaxContentHeight { get => gtk_scrolled_window_get_max_content_height(Ptr); set => gtk_scrolled_window_set_max_content_height(Ptr, value); }
    public bool PropagateNaturalHeight { get => gtk_scrolled_window_get_propagate_natural_height(Ptr); set => gtk_scrolled_window_set_propagate_natural_height(Ptr, value); }
    public PolicyType HscrollbarPolicy { get => GetProperty<PolicyType>("hscrollbar-policy"); set => SetProperty("hscrollbar-policy", value); }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_scrolled_window_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_scrolled_window_set_child(IntPtr s, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern void gtk_scrolled_window_set_policy(IntPtr s, int h, int v);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_scrolled_window_get_hadjustment(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_scrolled_window_get_vadjustment(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern bool gtk_scrolled_window_get_kinetic_scrolling(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_scrolled_window_set_kinetic_scrolling(IntPtr s, bool k);
    [DllImport(Lib.Gtk)] private static extern int gtk_scrolled_window_get_max_content_height(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_scrolled_window_set_max_content_height(IntPtr s, int h);
    [DllImport(Lib.Gtk)] private static extern bool gtk_scrolled_window_get_propagate_natural_height(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_scrolled_window_set_propagate_natural_height(IntPtr s, bool p);
}

[GType("gtk_viewport_get_type")]
public class Viewport : Widget
{
    protected internal Viewport(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Viewport New(Adjustment? hadjustment, Adjustment? vadjustment)
        => new(gtk_viewport_new(PtrOf(hadjustment), PtrOf(vadjustment)), false);

    public void SetChild(Widget? child) => gtk_viewport_set_child(Handle.DangerousGetHandle(), PtrOf(child));
    public void SetScrollToFocus(bool scrollToFocus) => gtk_viewport_set_scroll_to_focus(Handle.DangerousGetHandle(), scrollToFocus);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_viewport_new(IntPtr h, IntPtr v);
    [DllImport(Lib.Gtk)] private static extern void gtk_viewport_set_child(IntPtr v, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern void gtk_viewport_set_scroll_to_focus(IntPtr v, bool s);
}

[GType("gtk_frame_get_type")]
public class Frame : Widget
{
    protected internal Frame(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Frame New(string? label) => new(gtk_frame_new(label), false);

    public void SetChild(Widget? child) => gtk_frame_set_child(Handle.DangerousGetHandle(), PtrOf(child));

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_frame_new(string? label);
    [DllImport(Lib.Gtk)] private static extern void gtk_frame_set_child(IntPtr f, IntPtr child);
}

[GType("gtk_fixed_get_type")]
public class Fixed : Widget
{
    protected internal Fixed(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Fixed New() => new(gtk_fixed_new(), false);

    public void Put(Widget widget, double x, double y) => gtk_fixed_put(Handle.DangerousGetHandle(), PtrOf(widget), x, y);
    public void Move(Widget widget, double x, double y) => gtk_fixed_move(Handle.DangerousGetHandle(), PtrOf(widget), x, y);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_fixed_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_fixed_put(IntPtr f, IntPtr w, double x, double y);
    [DllImport(Lib.Gtk)] private static extern void gtk_fixed_move(IntPtr f, IntPtr w, double x, double y);
}

[GType("gtk_flow_box_get_type")]
public class FlowBox : Widget
{
    protected internal FlowBox(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static FlowBox New() => new(gtk_flow_box_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void Append(Widget child) => gtk_flow_box_append(Ptr, PtrOf(child));
    public void Remove(Widget child) => gtk_flow_box_remove(Ptr, PtrOf(child));
    public void SetColumnSpacing(uint spacing) => gtk_flow_box_set_column_spacing(Ptr, spacing);
    public void SetRowSpacing(uint spacing) => gtk_flow_box_set_row_spacing(Ptr, spacing);
    public void SetHomogeneous(bool homogeneous) => gtk_flow_box_set_homogeneous(Ptr, homogeneous);
    public void SetSelectionMode(SelectionMode mode) => gtk_flow_box_set_selection_mode(Ptr, (int)mode);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_flow_box_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_flow_box_append(IntPtr b, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern void gtk_flow_box_remove(IntPtr b, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern void gtk_flow_box_set_column_spacing(IntPtr b, uint s);
    [DllImport(Lib.Gtk)] private static extern void gtk_flow_box_set_row_spacing(IntPtr b, uint s);
    [DllImport(Lib.Gtk)] private static extern void gtk_flow_box_set_homogeneous(IntPtr b, bool h);
    [DllImport(Lib.Gtk)] private static extern void gtk_flow_box_set_selection_mode(IntPtr b, int mode);
}

[GType("gtk_grid_get_type")]
public class Grid : Widget
{
    protected internal Grid(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Grid New() => new(gtk_grid_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void Attach(Widget child, int column, int row, int width, int height)
        => gtk_grid_attach(Ptr, PtrOf(child), column, row, width, height);
    public int ColumnSpacing { get => (int)gtk_grid_get_column_spacing(Ptr); set => gtk_grid_set_column_spacing(Ptr, (uint)value); }
    public int RowSpacing { get => (int)gtk_grid_get_row_spacing(Ptr); set => gtk_grid_set_row_spacing(Ptr, (uint)value); }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_grid_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_grid_attach(IntPtr g, IntPtr child, int c, int r, int w, int h);
    [DllImport(Lib.Gtk)] private static extern uint gtk_grid_get_column_spacing(IntPtr g);
    [DllImport(Lib.Gtk)] private static extern void gtk_grid_set_column_spacing(IntPtr g, uint s);
    [DllImport(Lib.Gtk)] private static extern uint gtk_grid_get_row_spacing(IntPtr g);
    [DllImport(Lib.Gtk)] private static extern void gtk_grid_set_row_spacing(IntPtr g, uint s);
}

[GType("gtk_notebook_get_type")]
public class Notebook : Widget
{
    public Notebook() : this(gtk_notebook_new(), false) { }

    protected internal Notebook(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public int AppendPage(Widget child, Widget? tabLabel)
        => gtk_notebook_append_page(Handle.DangerousGetHandle(), PtrOf(child), PtrOf(tabLabel));

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_notebook_new();
    [DllImport(Lib.Gtk)] private static extern int gtk_notebook_append_page(IntPtr n, IntPtr child, IntPtr tab);
}

[GType("gtk_popover_get_type")]
public class Popover : Widget
{
    public Popover() : this(gtk_popover_new(), false) { }

    protected internal Popover(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Popover New() => new(gtk_popover_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void SetChild(Widget? child) => gtk_popover_set_child(Ptr, PtrOf(child));
    public Widget? GetChild() => Wrap<Widget>(gtk_popover_get_child(Ptr));
    public void Popup() => gtk_popover_popup(Ptr);
    public void Popdown() => gtk_popover_popdown(Ptr);
    public void SetPosition(PositionType position) => gtk_popover_set_position(Ptr, (int)position);
    public void SetHasArrow(bool hasArrow) => gtk_popover_set_has_arrow(Ptr, hasArrow);
    public bool HasArrow { get => gtk_popover_get_has_arrow(Ptr); set => gtk_popover_set_has_arrow(Ptr, value); }

    public void SetPointingTo(Gdk.Rectangle? rect)
    {
        if (rect is null)
        {
            gtk_popover_set_pointing_to(Ptr, IntPtr.Zero);
            return;
        }
        var raw = rect.ToNative();
        unsafe { gtk_popover_set_pointing_to(Ptr, (IntPtr)(&raw)); }
    }

    public event GObject.SignalHandler<Popover>? OnClosed
    {
        add => AddSignal("closed", value);
        remove => RemoveSignal("closed", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_popover_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_popover_set_child(IntPtr p, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_popover_get_child(IntPtr p);
    [DllImport(Lib.Gtk)] private static extern void gtk_popover_popup(IntPtr p);
    [DllImport(Lib.Gtk)] private static extern void gtk_popover_popdown(IntPtr p);
    [DllImport(Lib.Gtk)] private static extern void gtk_popover_set_position(IntPtr p, int pos);
    [DllImport(Lib.Gtk)] private static extern bool gtk_popover_get_has_arrow(IntPtr p);
    [DllImport(Lib.Gtk)] private static extern void gtk_popover_set_has_arrow(IntPtr p, bool a);
    [DllImport(Lib.Gtk)] private static extern void gtk_popover_set_pointing_to(IntPtr p, IntPtr rect);
}

[GType("gtk_separator_get_type")]
public class Separator : Widget
{
    protected internal Separator(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Separator New(Orientation orientation) => new(gtk_separator_new((int)orientation), false);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_separator_new(int orientation);
}
