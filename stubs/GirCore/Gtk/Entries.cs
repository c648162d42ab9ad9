// Stands in for the GirCore GTK 4 binding: Gtk.Editable and the text-entry widgets (Entry,
// PasswordEntry, SearchEntry, Text, SpinButton, TextView, TextBuffer).
using System.Runtime.InteropServices;
using GirCore;

namespace Gtk;

/// <summary>GtkEditable, implemented by every single-line text widget.</summary>
[GType("gtk_editable_get_type")]
public interface Editable
{
    string GetText();
    void SetText(string text);
}

/// <summary>The GtkEditable functions, shared by the classes that implement it.</summary>
internal static class EditableNative
{
    public static string Get(GObject.Object o) => GObjectNative.Utf8(gtk_editable_get_text(o.Handle.DangerousGetHandle())) ?? string.Empty;
    public static void Set(GObject.Object o, string? text) => gtk_editable_set_text(o.Handle.DangerousGetHandle(), text ?? string.Empty);

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_editable_get_text(IntPtr e);
    [DllImport(Lib.Gtk)] private static extern void gtk_editable_set_text(IntPtr e, string text);
    [DllImport(Lib.Gtk)] public static extern void gtk_editable_select_region(IntPtr e, int start, int end);
    [DllImport(Lib.Gtk)] public static extern bool gtk_editable_get_editable(IntPtr e);
    [DllImport(Lib.Gtk)] public static extern void gtk_editable_set_editable(IntPtr e, bool editable);
    [DllImport(Lib.Gtk)] public static extern int gtk_editable_get_width_chars(IntPtr e);
    [DllImport(Lib.Gtk)] public static extern void gtk_editable_set_width_chars(IntPtr e, int n);
    [DllImport(Lib.Gtk)] public static extern int gtk_editable_get_max_width_chars(IntPtr e);
    [DllImport(Lib.Gtk)] public static extern void gtk_editable_set_max_width_chars(IntPtr e, int n);
}

[GType("gtk_entry_get_type")]
public class Entry : Widget, Editable
{
    public Entry() : this(gtk_entry_new(), false) { }

    protected internal Entry(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static Entry New() => new(gtk_entry_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public string GetText() => EditableNative.Get(this);
    public void SetText(string text) => EditableNative.Set(this, text);
    public void SelectRegion(int startPos, int endPos) => EditableNative.gtk_editable_select_region(Ptr, startPos, endPos);
    public void SetEditable(bool isEditable) => EditableNative.gtk_editable_set_editable(Ptr, isEditable);
    public void SetMaxLength(int max) => gtk_entry_set_max_length(Ptr, max);

    public bool Editable { get => EditableNative.gtk_editable_get_editable(Ptr); set => EditableNative.gtk_editable_set_editable(Ptr, value); }
    public int WidthChars { get => EditableNative.gtk_editable_get_width_chars(Ptr); set => EditableNative.gtk_editable_set_width_chars(Ptr, value); }
    public int MaxWidthChars { get => EditableNative.gtk_editable_get_max_width_chars(Ptr); set => EditableNative.gtk_editable_set_max_width_chars(Ptr, value); }
    public string? PlaceholderText { get => GObjectNative.Utf8(gtk_entry_get_placeholder_text(Ptr)); set => gtk_entry_set_placeholder_text(Ptr, value); }
    public bool Visibility { get => gtk_entry_get_visibility(Ptr); set => gtk_entry_set_visibility(Ptr, value); }

    public event GObject.SignalHandler<Entry>? OnActivate
    {
        add => AddSignal("activate", value);
        remove => RemoveSignal("activate", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_entry_new();
    [DllImport(Lib.Gtk)] private static extern void gtk_entry_set_max_length(IntPtr e, int max);
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_entry_get_placeholder_text(IntPtr e);
    [DllImport(Lib.Gtk)] private static extern void gtk_entry_set_placeholder_text(IntPtr e, string? text);
    [DllImport(Lib.Gtk)] private static extern bool gtk_entry_get_visibility(IntPtr e);
    [DllImport(Lib.Gtk)] private static extern void gtk_entry_set_visibility(IntPtr e, bool visible);
}

[GType("gtk_password_entry_get_type")]
public class PasswordEntry : Widget, Editable
{
    public PasswordEntry() : this(gtk_password_entry_new(), false) { }

    protected internal PasswordEntry(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public string GetText() => EditableNative.Get(this);
    public void SetText(string text) => EditableNative.Set(this, text);

    public bool ShowPeekIcon { get => gtk_password_entry_get_show_peek_icon(Ptr); set => gtk_password_entry_set_show_peek_icon(Ptr, value); }
    public string? PlaceholderText { get => GetProperty<string?>("placeholder-text"); set => SetProperty("placeholder-text", value); }

    public event GObject.SignalHandler<PasswordEntry>? OnActivate
    {
        add => AddSignal("activate", value);
        remove => RemoveSignal("activate", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_password_entry_new();
    [DllImport(Lib.Gtk)] private static extern bool gtk_password_entry_get_show_peek_icon(IntPtr e);
    [DllImport(Lib.Gtk)] private static extern void gtk_password_entry_set_show_peek_icon(IntPtr e, bool show);
}

[GType("gtk_search_entry_get_type")]
public class SearchEntry : Widget, Editable
{
    /// <summary>
    /// This stub gives SearchEntry only the handle constructor, so one can only be obtained by
    /// wrapping an existing widget. GirCore's SearchEntry also offers New() over
    /// gtk_search_entry_new.
    /// </summary>
    protected internal SearchEntry(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public string GetText() => EditableNative.Get(this);
    public void SetText(string text) => EditableNative.Set(this, text);
}

/// <summary>GtkText, the editing widget inside entries.</summary>
[GType("gtk_text_get_type")]
public class Text : Widget, Editable
{
    /// <summary>
    /// This stub gives Text only the handle constructor. GirCore's Text also offers New() over
    /// gtk_text_new.
    /// </summary>
    protected internal Text(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public string GetText() => EditableNative.Get(this);
    public void SetText(string text) => EditableNative.Set(this, text);
}

[GType("gtk_spin_button_get_type")]
public class SpinButton : Widget, Editable
{
    protected internal SpinButton(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static SpinButton NewWithRange(double min, double max, double step)
        => new(gtk_spin_button_new_with_range(min, max, step), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public string GetText() => EditableNative.Get(this);
    public void SetText(string text) => EditableNative.Set(this, text);
    public double GetValue() => gtk_spin_button_get_value(Ptr);
    public int GetValueAsInt() => gtk_spin_button_get_value_as_int(Ptr);
    public void SetValue(double value) => gtk_spin_button_set_value(Ptr, value);
    public uint Digits { get => gtk_spin_button_get_digits(Ptr); set => gtk_spin_button_set_digits(Ptr, value); }

    public event GObject.SignalHandler<SpinButton>? OnValueChanged
    {
        add => AddSignal("value-changed", value);
        remove => RemoveSignal("value-changed", value);
    }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_spin_button_new_with_range(double min, double max, double step);
    [DllImport(Lib.Gtk)] private static extern double gtk_spin_button_get_value(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern int gtk_spin_button_get_value_as_int(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_spin_button_set_value(IntPtr s, double value);
    [DllImport(Lib.Gtk)] private static extern uint gtk_spin_button_get_digits(IntPtr s);
    [DllImport(Lib.Gtk)] private static extern void gtk_spin_button_set_digits(IntPtr s, uint digits);
}

[GType("gtk_text_view_get_type")]
public class TextView : Widget
{
    public TextView() : this(gtk_text_view_new(), false) { }

    protected internal TextView(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public static TextView New() => new(gtk_text_view_new(), false);

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public TextBuffer GetBuffer() => Wrap<TextBuffer>(gtk_text_view_get_buffer(Ptr))!;
    public WrapMode WrapMode { get => (WrapMode)gtk_text_view_get_wrap_mode(Ptr); set => gtk_text_view_set_wrap_mode(Ptr, (int)value); }

    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_text_view_new();
    [DllImport(Lib.Gtk)] private static extern IntPtr gtk_text_view_get_buffer(IntPtr v);
    [DllImport(Lib.Gtk)] private static extern int gtk_text_view_get_wrap_mode(IntPtr v);
    [DllImport(Lib.Gtk)] private static extern void gtk_text_view_set_wrap_mode(IntPtr v, int mode);
}

[GType("gtk_text_buffer_get_type")]
public class TextBuffer : GObject.Object
{
    /// <summary>
    /// This stub gives TextBuffer only the handle constructor, so a buffer comes from
    /// TextView.GetBuffer. GirCore's TextBuffer also offers New() over gtk_text_buffer_new.
    /// </summary>
    protected internal TextBuffer(IntPtr handle, bool ownedRef) : base(handle, ownedRef) { }

    public string Text
    {
        get => GetProperty<string?>("text") ?? string.Empty;
        set => gtk_text_buffer_set_text(Handle.DangerousGetHandle(), value ?? string.Empty, -1);
    }

    [DllImport(Lib.Gtk)] private static extern void gtk_text_buffer_set_text(IntPtr b, string text, int len);
}
