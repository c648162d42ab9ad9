// Stands in for the GirCore GTK 4 binding: GLib.Variant and GLib.VariantType.
using System.Runtime.InteropServices;
using GirCore;
using static GirCore.GObjectNative;

namespace GLib;

/// <summary>
/// Only string variants can be made or read here, whereas the real Variant class wraps every
/// GVariant type.
/// </summary>
public sealed class Variant
{
    internal Variant(IntPtr ptr, bool owned)
    {
        Ptr = owned ? ptr : g_variant_ref_sink(ptr);
    }

    ~Variant() => g_variant_unref(Ptr);

    internal IntPtr Ptr { get; }

    public static Variant NewString(string str) => new(g_variant_ref_sink(g_variant_new_string(str)), owned: true);

    public string GetString(out nuint length) => Utf8(g_variant_get_string(Ptr, out length)) ?? string.Empty;

    [DllImport(Lib.GLib)] private static extern IntPtr g_variant_new_string(string str);
    [DllImport(Lib.GLib)] private static extern IntPtr g_variant_ref_sink(IntPtr v);
    [DllImport(Lib.GLib)] private static extern void g_variant_unref(IntPtr v);
    [DllImport(Lib.GLib)] private static extern IntPtr g_variant_get_string(IntPtr v, out nuint length);
}

public sealed class VariantType
{
    private VariantType(IntPtr ptr) => Ptr = ptr;

    ~VariantType() => g_variant_type_free(Ptr);

    internal IntPtr Ptr { get; }

    /// <summary>g_variant_type_new; null when the string is not a valid type string.</summary>
    public static VariantType? New(string typeString) =>
        g_variant_type_string_is_valid(typeString) ? new VariantType(g_variant_type_new(typeString)) : null;

    [DllImport(Lib.GLib)] private static extern IntPtr g_variant_type_new(string typeString);
    [DllImport(Lib.GLib)] private static extern bool g_variant_type_string_is_valid(string typeString);
    [DllImport(Lib.GLib)] private static extern void g_variant_type_free(IntPtr t);
}
