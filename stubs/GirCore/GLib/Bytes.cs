// Stands in for the GirCore GTK 4 binding: GLib.Bytes over GBytes*.
using System.Runtime.InteropServices;
using GirCore;

namespace GLib;

public sealed unsafe class Bytes : IDisposable
{
    private IntPtr _ptr;

    internal Bytes(IntPtr ptr) => _ptr = ptr; // takes a full reference

    ~Bytes() => Release();

    internal IntPtr Ptr => _ptr;

    public static Bytes New(ReadOnlySpan<byte> data)
    {
        fixed (byte* p = data)
            return new Bytes(g_bytes_new(p, (nuint)data.Length));
    }

    public nuint GetSize() => g_bytes_get_size(_ptr);

    public IntPtr GetRegion(nuint elementSize, nuint offset, nuint nElements) =>
        g_bytes_get_region(_ptr, elementSize, offset, nElements);

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    private void Release()
    {
        IntPtr p = Interlocked.Exchange(ref _ptr, IntPtr.Zero);
        if (p != IntPtr.Zero)
            g_bytes_unref(p);
    }

    [DllImport(Lib.GLib)] private static extern IntPtr g_bytes_new(byte* data, nuint size);
    [DllImport(Lib.GLib)] private static extern nuint g_bytes_get_size(IntPtr bytes);
    [DllImport(Lib.GLib)] private static extern IntPtr g_bytes_get_region(IntPtr bytes, nuint elementSize, nuint offset, nuint nElements);
    [DllImport(Lib.GLib)] private static extern void g_bytes_unref(IntPtr bytes);
}
