// Stands in for the GirCore GTK 4 binding: one C# object per native GObject.
// Each wrapper holds one toggle reference on its object. While anybody else (a parent widget, GTK's
// list of toplevels, a controller's widget, ...) holds a reference, the wrapper is rooted strongly,
// so managed subclasses and their signal handlers live as long as the native object. When only our
// toggle reference is left the wrapper is rooted weakly; once the GC has collected it, the toggle
// reference is dropped on the GLib main loop and the native object dies.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using static GirCore.GObjectNative;

namespace GirCore;

internal static unsafe class ObjectMapper
{
    private sealed class Entry
    {
        public GCHandle Weak;           // weak handle to the wrapper; its IntPtr is the toggle-ref data
        public GObject.Object? Strong;  // set while others hold references
    }

    private static readonly object Lock = new();
    private static readonly Dictionary<IntPtr, Entry> Map = new();
    private static readonly ConcurrentQueue<(IntPtr Obj, IntPtr Data)> PendingRelease = new();
    private static int _drainScheduled;

    /// <summary>Returns the wrapper of a native object: the existing one, or a new instance of the
    /// nearest registered C# class (see TypeRegistry). NULL gives null. <paramref name="owned"/> tells
    /// whether the caller hands over a full reference (transfer full).</summary>
    public static T? Wrap<T>(IntPtr ptr, bool owned) where T : class
    {
        if (ptr == IntPtr.Zero)
            return null;
        GObject.Object? existing = Lookup(ptr);
        if (existing is not null)
        {
            if (owned && !g_object_is_floating(ptr))
                g_object_unref(ptr);
            return existing as T ?? throw new InvalidCastException(
                $"{existing.GetType().FullName} is not a {typeof(T).FullName}");
        }
        System.Type type = TypeRegistry.WrapperTypeFor(TypeOf(ptr), typeof(T));
        var obj = (GObject.Object)Activator.CreateInstance(type,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
            new object[] { ptr, owned }, null)!;
        return obj as T ?? throw new InvalidCastException($"{type.FullName} is not a {typeof(T).FullName}");
    }

    public static GObject.Object? Lookup(IntPtr ptr)
    {
        lock (Lock)
            return Map.TryGetValue(ptr, out Entry? e) ? e.Weak.Target as GObject.Object : null;
    }

    /// <summary>Called by the wrapping constructor of GObject.Object: takes our reference, turns it
    /// into the toggle reference and records the wrapper.</summary>
    public static IntPtr Attach(GObject.Object wrapper, IntPtr ptr, bool owned)
    {
        if (ptr == IntPtr.Zero)
            throw new InvalidOperationException($"The native constructor of {wrapper.GetType().Name} returned NULL");

        // Take exactly one reference of our own: sink a floating one; a non-floating widget
        // (a window GTK keeps, a child a parent keeps) belongs to someone else, so add one.
        if (g_object_is_floating(ptr))
            g_object_ref_sink(ptr);
        else if (!owned || g_type_is_a(TypeOf(ptr), g_initially_unowned_get_type()))
            g_object_ref(ptr);

        var entry = new Entry { Strong = wrapper };
        entry.Weak = GCHandle.Alloc(wrapper, GCHandleType.Weak);
        lock (Lock)
            Map[ptr] = entry;
        g_object_add_toggle_ref(ptr, &ToggleNotify, GCHandle.ToIntPtr(entry.Weak));
        g_object_unref(ptr); // the toggle reference now stands for our reference
        return GCHandle.ToIntPtr(entry.Weak);
    }

    [UnmanagedCallersOnly]
    private static void ToggleNotify(IntPtr data, IntPtr obj, int isLastRef)
    {
        lock (Lock)
        {
            if (!Map.TryGetValue(obj, out Entry? e) || GCHandle.ToIntPtr(e.Weak) != data)
                return;
            e.Strong = isLastRef != 0 ? null : e.Weak.Target as GObject.Object;
        }
    }

    /// <summary>Drops the wrapper's toggle reference (Dispose or finalisation of the handle). The
    /// native unref runs on the GLib main loop.</summary>
    public static void Release(IntPtr ptr, IntPtr data)
    {
        lock (Lock)
        {
            if (Map.TryGetValue(ptr, out Entry? e) && GCHandle.ToIntPtr(e.Weak) == data)
            {
                e.Strong = null;
                Map.Remove(ptr);
            }
        }
        PendingRelease.Enqueue((ptr, data));
        if (Interlocked.Exchange(ref _drainScheduled, 1) == 0)
            g_idle_add_full(0, &Drain, IntPtr.Zero, null);
    }

    [UnmanagedCallersOnly]
    private static int Drain(IntPtr _)
    {
        Interlocked.Exchange(ref _drainScheduled, 0);
        while (PendingRelease.TryDequeue(out var item))
        {
            g_object_remove_toggle_ref(item.Obj, &ToggleNotify, item.Data);
            GCHandle.FromIntPtr(item.Data).Free();
        }
        return 0;
    }

    /// <summary>g_object_new with construct properties (names looked up on the class).</summary>
    public static IntPtr New(nuint gtype, GObject.ConstructArgument[]? args)
    {
        int n = args?.Length ?? 0;
        if (n == 0)
            return g_object_new_with_properties(gtype, 0, null, null);
        IntPtr klass = g_type_class_ref(gtype);
        var names = new IntPtr[n];
        GValue* values = stackalloc GValue[n];
        try
        {
            for (int i = 0; i < n; i++)
            {
                IntPtr pspec = g_object_class_find_property(klass, args![i].Name);
                if (pspec == IntPtr.Zero)
                    throw new ArgumentException($"{Utf8(g_type_name(gtype))} has no property '{args[i].Name}'");
                names[i] = Marshal.StringToCoTaskMemUTF8(args[i].Name);
                values[i] = default;
                g_value_init(&values[i], ParamSpecValueType(pspec));
                GValues.Set(&values[i], args[i].Value);
            }
            return g_object_new_with_properties(gtype, (uint)n, names, values);
        }
        finally
        {
            for (int i = 0; i < n; i++)
            {
                if (names[i] != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(names[i]);
                    g_value_unset(&values[i]);
                }
            }
            g_type_class_unref(klass);
        }
    }

    // GParamSpec: GTypeInstance, name, flags (+pad), value_type, owner_type.
    public static nuint ParamSpecValueType(IntPtr pspec) => *(nuint*)(pspec + 3 * IntPtr.Size);
    public static uint ParamSpecFlags(IntPtr pspec) => *(uint*)(pspec + 2 * IntPtr.Size);
}
