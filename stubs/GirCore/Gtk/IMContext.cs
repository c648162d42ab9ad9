// Stands in for the GirCore GTK 4 binding: Gtk.IMContext and Gtk.IMMulticontext (input methods).
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

[GType("gtk_im_context_get_type")]
public class IMContext : GObject.Object
{
    protected internal IMContext(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public void SetClientWidget(Widget? widget) => gtk_im_context_set_client_widget(Ptr, PtrOf(widget));

    public void SetCursorLocation(Gdk.Rectangle area)
    {
        var raw = area.ToNative();
        gtk_im_context_set_cursor_location(Ptr, ref raw);
    }

    public void SetSurrounding(string text, int len, int cursorIndex) => gtk_im_context_set_surrounding(Ptr, text, len, cursorIndex);
    public void SetUsePreedit(bool usePreedit) => gtk_im_context_set_use_preedit(Ptr, usePreedit);
    public void FocusIn() => gtk_im_context_focus_in(Ptr);
    public void FocusOut() => gtk_im_context_focus_out(Ptr);
    public void Reset() => gtk_im_context_reset(Ptr);

    public InputPurpose InputPurpose { get => GetProperty<InputPurpose>("input-purpose"); set => SetProperty("input-purpose", value); }
    public InputHints InputHints { get => GetProperty<InputHints>("input-hints"); set => SetProperty("input-hints", value); }

    public event GObject.SignalHandler<IMContext, CommitSignalArgs>? OnCommit
    {
        add => AddSignal("commit", value);
        remove => RemoveSignal("commit", value);
    }

    public event GObject.ReturningSignalHandler<IMContext, DeleteSurroundingSignalArgs, bool>? OnDeleteSurrounding
    {
        add => AddSignal("delete-surrounding", value);
        remove => RemoveSignal("delete-surrounding", value);
    }

    public event GObject.ReturningSignalHandler<IMContext, bool>? OnRetrieveSurrounding
    {
        add => AddSignal("retrieve-surrounding", value);
        remove => RemoveSignal("retrieve-surrounding", value);
    }

    public event GObject.SignalHandler<IMContext>? OnPreeditChanged
    {
        add => AddSignal("preedit-changed", value);
        remove => RemoveSignal("preedit-changed", value);
    }

    public event GObject.SignalHandler<IMContext>? OnPreeditEnd
    {
        add => AddSignal("preedit-end", value);
        remove => RemoveSignal("preedit-end", value);
    }

    public class CommitSignalArgs : GObject.SignalArgs
    {
        public string Str => Get<string?>(0) ?? string.Empty;
    }

    public class DeleteSurroundingSignalArgs : GObject.SignalArgs
    {
        public int Offset => Get<int>(0);
        public int NChars => Get<int>(1);
    }

    [DllImport(Lib.Gtk)] private static extern void gtk_im_context_set_client_widget(IntPtr c, IntPtr w);
    [DllImport(Lib.Gtk)] private static extern void gtk_im_context_set_cursor_location(IntPtr c, ref Gdk.Rectangle.Native area);
    [DllImport(Lib.Gtk)] private static extern void gtk_im_context_set_surrounding(IntPtr c, string text, int len, int cursor);
    [DllImport(Lib.Gtk)] private static extern void gtk_im_context_set_use_preedit(IntPtr c, bool u);
    [DllImport(Lib.Gtk)] private static extern void gtk_im_context_focus_in(IntPtr c);
    [DllImport(Lib.Gtk)] private static extern void gtk_im_context_focus_out(IntPtr c);
    [DllImport(Lib.Gtk)] private static extern void gtk_im_context_reset(IntPtr c);
}

[GType("gtk_im_multicontext_get_type")]
public class IMMulticontext : IMContext
{
    protected internal IMMulticontext(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static IMMulticontext New() => new(gtk_im_multicontext_new(), true);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_im_multicontext_new();
}
