// Stands in for the GirCore GTK 4 binding: GObject.Object, the base of every wrapper.
using System.Runtime.InteropServices;
using GirCore;
using static GirCore.GObjectNative;

namespace GObject;

[GType("g_object_get_type")]
public class Object : IDisposable
{
    /// <summary>Wraps a native object (one wrapper per object; use ObjectMapper.Wrap to get the
    /// existing wrapper of a pointer). <paramref name="ownsRef"/>: the caller hands over a full
    /// reference (transfer full); floating references are always sunk.</summary>
    protected internal Object(IntPtr ptr, bool ownsRef)
    {
        Handle = new Internal.ObjectHandle(ptr);
        Handle.Data = ObjectMapper.Attach(this, ptr, ownsRef);
    }

    /// <summary>Creates a new native object of <paramref name="type"/> with g_object_new.</summary>
    protected Object(Type type, params ConstructArgument[] constructArguments)
        : this(ObjectMapper.New(type.Value, constructArguments), true)
    {
    }

    /// <summary>The native GObject*.</summary>
    public Internal.ObjectHandle Handle { get; }

    internal List<SignalConnection> Connections { get; } = new();

    public event SignalHandler<Object, NotifySignalArgs>? OnNotify
    {
        add => AddSignal("notify", value);
        remove => RemoveSignal("notify", value);
    }

    public void Dispose()
    {
        Handle.Dispose();
        GC.SuppressFinalize(this);
    }

    public class NotifySignalArgs : SignalArgs
    {
        public ParamSpec Pspec => Get<ParamSpec>(0);
    }

    // ---- helpers for the wrapper classes ----

    internal void AddSignal<TSender>(string signal, SignalHandler<TSender>? handler) where TSender : Object
    {
        if (handler is not null)
            SignalBridge.Connect(this, signal, handler, _ => { handler((TSender)this, EventArgs.Empty); return null; });
    }

    internal void AddSignal<TSender, TArgs>(string signal, SignalHandler<TSender, TArgs>? handler)
        where TSender : Object where TArgs : SignalArgs, new()
    {
        if (handler is not null)
            SignalBridge.Connect(this, signal, handler, v => { handler((TSender)this, new TArgs { Values = v }); return null; });
    }

    internal void AddSignal<TSender, TReturn>(string signal, ReturningSignalHandler<TSender, TReturn>? handler)
        where TSender : Object
    {
        if (handler is not null)
            SignalBridge.Connect(this, signal, handler, _ => handler((TSender)this, EventArgs.Empty));
    }

    internal void AddSignal<TSender, TArgs, TReturn>(string signal, ReturningSignalHandler<TSender, TArgs, TReturn>? handler)
        where TSender : Object where TArgs : SignalArgs, new()
    {
        if (handler is not null)
            SignalBridge.Connect(this, signal, handler, v => handler((TSender)this, new TArgs { Values = v }));
    }

    internal void RemoveSignal(string signal, Delegate? handler) => SignalBridge.Disconnect(this, signal, handler);

    /// <summary>Reads a GObject property (g_object_get_property).</summary>
    internal unsafe T GetProperty<T>(string name)
    {
        IntPtr ptr = Handle.DangerousGetHandle();
        IntPtr pspec = g_object_class_find_property(ClassOf(ptr), name);
        if (pspec == IntPtr.Zero)
            throw new ArgumentException($"{GetType().Name} has no property '{name}'");
        GValue v = default;
        g_value_init(&v, ObjectMapper.ParamSpecValueType(pspec));
        try
        {
            g_object_get_property(ptr, name, &v);
            return GValues.Cast<T>(GValues.ToManaged(&v));
        }
        finally
        {
            g_value_unset(&v);
        }
    }

    /// <summary>Writes a GObject property (g_object_set_property). A construct-only property
    /// cannot be set after construction: that throws InvalidOperationException.</summary>
    internal unsafe void SetProperty(string name, object? value)
    {
        IntPtr ptr = Handle.DangerousGetHandle();
        IntPtr pspec = g_object_class_find_property(ClassOf(ptr), name);
        if (pspec == IntPtr.Zero)
            throw new ArgumentException($"{GetType().Name} has no property '{name}'");
        const uint ConstructOnly = 1 << 3;
        if ((ObjectMapper.ParamSpecFlags(pspec) & ConstructOnly) != 0)
            throw new InvalidOperationException($"Property '{name}' can only be set at construction");
        GValue v = default;
        g_value_init(&v, ObjectMapper.ParamSpecValueType(pspec));
        try
        {
            GValues.Set(&v, value);
            g_object_set_property(ptr, name, &v);
        }
        finally
        {
            g_value_unset(&v);
        }
    }

    /// <summary>The wrapper of a native pointer (null for NULL).</summary>
    internal static T? Wrap<T>(IntPtr ptr, bool owned = false) where T : class => ObjectMapper.Wrap<T>(ptr, owned);

    /// <summary>The native pointer of a wrapper (NULL for null).</summary>
    internal static IntPtr PtrOf(object? obj) => obj is Object o ? o.Handle.DangerousGetHandle() : IntPtr.Zero;
}
