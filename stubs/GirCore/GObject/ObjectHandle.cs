// Stands in for the GirCore GTK 4 binding: the SafeHandle over a wrapper's GObject*.
using System.Runtime.InteropServices;

namespace GObject.Internal;

/// <summary>SafeHandle over the real GObject*. Releasing it (Dispose of the wrapper, or the
/// finaliser once the wrapper is gone) drops the wrapper's reference on the main loop.</summary>
public class ObjectHandle : SafeHandle
{
    internal ObjectHandle(IntPtr ptr) : base(IntPtr.Zero, ownsHandle: true) => SetHandle(ptr);

    internal IntPtr Data { get; set; }

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        if (Data != IntPtr.Zero)
            GirCore.ObjectMapper.Release(handle, Data);
        return true;
    }
}
