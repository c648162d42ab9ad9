// Stands in for the GirCore GTK 4 binding: Gio.SimpleAction.
using System.Runtime.InteropServices;
using GirCore;

namespace Gio;

/// <summary>
/// Only New and activate exist here, whereas the real class also handles state and enabling.
/// </summary>
[GType("g_simple_action_get_type")]
public class SimpleAction : GObject.Object, Action
{
    protected internal SimpleAction(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    public static SimpleAction New(string name, GLib.VariantType? parameterType) =>
        new(g_simple_action_new(name, parameterType?.Ptr ?? IntPtr.Zero), true);

    public event GObject.SignalHandler<SimpleAction, ActivateSignalArgs>? OnActivate
    {
        add => AddSignal("activate", value);
        remove => RemoveSignal("activate", value);
    }

    public class ActivateSignalArgs : GObject.SignalArgs
    {
        public GLib.Variant? Parameter => Get<GLib.Variant?>(0);
    }

    [DllImport(Lib.Gio)] private static extern IntPtr g_simple_action_new(string name, IntPtr parameterType);
}
