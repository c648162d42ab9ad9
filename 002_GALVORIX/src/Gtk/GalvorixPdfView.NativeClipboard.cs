using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GALVORIX.Services;
using Gtk;

namespace GALVORIX.Gtk;

sealed partial class GalvorixPdfView : Box
{
    /// <summary>
    /// Reads a file list or an image off the clipboard, for pasting. These two reads are
    /// bound natively; the rest of the clipboard API still goes through the bindings.
    /// </summary>
    private static class NativeClipboardRead
    {
        // The async-ready callbacks must stay reachable until GTK invokes them, or the GC can
        // collect them mid-flight and the callback lands on freed memory.
        private static readonly System.Collections.Generic.HashSet<AsyncReadyCallback> Pending = new();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void AsyncReadyCallback(IntPtr source, IntPtr result, IntPtr userData);

        [DllImport("libgtk-4.so.1")]
        private static extern void gdk_clipboard_read_value_async(
            IntPtr clipboard, nuint type, int priority, IntPtr cancellable,
            AsyncReadyCallback callback, IntPtr userData);
        [DllImport("libgtk-4.so.1")]
        private static extern IntPtr gdk_clipboard_read_value_finish(
            IntPtr clipboard, IntPtr result, out IntPtr error);

        [DllImport("libgtk-4.so.1")]
        private static extern void gdk_clipboard_read_texture_async(
            IntPtr clipboard, IntPtr cancellable, AsyncReadyCallback callback, IntPtr userData);
        [DllImport("libgtk-4.so.1")]
        private static extern IntPtr gdk_clipboard_read_texture_finish(
            IntPtr clipboard, IntPtr result, out IntPtr error);

        [DllImport("libgtk-4.so.1")]
        private static extern nuint gdk_file_list_get_type();
        [DllImport("libgtk-4.so.1")]
        private static extern IntPtr gdk_file_list_get_files(IntPtr fileList); // GSList of GFile*
        [DllImport("libgtk-4.so.1")]
        private static extern IntPtr gdk_texture_save_to_png_bytes(IntPtr texture);

        [DllImport("libgobject-2.0.so.0")]
        private static extern IntPtr g_value_get_boxed(IntPtr value);
        [DllImport("libgobject-2.0.so.0")]
        private static extern void g_object_unref(IntPtr obj);

        [DllImport("libglib-2.0.so.0")]
        private static extern IntPtr g_bytes_get_data(IntPtr bytes, out nuint size);
        [DllImport("libglib-2.0.so.0")]
        private static extern void g_bytes_unref(IntPtr bytes);
        [DllImport("libglib-2.0.so.0")]
        private static extern void g_slist_free(IntPtr list);
        [DllImport("libglib-2.0.so.0")]
        private static extern void g_error_free(IntPtr error);

        [DllImport("libgio-2.0.so.0")]
        private static extern IntPtr g_file_get_path(IntPtr file);
        [DllImport("libglib-2.0.so.0")]
        private static extern void g_free(IntPtr mem);

        /// <summary>The files held in the clipboard as local paths — empty when it holds no files.</summary>
        public static Task<System.Collections.Generic.IReadOnlyList<string>> ReadFilesAsync(IntPtr clipboardHandle)
        {
            // Continuations run asynchronously so awaiting code does not resume inline on the GTK
            // callback, inside the native call stack.
            var tcs = new TaskCompletionSource<System.Collections.Generic.IReadOnlyList<string>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            void Callback(IntPtr source, IntPtr result, IntPtr userData)
            {
                // The delegate removes itself first so it is released even when the read below
                // throws; removing it any earlier would let the GC reclaim it before GTK calls in.
                lock (Pending) Pending.Remove(Callback);
                var paths = new System.Collections.Generic.List<string>();
                try
                {
                    var value = gdk_clipboard_read_value_finish(clipboardHandle, result, out var error);
                    // A failed read, including a clipboard holding no file list, yields an empty
                    // list rather than a faulted task, so callers only ever need to check the
                    // count.
                    if (error != IntPtr.Zero) { g_error_free(error); tcs.TrySetResult(paths); return; }
                    var boxed = value == IntPtr.Zero ? IntPtr.Zero : g_value_get_boxed(value);
                    if (boxed != IntPtr.Zero)
                    {
                        var node = gdk_file_list_get_files(boxed);
                        // A GSList node is a data pointer followed by a next pointer, so the next
                        // node is read one pointer width in; the loop ends on the null tail.
                        for (var n = node; n != IntPtr.Zero; n = Marshal.ReadIntPtr(n, IntPtr.Size))
                        {
                            var file = Marshal.ReadIntPtr(n);
                            // g_file_get_path returns null for files with no local path, such as
                            // remote URIs; those entries are skipped, and each returned string is
                            // owned here and freed with g_free.
                            var cPath = file == IntPtr.Zero ? IntPtr.Zero : g_file_get_path(file);
                            if (cPath != IntPtr.Zero)
                            {
                                var path = Marshal.PtrToStringUTF8(cPath);
                                // Empty paths are dropped, so the list never contains an empty
                                // string.
                                if (!string.IsNullOrEmpty(path)) paths.Add(path);
                                g_free(cPath);
                            }
                        }
                        // Only the list nodes are freed here; the GFile objects in it are not
                        // unreffed.
                        if (node != IntPtr.Zero) g_slist_free(node);
                    }
                }
                catch { /* returns whatever was read */ }
                tcs.TrySetResult(paths);
            }
            AsyncReadyCallback callback = Callback;
            // Registered before the native call starts so the delegate is rooted for the whole
            // time GTK holds the function pointer.
            lock (Pending) Pending.Add(callback);
            gdk_clipboard_read_value_async(clipboardHandle, gdk_file_list_get_type(), 0, IntPtr.Zero, callback, IntPtr.Zero);
            return tcs.Task;
        }

        /// <summary>The clipboard's image as a PNG byte array, or null when it holds no image.</summary>
        public static Task<byte[]?> ReadTexturePngAsync(IntPtr clipboardHandle)
        {
            var tcs = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Callback(IntPtr source, IntPtr result, IntPtr userData)
            {
                lock (Pending) Pending.Remove(Callback);
                byte[]? bytes = null;
                try
                {
                    var texture = gdk_clipboard_read_texture_finish(clipboardHandle, result, out var error);
                    // The error is freed but not reported; a missing texture alone decides the
                    // null result.
                    if (error != IntPtr.Zero) g_error_free(error);
                    if (texture != IntPtr.Zero)
                    {
                        var gbytes = gdk_texture_save_to_png_bytes(texture);
                        if (gbytes != IntPtr.Zero)
                        {
                            var data = g_bytes_get_data(gbytes, out var size);
                            // A zero-length PNG gives an empty array rather than null, and the
                            // copy is skipped because the data pointer may be null.
                            bytes = new byte[(int)size];
                            if (size != 0) Marshal.Copy(data, bytes, 0, bytes.Length);
                            g_bytes_unref(gbytes);
                        }
                        // The texture returned by the finish call is owned here and released once
                        // encoded, whether or not the PNG encoding succeeded.
                        g_object_unref(texture);
                    }
                }
                catch { bytes = null; }
                tcs.TrySetResult(bytes);
            }
            AsyncReadyCallback callback = Callback;
            lock (Pending) Pending.Add(callback);
            gdk_clipboard_read_texture_async(clipboardHandle, IntPtr.Zero, callback, IntPtr.Zero);
            return tcs.Task;
        }
    }

    /// <summary>
    /// The drag state chosen on press; drag-update and drag-end events act on it, and the Pending
    /// states only turn into a move or resize once the pointer actually travels.
    /// </summary>
    private enum BrowseDrag
    {
        None,
        MoveOverlay,       // dragging an image to a new position
        ResizeOverlay,     // dragging the corner toggle to resize an image
        MovePending,       // pressed on an image — undecided whether a click or a drag
        ResizePending,     // pressed on the corner toggle — undecided
        MaybeDeselect,     // pressed on bare page — a plain click deselects, a drag does nothing
        DeleteBadge,       // pressed the delete badge — a plain click removes the image
        PlacedText,        // held a placed text overlay: drags move, plain clicks open the editor
        SelectText,        // dragging out a text range on the page (or word-selecting on double-click)
        CropHandle,        // dragging a crop-mode marker — corner (both axes) or an edge (one axis)
        Consumed,          // this press's drag was handled elsewhere — its drag-update/end events are ignored
        PictureBadge,      // pressed the Edit▾ badge — plain click toggles the picture menu
        ShapeDraw,         // dragging out a new shape
        ShapeEdit,         // dragging an existing shape (move or resize handle)
        ShapeBadge,        // pressed the delete/edit badge of the selected shape
        EditTextPress,     // Edit text mode: pressed on a word (maybe an edit gesture),
                           // in a paragraph, or on empty page
        EditTextBlock,     // dragging out a paragraph selection — keyboard then edits the
                           // whole paragraph with preserved formatting
    }

    /// <summary>A toolbar glyph rendered on a transparent grid, recoloured on demand.</summary>
    private sealed class GlyphIcon
    {
        /// <param name="size">The logical point size the glyph is displayed at.</param>
        public GlyphIcon(ToolbarGlyph glyph, int size)
        {
            Glyph = glyph;
            Size = size;
            Image = new Image
            {
                Valign = Align.Center,
                Halign = Align.Center,
            };
            Image.SetPixelSize(size);
            Sync();
        }

        public Image Image { get; }
        public ToolbarGlyph Glyph { get; private set; }
        public int Size { get; }
        public bool OnAccent { get; private set; }

        /// <summary>Switch glyph — only repaints when the glyph actually changed.</summary>
        public void Set(ToolbarGlyph glyph)
        {
            // Rasterising is skipped when nothing changed, since each Sync renders and decodes a
            // fresh PNG.
            if (glyph == Glyph) return;
            Glyph = glyph;
            Sync();
        }

        public void SetOnAccent(bool onAccent)
        {
            if (onAccent == OnAccent) return;
            OnAccent = onAccent;
            Sync();
        }

        /// <summary>Re-rasters against the widget's live device density, so
        /// scaled/HiDPI displays ask for enough pixels.</summary>
        public void Sync()
        {
            var palette = GalvorixTheme.Palette;
            var colour = OnAccent ? palette.OnAccent : palette.Text;
            // At least twice the logical size is always rasterised, so a 16-point glyph on a
            // scale-1 display renders at 32 pixels and at 64 on a scale-2 display.
            var scale = 2;
            // The scale query may throw before the widget is realised; the default of 2 is kept
            // then.
            try { scale = Math.Max(2, Image.GetScaleFactor() * 2); } catch { }
            var texture = DecodeTexture(ToolbarGlyphs.RenderPng(Glyph, colour, Size * scale));
            // A failed decode keeps the previous paintable instead of blanking the icon.
            if (texture != null) Image.SetFromPaintable(texture);
            // Glyphs on the accent colour are drawn fully opaque; on the plain background they are
            // slightly dimmed.
            Image.Opacity = OnAccent ? 1.0 : 0.85;
        }
    }
}
