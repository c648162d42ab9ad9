// Stands in for the GirCore GTK 4 binding: Gtk.FileDialog (GTK 4.10 API) built on GtkFileChooserNative,
// which GTK 4.8 has, and Gtk.FileFilter / Gtk.Filter.
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_filter_get_type")]
public class Filter : GObject.Object
{
    protected internal Filter(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }
}

[GType("gtk_file_filter_get_type")]
public class FileFilter : Filter
{
    protected internal FileFilter(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static FileFilter New() => new(gtk_file_filter_new(), true);

    public void SetName(string? name) => gtk_file_filter_set_name(Handle.DangerousGetHandle(), name);
    public void AddMimeType(string mimeType) => gtk_file_filter_add_mime_type(Handle.DangerousGetHandle(), mimeType);
    public void AddPattern(string pattern) => gtk_file_filter_add_pattern(Handle.DangerousGetHandle(), pattern);
    public void AddSuffix(string suffix) => gtk_file_filter_add_suffix(Handle.DangerousGetHandle(), suffix);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_file_filter_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_file_filter_set_name(IntPtr f, string? name);
    [DllImport(Lib.Gtk)] private static extern void gtk_file_filter_add_mime_type(IntPtr f, string mime);
    [DllImport(Lib.Gtk)] private static extern void gtk_file_filter_add_pattern(IntPtr f, string pattern);
    [DllImport(Lib.Gtk)] private static extern void gtk_file_filter_add_suffix(IntPtr f, string suffix);
}

/// <summary>
/// A file picker with GtkFileDialog's shape. The settings are kept here; each *Async call shows a
/// modal GtkFileChooserNative (the portal or GTK's own chooser) and completes with the chosen file(s).
/// Like GtkFileDialog, a dismissed chooser faults the task (GLib.GException "Dismissed by user").
/// </summary>
[GType("gtk_file_dialog_get_type")]
public class FileDialog : GObject.Object
{
    private const int ActionOpen = 0;
    private const int ActionSave = 1;
    private const int ResponseAccept = -3;

    // GtkNativeDialog is not kept alive by GTK while shown: the open choosers are rooted here.
    private static readonly HashSet<ChooserNative> Showing = new();

    private string? _title;
    private string? _acceptLabel;
    private string? _initialName;
    private FileFilter? _defaultFilter;

    protected internal FileDialog(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    private FileDialog() : base(g_object_new_with_properties(ObjectType(), 0, IntPtr.Zero, IntPtr.Zero), true) { }

    /// <summary>The native object behind the managed settings: a plain GObject (GtkFileDialog is 4.10).</summary>
    private static nuint ObjectType() => TypeRegistry.GetType("g_object_get_type");

    public static FileDialog New() => new();

    /// <summary>
    /// These setters only keep the value in a field that the next *Async call reads. Unlike
    /// GirCore's FileDialog, nothing is written to a native title, accept-label, initial-name or
    /// default-filter property, because the native object here is a plain GObject.
    /// </summary>
    public void SetTitle(string title) => _title = title;
    public void SetAcceptLabel(string? acceptLabel) => _acceptLabel = acceptLabel;
    public void SetInitialName(string? name) => _initialName = name;
    public void SetDefaultFilter(FileFilter? filter) => _defaultFilter = filter;

    public Task<Gio.File?> OpenAsync(Window? parent)
        => Show(parent, ActionOpen, false, c => Wrap<Gio.File>(gtk_file_chooser_get_file(c), owned: true));

    public Task<Gio.File?> SaveAsync(Window? parent)
        => Show(parent, ActionSave, false, c => Wrap<Gio.File>(gtk_file_chooser_get_file(c), owned: true));

    public Task<Gio.ListModel?> OpenMultipleAsync(Window? parent)
        => Show(parent, ActionOpen, true, c => Wrap<Gio.ListModel>(gtk_file_chooser_get_files(c), owned: true));

    private Task<T?> Show<T>(Window? parent, int action, bool multiple, Func<IntPtr, T?> result) where T : class
    {
        var done = new TaskCompletionSource<T?>();
        var chooser = new ChooserNative(gtk_file_chooser_native_new(_title, PtrOf(parent), action, _acceptLabel, null), true);
        IntPtr c = chooser.Handle.DangerousGetHandle();
        if (_defaultFilter is not null)
        {
            gtk_file_chooser_add_filter(c, PtrOf(_defaultFilter));
            gtk_file_chooser_set_filter(c, PtrOf(_defaultFilter));
        }
        if (action == ActionSave && _initialName is not null)
            gtk_file_chooser_set_current_name(c, _initialName);
        if (multiple)
            gtk_file_chooser_set_select_multiple(c, true);
        gtk_native_dialog_set_modal(c, true);

        chooser.OnResponse += (_, args) =>
        {
            lock (Showing) Showing.Remove(chooser);
            try
            {
                if (args.ResponseId == ResponseAccept)
                    done.TrySetResult(result(c));
                else
                    done.TrySetException(Dismissed());
            }
            catch (Exception e)
            {
                done.TrySetException(e);
            }
            finally
            {
                gtk_native_dialog_destroy(c);
            }
        };

        lock (Showing) Showing.Add(chooser);
        gtk_native_dialog_show(c);
        return done.Task;
    }

    /// <summary>GtkFileDialog's error for a dismissed chooser: GTK_DIALOG_ERROR_DISMISSED.</summary>
    private static GLib.GException Dismissed()
        => new(g_error_new_literal(g_quark_from_string("gtk-dialog-error-quark"), 2, "Dismissed by user"));

    /// <summary>The GtkFileChooserNative of one *Async call.</summary>
    private sealed class ChooserNative : GObject.Object
    {
        public ChooserNative(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

        public event GObject.SignalHandler<ChooserNative, ResponseSignalArgs>? OnResponse
        {
            add => AddSignal("response", value);
            remove => RemoveSignal("response", value);
        }
    }

    private sealed class ResponseSignalArgs : GObject.SignalArgs
    {
        public int ResponseId => Get<int>(0);
    }

    [DllImport(Lib.GLib)] private static extern uint g_quark_from_string(string s);
    [DllImport(Lib.GLib)] private static extern IntPtr g_error_new_literal(uint domain, int code, string message);
    [DllImport(Lib.GObject)] private static extern IntPtr g_object_new_with_properties(nuint type, uint n, IntPtr names, IntPtr values);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_file_chooser_native_new(string? title, IntPtr parent, int action, string? accept, string? cancel);
    [DllImport(Lib.Gtk)] private static extern void gtk_file_chooser_add_filter(IntPtr c, IntPtr filter);
    [DllImport(Lib.Gtk)] private static extern void gtk_file_chooser_set_filter(IntPtr c, IntPtr filter);
    [DllImport(Lib.Gtk)] private static extern bool gtk_file_chooser_set_current_name(IntPtr c, string name);
    [DllImport(Lib.Gtk)] private static extern void gtk_file_chooser_set_select_multiple(IntPtr c, bool m);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_file_chooser_get_file(IntPtr c);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_file_chooser_get_files(IntPtr c);
    [DllImport(Lib.Gtk)] private static extern void gtk_native_dialog_set_modal(IntPtr d, bool m);
    [DllImport(Lib.Gtk)] private static extern void gtk_native_dialog_show(IntPtr d);
    [DllImport(Lib.Gtk)] private static extern void gtk_native_dialog_destroy(IntPtr d);
}
