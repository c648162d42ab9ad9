// Stands in for the GirCore GTK 4 binding: the Gio interfaces (Action, AsyncResult, File, ListModel).
// Members are default interface methods over the object's GObject*; an object GLib creates whose
// class is unknown (GLocalFile, GListStore, GTask) is wrapped by the internal *Object classes below.
using System.Runtime.InteropServices;
using GirCore;
using static GirCore.GObjectNative;

namespace Gio;

[GType("g_action_get_type")]
public interface Action
{
}

[GType("g_async_result_get_type", Impl = typeof(Internal.AsyncResultObject))]
public interface AsyncResult
{
}

[GType("g_file_get_type", Impl = typeof(Internal.FileObject))]
public interface File
{
    string? GetPath() => Utf8Free(g_file_get_path(((GObject.Object)this).Handle.DangerousGetHandle()));

    string? GetBasename() => Utf8Free(g_file_get_basename(((GObject.Object)this).Handle.DangerousGetHandle()));

    [DllImport(Lib.Gio)] private static extern IntPtr g_file_get_path(IntPtr file);
    [DllImport(Lib.Gio)] private static extern IntPtr g_file_get_basename(IntPtr file);
}

[GType("g_list_model_get_type", Impl = typeof(Internal.ListModelObject))]
public interface ListModel
{
    uint GetNItems() => g_list_model_get_n_items(((GObject.Object)this).Handle.DangerousGetHandle());

    GObject.Object? GetObject(uint position) =>
        ObjectMapper.Wrap<GObject.Object>(g_list_model_get_object(((GObject.Object)this).Handle.DangerousGetHandle(), position), owned: true);

    [DllImport(Lib.Gio)] private static extern uint g_list_model_get_n_items(IntPtr list);
    [DllImport(Lib.Gio)] private static extern IntPtr g_list_model_get_object(IntPtr list, uint position);
}

[GType("g_cancellable_get_type")]
public class Cancellable : GObject.Object
{
    protected internal Cancellable(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }
}

public delegate void AsyncReadyCallback(GObject.Object? sourceObject, AsyncResult res, IntPtr data);
