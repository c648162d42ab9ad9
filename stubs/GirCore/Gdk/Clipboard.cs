// Stands in for the GirCore GTK 4 binding: Gdk.Clipboard, Gdk.ContentFormats and Gdk.Internal.Clipboard.
using System.Runtime.InteropServices;
using GirCore;
using static GirCore.GObjectNative;

namespace Gdk;

/// <summary>
/// Only these clipboard calls exist in this stub, whereas GdkClipboard also offers setting content
/// or a texture, storing, and reading values or streams.
/// </summary>
[GType("gdk_clipboard_get_type")]
public unsafe class Clipboard : GObject.Object
{
    protected internal Clipboard(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    public void SetText(string? text) => gdk_clipboard_set_text(Handle.DangerousGetHandle(), text);

    public bool IsLocal() => gdk_clipboard_is_local(Handle.DangerousGetHandle());

    public ContentProvider? GetContent() => Wrap<ContentProvider>(gdk_clipboard_get_content(Handle.DangerousGetHandle()));

    public ContentFormats? GetFormats()
    {
        IntPtr f = gdk_clipboard_get_formats(Handle.DangerousGetHandle());
        return f == IntPtr.Zero ? null : new ContentFormats(f, owned: false);
    }

    /// <summary>gdk_clipboard_read_text_async/_finish; faults with GLib.GException on error.</summary>
    public Task<string?> ReadTextAsync()
    {
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        GCHandle gc = GCHandle.Alloc(tcs);
        gdk_clipboard_read_text_async(Handle.DangerousGetHandle(), IntPtr.Zero, &ReadTextDone, GCHandle.ToIntPtr(gc));
        return tcs.Task;
    }

    [UnmanagedCallersOnly]
    private static void ReadTextDone(IntPtr source, IntPtr res, IntPtr data)
    {
        GCHandle gc = GCHandle.FromIntPtr(data);
        var tcs = (TaskCompletionSource<string?>)gc.Target!;
        gc.Free();
        try
        {
            IntPtr s = gdk_clipboard_read_text_finish(source, res, out IntPtr error);
            ThrowOnError(error);
            tcs.TrySetResult(Utf8Free(s));
        }
        catch (Exception e)
        {
            tcs.TrySetException(e);
        }
    }

    /// <summary>gdk_clipboard_read_texture_finish; throws GLib.GException on error.</summary>
    public Texture? ReadTextureFinish(Gio.AsyncResult result)
    {
        IntPtr t = gdk_clipboard_read_texture_finish(Handle.DangerousGetHandle(), PtrOf(result), out IntPtr error);
        ThrowOnError(error);
        return Wrap<Texture>(t, owned: true);
    }

    [DllImport(Lib.Gtk)] private static extern void gdk_clipboard_set_text(IntPtr clipboard, string? text);
    [DllImport(Lib.Gtk)] private static extern bool gdk_clipboard_is_local(IntPtr clipboard);
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_clipboard_get_content(IntPtr clipboard);
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_clipboard_get_formats(IntPtr clipboard);
    [DllImport(Lib.Gtk)] private static extern void gdk_clipboard_read_text_async(IntPtr clipboard, IntPtr cancellable, delegate* unmanaged<IntPtr, IntPtr, IntPtr, void> callback, IntPtr data);
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_clipboard_read_text_finish(IntPtr clipboard, IntPtr result, out IntPtr error);
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_clipboard_read_texture_finish(IntPtr clipboard, IntPtr result, out IntPtr error);
}

/// <summary>GdkContentFormats (a refcounted boxed type).</summary>
public sealed class ContentFormats
{
    /// <summary>
    /// Only MIME type and GType lookups exist here, whereas GdkContentFormats also offers union,
    /// GType listing and conversion to a string.
    /// </summary>
    internal ContentFormats(IntPtr ptr, bool owned) => Ptr = owned ? ptr : gdk_content_formats_ref(ptr);

    // Its reference count is not atomic: drop it on the main loop.
    ~ContentFormats()
    {
        IntPtr p = Ptr;
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
        {
            gdk_content_formats_unref(p);
            return false;
        });
    }

    internal IntPtr Ptr { get; }

    public bool ContainMimeType(string mimeType) => gdk_content_formats_contain_mime_type(Ptr, mimeType);

    public bool ContainGtype(GObject.Type type) => gdk_content_formats_contain_gtype(Ptr, type.Value);

    /// <summary>The MIME types (null when there are none).</summary>
    public string[]? GetMimeTypes(out nuint nMimeTypes)
    {
        IntPtr arr = gdk_content_formats_get_mime_types(Ptr, out nMimeTypes);
        if (arr == IntPtr.Zero)
            return null;
        var result = new string[(int)nMimeTypes];
        for (int i = 0; i < result.Length; i++)
            result[i] = Utf8(Marshal.ReadIntPtr(arr, i * IntPtr.Size)) ?? string.Empty;
        return result;
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_content_formats_ref(IntPtr formats);
    [DllImport(Lib.Gtk)] private static extern void gdk_content_formats_unref(IntPtr formats);
    [DllImport(Lib.Gtk)] private static extern bool gdk_content_formats_contain_mime_type(IntPtr formats, string mimeType);
    [DllImport(Lib.Gtk)] private static extern bool gdk_content_formats_contain_gtype(IntPtr formats, nuint type);
    [DllImport(Lib.Gtk)] private static extern IntPtr gdk_content_formats_get_mime_types(IntPtr formats, out nuint n);
}
