// Stands in for the GirCore GTK 4 binding: printing (PrintOperation, PrintContext, PageSetup,
// PrintSettings).
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_print_operation_get_type")]
public class PrintOperation : GObject.Object
{
    protected internal PrintOperation(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static PrintOperation New() => new(gtk_print_operation_new(), true);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void SetAllowAsync(bool allowAsync) => gtk_print_operation_set_allow_async(Ptr, allowAsync);
    public void SetCurrentPage(int currentPage) => gtk_print_operation_set_current_page(Ptr, currentPage);
    public void SetDeferDrawing() => gtk_print_operation_set_defer_drawing(Ptr);
    public void DrawPageFinish() => gtk_print_operation_draw_page_finish(Ptr);
    public void SetEmbedPageSetup(bool embed) => gtk_print_operation_set_embed_page_setup(Ptr, embed);
    public void SetJobName(string jobName) => gtk_print_operation_set_job_name(Ptr, jobName);
    public void SetNPages(int nPages) => gtk_print_operation_set_n_pages(Ptr, nPages);
    public void SetShowProgress(bool showProgress) => gtk_print_operation_set_show_progress(Ptr, showProgress);
    public void SetUnit(Unit unit) => gtk_print_operation_set_unit(Ptr, (int)unit);
    public void SetUseFullPage(bool fullPage) => gtk_print_operation_set_use_full_page(Ptr, fullPage);
    public void SetPrintSettings(PrintSettings? printSettings) => gtk_print_operation_set_print_settings(Ptr, PtrOf(printSettings));
    public PrintSettings? GetPrintSettings() => Wrap<PrintSettings>(gtk_print_operation_get_print_settings(Ptr));

    /// <summary>gtk_print_operation_run; a GError is thrown as GLib.GException.</summary>
    public PrintOperationResult Run(PrintOperationAction action, Window? parent)
    {
        var result = gtk_print_operation_run(Ptr, (int)action, PtrOf(parent), out var error);
        GObjectNative.ThrowOnError(error);
        return (PrintOperationResult)result;
    }

    /// <summary>Throws the error of an operation that ended with PrintOperationResult.Error.</summary>
    public void GetError()
    {
        gtk_print_operation_get_error(Ptr, out var error);
        GObjectNative.ThrowOnError(error);
    }

    public event GObject.SignalHandler<PrintOperation, RequestPageSetupSignalArgs>? OnRequestPageSetup
    {
        add => AddSignal("request-page-setup", value);
        remove => RemoveSignal("request-page-setup", value);
    }

    public event GObject.SignalHandler<PrintOperation, DrawPageSignalArgs>? OnDrawPage
    {
        add => AddSignal("draw-page", value);
        remove => RemoveSignal("draw-page", value);
    }

    public event GObject.SignalHandler<PrintOperation, DoneSignalArgs>? OnDone
    {
        add => AddSignal("done", value);
        remove => RemoveSignal("done", value);
    }

    public class RequestPageSetupSignalArgs : GObject.SignalArgs
    {
        public PrintContext Context => Get<PrintContext>(0);
        public int PageNr => Get<int>(1);
        public PageSetup Setup => Get<PageSetup>(2);
    }

    public class DrawPageSignalArgs : GObject.SignalArgs
    {
        public PrintContext Context => Get<PrintContext>(0);
        public int PageNr => Get<int>(1);
    }

    public class DoneSignalArgs : GObject.SignalArgs
    {
        public PrintOperationResult Result => Get<PrintOperationResult>(0);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_print_operation_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_allow_async(IntPtr op, bool a);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_current_page(IntPtr op, int p);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_defer_drawing(IntPtr op);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_draw_page_finish(IntPtr op);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_embed_page_setup(IntPtr op, bool e);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_job_name(IntPtr op, string name);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_n_pages(IntPtr op, int n);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_show_progress(IntPtr op, bool s);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_unit(IntPtr op, int unit);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_use_full_page(IntPtr op, bool f);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_set_print_settings(IntPtr op, IntPtr s);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_print_operation_get_print_settings(IntPtr op);
    [DllImport(Lib.Gtk)] private static extern int gtk_print_operation_run(IntPtr op, int action, IntPtr parent, out IntPtr error);
    [DllImport(Lib.Gtk)] private static extern void gtk_print_operation_get_error(IntPtr op, out IntPtr error);
}

[GType("gtk_print_context_get_type")]
public class PrintContext : GObject.Object
{
    protected internal PrintContext(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    /// <summary>The context's cairo_t (GTK keeps it; the wrapper holds its own reference).</summary>
    public Cairo.Context GetCairoContext() => new(gtk_print_context_get_cairo_context(Handle.DangerousGetHandle()), false);
    public double GetWidth() => gtk_print_context_get_width(Handle.DangerousGetHandle());
    public double GetHeight() => gtk_print_context_get_height(Handle.DangerousGetHandle());

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_print_context_get_cairo_context(IntPtr c);
    [DllImport(Lib.Gtk)] private static extern double gtk_print_context_get_width(IntPtr c);
    [DllImport(Lib.Gtk)] private static extern double gtk_print_context_get_height(IntPtr c);
}

[GType("gtk_page_setup_get_type")]
public class PageSetup : GObject.Object
{
    /// <summary>
    /// Only the orientation is exposed. GirCore's PageSetup also covers paper size and margins.
    /// </summary>
    protected internal PageSetup(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public PageOrientation GetOrientation() => (PageOrientation)gtk_page_setup_get_orientation(Handle.DangerousGetHandle());
    public void SetOrientation(PageOrientation orientation) => gtk_page_setup_set_orientation(Handle.DangerousGetHandle(), (int)orientation);

    [DllImport(Lib.Gtk)] private static extern int gtk_page_setup_get_orientation(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_page_setup_set_orientation(IntPtr s, int o);
}

[GType("gtk_print_settings_get_type")]
public class PrintSettings : GObject.Object
{
    /// <summary>
    /// This class holds only the handle, to pass from GetPrintSettings to SetPrintSettings. Nothing
    /// on it can be read or set, unlike GirCore's PrintSettings, which wraps the whole
    /// GtkPrintSettings API, New included.
    /// </summary>
    protected internal PrintSettings(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }
}
