// Stands in for the GirCore GTK 4 binding: Gio.Internal (wrappers of unknown Gio objects and the
// one-shot native GAsyncReadyCallback used with raw *_async calls).
using System.Runtime.InteropServices;
using GirCore;

namespace Gio.Internal;

internal class FileObject : GObject.Object, File
{
    protected internal FileObject(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }
}

internal class ListModelObject : GObject.Object, ListModel
{
    protected internal ListModelObject(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }
}

internal class AsyncResultObject : GObject.Object, AsyncResult
{
    protected internal AsyncResultObject(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }
}

/// <summary>Wraps an AsyncReadyCallback into a native GAsyncReadyCallback that runs once: it stays
/// rooted until GLib calls it, wraps the source object and the GAsyncResult, then frees itself.</summary>
public sealed class AsyncReadyCallbackAsyncHandler
{
    private delegate void NativeAsyncReady(IntPtr sourceObject, IntPtr res, IntPtr data);

    private readonly AsyncReadyCallback _callback;
    private readonly NativeAsyncReady _native;
    private GCHandle _self;

    public AsyncReadyCallbackAsyncHandler(AsyncReadyCallback callback)
    {
        _callback = callback;
        _native = Invoke;
        NativeCallback = Marshal.GetFunctionPointerForDelegate(_native);
        _self = GCHandle.Alloc(this);
    }

    public IntPtr NativeCallback { get; }

    private void Invoke(IntPtr sourceObject, IntPtr res, IntPtr data)
    {
        try
        {
            _callback(ObjectMapper.Wrap<GObject.Object>(sourceObject, owned: false),
                ObjectMapper.Wrap<AsyncResult>(res, owned: false)!, data);
        }
        catch (Exception e)
        {
            GLib.UnhandledException.Raise(e);
        }
        finally
        {
            if (_self.IsAllocated)
                _self.Free();
        }
    }
}
