// Stands in for the GirCore GTK 4 binding: GLib main-loop sources (idle, timeout).
using System.Runtime.InteropServices;
using static GirCore.GObjectNative;

namespace GLib;

public delegate bool SourceFunc();

public static class Constants
{
    public const int PRIORITY_DEFAULT = 0;
}

public static unsafe class Functions
{
    /// <summary>g_idle_add_full: runs <paramref name="function"/> on the main loop until it returns
    /// false. Safe to call from any thread.</summary>
    public static uint IdleAdd(int priority, SourceFunc function)
    {
        GCHandle gc = GCHandle.Alloc(function);
        return g_idle_add_full(priority, &Invoke, GCHandle.ToIntPtr(gc), &Free);
    }

    /// <summary>g_timeout_add_full: runs <paramref name="function"/> every <paramref name="interval"/>
    /// milliseconds until it returns false. Safe to call from any thread.</summary>
    public static uint TimeoutAdd(int priority, uint interval, SourceFunc function)
    {
        GCHandle gc = GCHandle.Alloc(function);
        return g_timeout_add_full(priority, interval, &Invoke, GCHandle.ToIntPtr(gc), &Free);
    }

    public static bool SourceRemove(uint tag) => g_source_remove(tag);

    [UnmanagedCallersOnly]
    private static int Invoke(IntPtr data)
    {
        try
        {
            return ((SourceFunc)GCHandle.FromIntPtr(data).Target!)() ? 1 : 0;
        }
        catch (Exception e)
        {
            UnhandledException.Raise(e);
            return 0;
        }
    }

    [UnmanagedCallersOnly]
    private static void Free(IntPtr data) => GCHandle.FromIntPtr(data).Free();
}
