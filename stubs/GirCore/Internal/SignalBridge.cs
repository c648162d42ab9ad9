// Stands in for the GirCore GTK 4 binding: one generic GClosure marshaller for every signal event.
using System.Runtime.InteropServices;
using static GirCore.GObjectNative;

namespace GirCore;

internal sealed class SignalConnection
{
    public SignalConnection(string name, Delegate handler, Func<object?[], object?> invoke)
    {
        Name = name;
        Handler = handler;
        Invoke = invoke;
    }

    public string Name { get; }
    public Delegate Handler { get; }
    public Func<object?[], object?> Invoke { get; }
    public ulong Id { get; set; }
}

internal static unsafe class SignalBridge
{
    /// <summary>Connects a closure for <paramref name="signal"/> (detailed names like
    /// "notify::text" work) on the object. The connection is kept by the wrapper, which lives as long
    /// as the native object; the closure holds only a weak handle to it.</summary>
    public static void Connect(GObject.Object obj, string signal, Delegate handler, Func<object?[], object?> invoke)
    {
        var conn = new SignalConnection(signal, handler, invoke);
        GCHandle gc = GCHandle.Alloc(conn, GCHandleType.Weak);
        IntPtr data = GCHandle.ToIntPtr(gc);
        IntPtr closure = g_closure_new_simple((uint)(IntPtr.Size == 8 ? 32 : 16), data);
        g_closure_set_marshal(closure, &Marshaller);
        g_closure_add_finalize_notifier(closure, data, &FinalizeNotify);
        conn.Id = g_signal_connect_closure(obj.Handle.DangerousGetHandle(), signal, closure, false);
        if (conn.Id != 0)
            obj.Connections.Add(conn);
    }

    public static void Disconnect(GObject.Object obj, string signal, Delegate? handler)
    {
        if (handler is null)
            return;
        SignalConnection? conn = obj.Connections.LastOrDefault(c => c.Name == signal && c.Handler.Equals(handler));
        if (conn is null)
            return;
        obj.Connections.Remove(conn);
        g_signal_handler_disconnect(obj.Handle.DangerousGetHandle(), conn.Id);
    }

    // void (*GClosureMarshal)(GClosure*, GValue* return, guint n, const GValue* params, gpointer hint, gpointer marshal_data)
    [UnmanagedCallersOnly]
    private static void Marshaller(IntPtr closure, GValue* returnValue, uint nParams, GValue* paramValues,
        IntPtr hint, IntPtr marshalData)
    {
        try
        {
            IntPtr data = *(IntPtr*)(closure + 2 * IntPtr.Size); // GClosure.data
            if (GCHandle.FromIntPtr(data).Target is not SignalConnection conn)
                return;
            var args = new object?[nParams > 0 ? nParams - 1 : 0];
            for (int i = 1; i < nParams; i++)
                args[i - 1] = GValues.ToManaged(&paramValues[i]);
            object? result = conn.Invoke(args);
            if (returnValue != null && returnValue->GType != 0 && result is not null)
                GValues.Set(returnValue, result);
        }
        catch (Exception e)
        {
            GLib.UnhandledException.Raise(e);
        }
    }

    [UnmanagedCallersOnly]
    private static void FinalizeNotify(IntPtr data, IntPtr closure) => GCHandle.FromIntPtr(data).Free();
}
