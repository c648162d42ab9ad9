// Stands in for the GirCore GTK 4 binding: GType -> C# wrapper class factory.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using static GirCore.GObjectNative;

namespace GirCore;

/// <summary>Marks a wrapper class or interface with the C function that returns its GType
/// (e.g. "gtk_label_get_type"). For an interface, <see cref="Impl"/> names the internal class used
/// to wrap an object whose nearest registered class does not implement the interface.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, Inherited = false)]
internal sealed class GTypeAttribute : Attribute
{
    public GTypeAttribute(string getTypeFunction) => GetTypeFunction = getTypeFunction;
    public string GetTypeFunction { get; }
    public System.Type? Impl { get; init; }
}

internal static unsafe class TypeRegistry
{
    private static readonly object Lock = new();
    private static Dictionary<nuint, System.Type>? _classes;
    private static List<(nuint GType, System.Type Iface, System.Type? Impl)>? _interfaces;
    private static readonly ConcurrentDictionary<(nuint, System.Type), System.Type> Cache = new();
    private static IntPtr[]? _libs;

    /// <summary>Calls a *_get_type function by name; 0 when the library lacks it (newer GTK API).</summary>
    public static nuint GetType(string function)
    {
        _libs ??= Lib.All.Select(n => NativeLibrary.TryLoad(n, out IntPtr h) ? h : IntPtr.Zero).ToArray();
        foreach (IntPtr lib in _libs)
        {
            if (lib != IntPtr.Zero && NativeLibrary.TryGetExport(lib, function, out IntPtr fn))
                return ((delegate* unmanaged<nuint>)fn)();
        }
        return 0;
    }

    private static void EnsureLoaded()
    {
        if (_classes is not null)
            return;
        lock (Lock)
        {
            if (_classes is not null)
                return;
            var classes = new Dictionary<nuint, System.Type>();
            var interfaces = new List<(nuint, System.Type, System.Type?)>();
            foreach (System.Type t in typeof(TypeRegistry).Assembly.GetTypes())
            {
                var attr = t.GetCustomAttribute<GTypeAttribute>(inherit: false);
                if (attr is null)
                    continue;
                nuint gtype = GetType(attr.GetTypeFunction);
                if (gtype == 0)
                    continue;
                if (t.IsInterface)
                    interfaces.Add((gtype, t, attr.Impl));
                else
                    classes[gtype] = t;
            }
            _interfaces = interfaces;
            _classes = classes;
        }
    }

    /// <summary>The C# class for a native instance type: the nearest registered ancestor class,
    /// replaced by an interface's Impl class when the instance implements a registered interface
    /// that class lacks. <paramref name="hint"/> is the type the caller asked for.</summary>
    public static System.Type WrapperTypeFor(nuint gtype, System.Type hint)
    {
        return Cache.GetOrAdd((gtype, hint), key =>
        {
            EnsureLoaded();
            System.Type cls = typeof(GObject.Object);
            for (nuint t = key.Item1; t != 0; t = g_type_parent(t))
            {
                if (_classes!.TryGetValue(t, out System.Type? found))
                {
                    cls = found;
                    break;
                }
            }
            foreach (var (ifaceType, iface, impl) in _interfaces!)
            {
                if (impl is null || iface.IsAssignableFrom(cls) || !g_type_is_a(key.Item1, ifaceType))
                    continue;
                if (cls.IsAssignableFrom(impl))
                    cls = impl;
            }
            if (!key.Item2.IsAssignableFrom(cls) && key.Item2.IsClass && !key.Item2.IsAbstract
                && typeof(GObject.Object).IsAssignableFrom(key.Item2))
                cls = key.Item2;
            return cls;
        });
    }
}
