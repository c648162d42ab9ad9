// Stands in for the GirCore GTK 4 binding: Gio.Application (GApplication with GActionGroup/GActionMap).
using System.Runtime.InteropServices;
using GirCore;

namespace Gio;

/// <summary>
/// GApplicationFlags also has CanOverrideAppId (64), AllowReplacement (128) and Replace (256),
/// which this stub leaves out.
/// </summary>
[Flags]
public enum ApplicationFlags : uint
{
    FlagsNone = 0,
    DefaultFlags = 0,
    IsService = 1,
    IsLauncher = 2,
    HandlesOpen = 4,
    HandlesCommandLine = 8,
    SendEnvironment = 16,
    NonUnique = 32,
}

/// <summary>
/// Only registration, running, actions and the activate signal exist here, whereas GApplication
/// also has the open, startup and shutdown signals.
/// </summary>
[GType("g_application_get_type")]
public class Application : GObject.Object
{
    protected internal Application(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    public event GObject.SignalHandler<Application>? OnActivate
    {
        add => AddSignal("activate", value);
        remove => RemoveSignal("activate", value);
    }

    public bool Register(Cancellable? cancellable)
    {
        bool ok = g_application_register(Handle.DangerousGetHandle(), PtrOf(cancellable), out IntPtr error);
        GObjectNative.ThrowOnError(error);
        return ok;
    }

    public bool GetIsRemote() => g_application_get_is_remote(Handle.DangerousGetHandle());

    public void ActivateAction(string actionName, GLib.Variant? parameter) =>
        g_action_group_activate_action(Handle.DangerousGetHandle(), actionName, parameter?.Ptr ?? IntPtr.Zero);

    public void AddAction(Action action) => g_action_map_add_action(Handle.DangerousGetHandle(), PtrOf(action));

    /// <summary>Runs the application (g_application_run) with a SynchronizationContext that posts to
    /// the GLib main loop installed on the calling thread, so awaits resume on the GTK thread.</summary>
    public int RunWithSynchronizationContext(string[]? args)
    {
        SynchronizationContext? previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new GLib.Internal.MainLoopSynchronizationContext());
        try
        {
            return g_application_run(Handle.DangerousGetHandle(), args?.Length ?? 0, args);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    [DllImport(Lib.Gio)] private static extern bool g_application_register(IntPtr app, IntPtr cancellable, out IntPtr error);
    [DllImport(Lib.Gio)] private static extern bool g_application_get_is_remote(IntPtr app);
    [DllImport(Lib.Gio)] private static extern int g_application_run(IntPtr app, int argc, string[]? argv);
    [DllImport(Lib.Gio)] private static extern void g_action_group_activate_action(IntPtr group, string name, IntPtr parameter);
    [DllImport(Lib.Gio)] private static extern void g_action_map_add_action(IntPtr map, IntPtr action);
}
