// Stands in for the GirCore GTK 4 binding: the event controllers and gestures (EventController,
// EventControllerKey/Motion/Scroll/Focus, Gesture, GestureSingle, GestureClick/Drag/Zoom, DropTarget)
// with their signal arguments.
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_event_controller_get_type")]
public class EventController : GObject.Object
{
    protected internal EventController(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public void SetPropagationPhase(PropagationPhase phase) => gtk_event_controller_set_propagation_phase(Handle.DangerousGetHandle(), (int)phase);
    public Gdk.ModifierType GetCurrentEventState() => (Gdk.ModifierType)gtk_event_controller_get_current_event_state(Handle.DangerousGetHandle());

    [DllImport(Lib.Gtk)] private static extern void gtk_event_controller_set_propagation_phase(IntPtr c, int phase);
    [DllImport(Lib.Gtk)] private static extern uint gtk_event_controller_get_current_event_state(IntPtr c);
}

[GType("gtk_event_controller_key_get_type")]
public class EventControllerKey : EventController
{
    protected internal EventControllerKey(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static EventControllerKey New() => new(gtk_event_controller_key_new(), true);

    public void SetImContext(IMContext? imContext) => gtk_event_controller_key_set_im_context(Handle.DangerousGetHandle(), PtrOf(imContext));

    public event GObject.ReturningSignalHandler<EventControllerKey, KeyPressedSignalArgs, bool>? OnKeyPressed
    {
        add => AddSignal("key-pressed", value);
        remove => RemoveSignal("key-pressed", value);
    }

    public event GObject.SignalHandler<EventControllerKey, KeyReleasedSignalArgs>? OnKeyReleased
    {
        add => AddSignal("key-released", value);
        remove => RemoveSignal("key-released", value);
    }

    /// <summary>
    /// GTK's key-pressed and key-released signals pass keyval, keycode and modifier state in that
    /// order. Here and in KeyReleasedSignalArgs the stub has no property for the keycode at index
    /// 1, so State is read at index 2.
    /// </summary>
    public class KeyPressedSignalArgs : GObject.SignalArgs
    {
        public uint Keyval => Get<uint>(0);
        public Gdk.ModifierType State => Get<Gdk.ModifierType>(2);
    }

    public class KeyReleasedSignalArgs : GObject.SignalArgs
    {
        public uint Keyval => Get<uint>(0);
        public Gdk.ModifierType State => Get<Gdk.ModifierType>(2);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_event_controller_key_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_event_controller_key_set_im_context(IntPtr c, IntPtr im);
}

[GType("gtk_event_controller_motion_get_type")]
public class EventControllerMotion : EventController
{
    protected internal EventControllerMotion(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static EventControllerMotion New() => new(gtk_event_controller_motion_new(), true);

    public event GObject.SignalHandler<EventControllerMotion, EnterSignalArgs>? OnEnter
    {
        add => AddSignal("enter", value);
        remove => RemoveSignal("enter", value);
    }

    public event GObject.SignalHandler<EventControllerMotion>? OnLeave
    {
        add => AddSignal("leave", value);
        remove => RemoveSignal("leave", value);
    }

    public event GObject.SignalHandler<EventControllerMotion, MotionSignalArgs>? OnMotion
    {
        add => AddSignal("motion", value);
        remove => RemoveSignal("motion", value);
    }

    public class EnterSignalArgs : GObject.SignalArgs
    {
        public double X => Get<double>(0);
        public double Y => Get<double>(1);
    }

    public class MotionSignalArgs : GObject.SignalArgs
    {
        public double X => Get<double>(0);
        public double Y => Get<double>(1);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_event_controller_motion_new();
}

[GType("gtk_event_controller_scroll_get_type")]
public class EventControllerScroll : EventController
{
    protected internal EventControllerScroll(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static EventControllerScroll New(EventControllerScrollFlags flags) => new(gtk_event_controller_scroll_new((uint)flags), true);

    public Gdk.ScrollUnit GetUnit() => (Gdk.ScrollUnit)gtk_event_controller_scroll_get_unit(Handle.DangerousGetHandle());

    public event GObject.ReturningSignalHandler<EventControllerScroll, ScrollSignalArgs, bool>? OnScroll
    {
        add => AddSignal("scroll", value);
        remove => RemoveSignal("scroll", value);
    }

    public class ScrollSignalArgs : GObject.SignalArgs
    {
        public double Dx => Get<double>(0);
        public double Dy => Get<double>(1);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_event_controller_scroll_new(uint flags);
    [DllImport(Lib.Gtk)] private static extern int gtk_event_controller_scroll_get_unit(IntPtr c);
}

[GType("gtk_event_controller_focus_get_type")]
public class EventControllerFocus : EventController
{
    protected internal EventControllerFocus(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static EventControllerFocus New() => new(gtk_event_controller_focus_new(), true);

    public event GObject.SignalHandler<EventControllerFocus>? OnEnter
    {
        add => AddSignal("enter", value);
        remove => RemoveSignal("enter", value);
    }

    public event GObject.SignalHandler<EventControllerFocus>? OnLeave
    {
        add => AddSignal("leave", value);
        remove => RemoveSignal("leave", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_event_controller_focus_new();
}

[GType("gtk_gesture_get_type")]
public class Gesture : EventController
{
    protected internal Gesture(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public bool GetBoundingBoxCenter(out double x, out double y) => gtk_gesture_get_bounding_box_center(Handle.DangerousGetHandle(), out x, out y);
    public bool SetState(EventSequenceState state) => gtk_gesture_set_state(Handle.DangerousGetHandle(), (int)state);

    public event GObject.SignalHandler<Gesture, BeginSignalArgs>? OnBegin
    {
        add => AddSignal("begin", value);
        remove => RemoveSignal("begin", value);
    }

    public event GObject.SignalHandler<Gesture, EndSignalArgs>? OnEnd
    {
        add => AddSignal("end", value);
        remove => RemoveSignal("end", value);
    }

    public event GObject.SignalHandler<Gesture, CancelSignalArgs>? OnCancel
    {
        add => AddSignal("cancel", value);
        remove => RemoveSignal("cancel", value);
    }

    /// <summary>
    /// GTK passes the event sequence to the begin, end and cancel signals. These three stub
    /// argument classes expose none of it.
    /// </summary>
    public class BeginSignalArgs : GObject.SignalArgs
    {
    }

    public class EndSignalArgs : GObject.SignalArgs
    {
    }

    public class CancelSignalArgs : GObject.SignalArgs
    {
    }

    [DllImport(Lib.Gtk)] private static extern bool gtk_gesture_get_bounding_box_center(IntPtr g, out double x, out double y);
    [DllImport(Lib.Gtk)] private static extern bool gtk_gesture_set_state(IntPtr g, int state);
}

[GType("gtk_gesture_single_get_type")]
public class GestureSingle : Gesture
{
    protected internal GestureSingle(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public void SetButton(uint button) => gtk_gesture_single_set_button(Handle.DangerousGetHandle(), button);

    [DllImport(Lib.Gtk)] private static extern void gtk_gesture_single_set_button(IntPtr g, uint button);
}

[GType("gtk_gesture_click_get_type")]
public class GestureClick : GestureSingle
{
    protected internal GestureClick(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static GestureClick New() => new(gtk_gesture_click_new(), true);

    public event GObject.SignalHandler<GestureClick, PressedSignalArgs>? OnPressed
    {
        add => AddSignal("pressed", value);
        remove => RemoveSignal("pressed", value);
    }

    public event GObject.SignalHandler<GestureClick, ReleasedSignalArgs>? OnReleased
    {
        add => AddSignal("released", value);
        remove => RemoveSignal("released", value);
    }

    public class PressedSignalArgs : GObject.SignalArgs
    {
        public int NPress => Get<int>(0);
        public double X => Get<double>(1);
        public double Y => Get<double>(2);
    }

    /// <summary>
    /// GTK's released signal passes the press count at index 0, then x and y. This stub has no
    /// property for the press count, so X and Y start at index 1.
    /// </summary>
    public class ReleasedSignalArgs : GObject.SignalArgs
    {
        public double X => Get<double>(1);
        public double Y => Get<double>(2);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_gesture_click_new();
}

[GType("gtk_gesture_drag_get_type")]
public class GestureDrag : GestureSingle
{
    protected internal GestureDrag(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static GestureDrag New() => new(gtk_gesture_drag_new(), true);

    public event GObject.SignalHandler<GestureDrag, DragBeginSignalArgs>? OnDragBegin
    {
        add => AddSignal("drag-begin", value);
        remove => RemoveSignal("drag-begin", value);
    }

    public event GObject.SignalHandler<GestureDrag, DragUpdateSignalArgs>? OnDragUpdate
    {
        add => AddSignal("drag-update", value);
        remove => RemoveSignal("drag-update", value);
    }

    public event GObject.SignalHandler<GestureDrag, DragEndSignalArgs>? OnDragEnd
    {
        add => AddSignal("drag-end", value);
        remove => RemoveSignal("drag-end", value);
    }

    public class DragBeginSignalArgs : GObject.SignalArgs
    {
        public double StartX => Get<double>(0);
        public double StartY => Get<double>(1);
    }

    public class DragUpdateSignalArgs : GObject.SignalArgs
    {
        public double OffsetX => Get<double>(0);
        public double OffsetY => Get<double>(1);
    }

    public class DragEndSignalArgs : GObject.SignalArgs
    {
        public double OffsetX => Get<double>(0);
        public double OffsetY => Get<double>(1);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_gesture_drag_new();
}

[GType("gtk_gesture_zoom_get_type")]
public class GestureZoom : Gesture
{
    protected internal GestureZoom(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static GestureZoom New() => new(gtk_gesture_zoom_new(), true);

    public event GObject.SignalHandler<GestureZoom, ScaleChangedSignalArgs>? OnScaleChanged
    {
        add => AddSignal("scale-changed", value);
        remove => RemoveSignal("scale-changed", value);
    }

    public class ScaleChangedSignalArgs : GObject.SignalArgs
    {
        public double Scale => Get<double>(0);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_gesture_zoom_new();
}

[GType("gtk_drop_target_get_type")]
public class DropTarget : EventController
{
    protected internal DropTarget(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static DropTarget New(GObject.Type type, Gdk.DragAction actions) => new(gtk_drop_target_new(type.Value, (uint)actions), true);

    public event GObject.ReturningSignalHandler<DropTarget, DropSignalArgs, bool>? OnDrop
    {
        add => AddSignal("drop", value);
        remove => RemoveSignal("drop", value);
    }

    public event GObject.ReturningSignalHandler<DropTarget, EnterSignalArgs, Gdk.DragAction>? OnEnter
    {
        add => AddSignal("enter", value);
        remove => RemoveSignal("enter", value);
    }

    public event GObject.SignalHandler<DropTarget>? OnLeave
    {
        add => AddSignal("leave", value);
        remove => RemoveSignal("leave", value);
    }

    public class DropSignalArgs : GObject.SignalArgs
    {
        /// <summary>The dropped GValue (owned by GTK for the duration of the signal).</summary>
        public GObject.Value Value => new(Get<IntPtr>(0));
        public double X => Get<double>(1);
        public double Y => Get<double>(2);
    }

    public class EnterSignalArgs : GObject.SignalArgs
    {
        public double X => Get<double>(0);
        public double Y => Get<double>(1);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_drop_target_new(nuint type, uint actions);
}
