// Stands in for the GirCore GTK 4 binding: the GObject/GLib C functions the object model uses.
using System.Runtime.InteropServices;

namespace GirCore;

internal static unsafe class GObjectNative
{
    // Fundamental type ids (G_TYPE_MAKE_FUNDAMENTAL(n) = n << 2).
    public const nuint TypeInterface = 8, TypeBoolean = 20, TypeInt = 24, TypeUInt = 28, TypeLong = 32,
        TypeULong = 36, TypeInt64 = 40, TypeUInt64 = 44, TypeEnum = 48, TypeFlags = 52, TypeFloat = 56,
        TypeDouble = 60, TypeString = 64, TypePointer = 68, TypeBoxed = 72, TypeParam = 76, TypeObject = 80,
        TypeVariant = 84;

    [DllImport(Lib.GObject)] public static extern IntPtr g_object_ref(IntPtr obj);
    [DllImport(Lib.GObject)] public static extern IntPtr g_object_ref_sink(IntPtr obj);
    [DllImport(Lib.GObject)] public static extern void g_object_unref(IntPtr obj);
    [DllImport(Lib.GObject)] public static extern bool g_object_is_floating(IntPtr obj);
    [DllImport(Lib.GObject)] public static extern void g_object_add_toggle_ref(IntPtr obj, delegate* unmanaged<IntPtr, IntPtr, int, void> notify, IntPtr data);
    [DllImport(Lib.GObject)] public static extern void g_object_remove_toggle_ref(IntPtr obj, delegate* unmanaged<IntPtr, IntPtr, int, void> notify, IntPtr data);
    [DllImport(Lib.GObject)] public static extern IntPtr g_object_new_with_properties(nuint type, uint n, IntPtr[]? names, GValue* values);
    [DllImport(Lib.GObject)] public static extern void g_object_set_property(IntPtr obj, string name, GValue* value);
    [DllImport(Lib.GObject)] public static extern void g_object_get_property(IntPtr obj, string name, GValue* value);
    [DllImport(Lib.GObject)] public static extern IntPtr g_object_class_find_property(IntPtr klass, string name);
    [DllImport(Lib.GObject)] public static extern IntPtr g_type_class_ref(nuint type);
    [DllImport(Lib.GObject)] public static extern void g_type_class_unref(IntPtr klass);
    [DllImport(Lib.GObject)] public static extern nuint g_type_parent(nuint type);
    [DllImport(Lib.GObject)] public static extern nuint g_type_fundamental(nuint type);
    [DllImport(Lib.GObject)] public static extern bool g_type_is_a(nuint type, nuint isA);
    [DllImport(Lib.GObject)] public static extern nuint g_initially_unowned_get_type();
    [DllImport(Lib.GObject)] public static extern IntPtr g_type_name(nuint type);

    [DllImport(Lib.GObject)] public static extern GValue* g_value_init(GValue* value, nuint type);
    [DllImport(Lib.GObject)] public static extern void g_value_unset(GValue* value);
    [DllImport(Lib.GObject)] public static extern bool g_value_get_boolean(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_boolean(GValue* v, bool b);
    [DllImport(Lib.GObject)] public static extern int g_value_get_int(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_int(GValue* v, int i);
    [DllImport(Lib.GObject)] public static extern uint g_value_get_uint(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_uint(GValue* v, uint i);
    [DllImport(Lib.GObject)] public static extern nint g_value_get_long(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_long(GValue* v, nint i);
    [DllImport(Lib.GObject)] public static extern nuint g_value_get_ulong(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_ulong(GValue* v, nuint i);
    [DllImport(Lib.GObject)] public static extern long g_value_get_int64(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_int64(GValue* v, long i);
    [DllImport(Lib.GObject)] public static extern ulong g_value_get_uint64(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_uint64(GValue* v, ulong i);
    [DllImport(Lib.GObject)] public static extern int g_value_get_enum(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_enum(GValue* v, int i);
    [DllImport(Lib.GObject)] public static extern uint g_value_get_flags(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_flags(GValue* v, uint i);
    [DllImport(Lib.GObject)] public static extern float g_value_get_float(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_float(GValue* v, float f);
    [DllImport(Lib.GObject)] public static extern double g_value_get_double(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_double(GValue* v, double d);
    [DllImport(Lib.GObject)] public static extern IntPtr g_value_get_string(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_string(GValue* v, string? s);
    [DllImport(Lib.GObject)] public static extern IntPtr g_value_get_pointer(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_pointer(GValue* v, IntPtr p);
    [DllImport(Lib.GObject)] public static extern IntPtr g_value_get_boxed(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_boxed(GValue* v, IntPtr p);
    [DllImport(Lib.GObject)] public static extern IntPtr g_value_get_param(GValue* v);
    [DllImport(Lib.GObject)] public static extern IntPtr g_value_get_object(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_object(GValue* v, IntPtr o);
    [DllImport(Lib.GObject)] public static extern IntPtr g_value_get_variant(GValue* v);
    [DllImport(Lib.GObject)] public static extern void g_value_set_variant(GValue* v, IntPtr o);

    [DllImport(Lib.GObject)] public static extern IntPtr g_closure_new_simple(uint size, IntPtr data);
    [DllImport(Lib.GObject)] public static extern void g_closure_set_marshal(IntPtr closure, delegate* unmanaged<IntPtr, GValue*, uint, GValue*, IntPtr, IntPtr, void> marshal);
    [DllImport(Lib.GObject)] public static extern void g_closure_add_finalize_notifier(IntPtr closure, IntPtr data, delegate* unmanaged<IntPtr, IntPtr, void> notify);
    [DllImport(Lib.GObject)] public static extern ulong g_signal_connect_closure(IntPtr instance, string detailedSignal, IntPtr closure, bool after);
    [DllImport(Lib.GObject)] public static extern void g_signal_handler_disconnect(IntPtr instance, ulong id);
    [DllImport(Lib.GObject)] public static extern IntPtr g_param_spec_get_name(IntPtr pspec);

    [DllImport(Lib.GLib)] public static extern void g_free(IntPtr mem);
    [DllImport(Lib.GLib)] public static extern void g_error_free(IntPtr error);
    [DllImport(Lib.GLib)] public static extern uint g_idle_add_full(int priority, delegate* unmanaged<IntPtr, int> function, IntPtr data, delegate* unmanaged<IntPtr, void> notify);
    [DllImport(Lib.GLib)] public static extern uint g_timeout_add_full(int priority, uint interval, delegate* unmanaged<IntPtr, int> function, IntPtr data, delegate* unmanaged<IntPtr, void> notify);
    [DllImport(Lib.GLib)] public static extern bool g_source_remove(uint tag);

    /// <summary>G_TYPE_FROM_INSTANCE: instance->g_class->g_type.</summary>
    public static nuint TypeOf(IntPtr instance) => *(nuint*)*(IntPtr*)instance;

    /// <summary>G_OBJECT_GET_CLASS.</summary>
    public static IntPtr ClassOf(IntPtr instance) => *(IntPtr*)instance;

    public static string? Utf8(IntPtr p) => p == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(p);

    /// <summary>Reads a string the caller owns (transfer full) and frees it with g_free.</summary>
    public static string? Utf8Free(IntPtr p)
    {
        string? s = Utf8(p);
        if (p != IntPtr.Zero)
            g_free(p);
        return s;
    }

    /// <summary>Throws a GLib.GException for a GError* set by a native call (and frees it).</summary>
    public static void ThrowOnError(IntPtr error)
    {
        if (error != IntPtr.Zero)
            throw new GLib.GException(error);
    }
}

/// <summary>The GValue struct (GType + two data words).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct GValue
{
    public nuint GType;
    public long Data0;
    public long Data1;
}
