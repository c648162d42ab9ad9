// Stands in for the GirCore GTK 4 binding: Gtk.Button, ToggleButton, CheckButton, MenuButton and Switch.
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_button_get_type")]
public class Button : Widget
{
    public Button() : this(gtk_button_new(), false) { }

    protected internal Button(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Button New() => new(gtk_button_new(), false);
    public static Button NewWithLabel(string label) => new(gtk_button_new_with_label(label), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void SetChild(Widget? child) => gtk_button_set_child(Ptr, PtrOf(child));
    public Widget? GetChild() => Wrap<Widget>(gtk_button_get_child(Ptr));
    public void SetLabel(string label) => gtk_button_set_label(Ptr, label);
    public string? Label { get => GObjectNative.Utf8(gtk_button_get_label(Ptr)); set => gtk_button_set_label(Ptr, value ?? string.Empty); }

    public event GObject.SignalHandler<Button>? OnClicked
    {
        add => AddSignal("clicked", value);
        remove => RemoveSignal("clicked", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_button_new();
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_button_new_with_label(string label);
    [DllImport(Lib.Gtk)] private static extern void gtk_button_set_child(IntPtr b, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_button_get_child(IntPtr b);
    [DllImport(Lib.Gtk)] private static extern void gtk_button_set_label(IntPtr b, string label);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_button_get_label(IntPtr b);
}

[GType("gtk_toggle_button_get_type")]
public class ToggleButton : Button
{
    protected internal ToggleButton(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static new ToggleButton New() => new(gtk_toggle_button_new(), false);
    public static new ToggleButton NewWithLabel(string label) => new(gtk_toggle_button_new_with_label(label), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public bool Active { get => gtk_toggle_button_get_active(Ptr); set => gtk_toggle_button_set_active(Ptr, value); }
    public void SetGroup(ToggleButton? group) => gtk_toggle_button_set_group(Ptr, PtrOf(group));

    public event GObject.SignalHandler<ToggleButton>? OnToggled
    {
        add => AddSignal("toggled", value);
        remove => RemoveSignal("toggled", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_toggle_button_new();
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_toggle_button_new_with_label(string label);
    [DllImport(Lib.Gtk)] private static extern bool gtk_toggle_button_get_active(IntPtr b);
    [DllImport(Lib.Gtk)] private static extern void gtk_toggle_button_set_active(IntPtr b, bool active);
    [DllImport(Lib.Gtk)] private static extern void gtk_toggle_button_set_group(IntPtr b, IntPtr group);
}

[GType("gtk_check_button_get_type")]
public class CheckButton : Widget
{
    protected internal CheckButton(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static CheckButton NewWithLabel(string? label) => new(gtk_check_button_new_with_label(label), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public bool Active { get => gtk_check_button_get_active(Ptr); set => gtk_check_button_set_active(Ptr, value); }

    public event GObject.SignalHandler<CheckButton>? OnToggled
    {
        add => AddSignal("toggled", value);
        remove => RemoveSignal("toggled", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_check_button_new_with_label(string? label);
    [DllImport(Lib.Gtk)] private static extern bool gtk_check_button_get_active(IntPtr b);
    [DllImport(Lib.Gtk)] private static extern void gtk_check_button_set_active(IntPtr b, bool active);
}

[GType("gtk_menu_button_get_type")]
public class MenuButton : Widget
{
    public MenuButton() : this(gtk_menu_button_new(), false) { }

    protected internal MenuButton(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static MenuButton New() => new(gtk_menu_button_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void SetPopover(Widget? popover) => gtk_menu_button_set_popover(Ptr, PtrOf(popover));
    public void SetChild(Widget? child) => gtk_menu_button_set_child(Ptr, PtrOf(child));
    public void Popup() => gtk_menu_button_popup(Ptr);
    public string? Label { get => GObjectNative.Utf8(gtk_menu_button_get_label(Ptr)); set => gtk_menu_button_set_label(Ptr, value ?? string.Empty); }
    public bool HasFrame { get => gtk_menu_button_get_has_frame(Ptr); set => gtk_menu_button_set_has_frame(Ptr, value); }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_menu_button_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_menu_button_set_popover(IntPtr b, IntPtr popover);
    [DllImport(Lib.Gtk)] private static extern void gtk_menu_button_set_child(IntPtr b, IntPtr child);
    [DllImport(Lib.Gtk)] private static extern void gtk_menu_button_popup(IntPtr b);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_menu_button_get_label(IntPtr b);
    [DllImport(Lib.Gtk)] private static extern void gtk_menu_button_set_label(IntPtr b, string label);
    [DllImport(Lib.Gtk)] private static extern bool gtk_menu_button_get_has_frame(IntPtr b);
    [DllImport(Lib.Gtk)] private static extern void gtk_menu_button_set_has_frame(IntPtr b, bool hasFrame);
}

[GType("gtk_switch_get_type")]
public class Switch : Widget
{
    public Switch() : this(gtk_switch_new(), false) { }

    protected internal Switch(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Switch New() => new(gtk_switch_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public bool Active { get => gtk_switch_get_active(Ptr); set => gtk_switch_set_active(Ptr, value); }
    public bool State { get => gtk_switch_get_state(Ptr); set => gtk_switch_set_state(Ptr, value); }

    public event GObject.ReturningSignalHandler<Switch, StateSetSignalArgs, bool>? OnStateSet
    {
        add => AddSignal("state-set", value);
        remove => RemoveSignal("state-set", value);
    }

    public class StateSetSignalArgs : GObject.SignalArgs
    {
        public bool State => Get<bool>(0);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_switch_new();
    [DllImport(Lib.Gtk)] private static extern bool gtk_switch_get_active(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_switch_set_active(IntPtr s, bool active);
    [DllImport(Lib.Gtk)] private static extern bool gtk_switch_get_state(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_switch_set_state(IntPtr s, bool state);
}
