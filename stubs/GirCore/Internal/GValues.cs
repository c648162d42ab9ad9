// Stands in for the GirCore GTK 4 binding: GValue <-> managed value conversion used by signals and properties.
using static GirCore.GObjectNative;

namespace GirCore;

internal static unsafe class GValues
{
    /// <summary>Reads a GValue as a boxed managed value: bool, int (also enums), uint (also flags),
    /// long/ulong, float, double, string, IntPtr (pointers and boxed), ParamSpec, GLib.Variant or
    /// the wrapper of a GObject (one per native object).</summary>
    public static object? ToManaged(GValue* v)
    {
        switch (g_type_fundamental(v->GType))
        {
            case TypeBoolean: return g_value_get_boolean(v);
            case TypeInt: return g_value_get_int(v);
            case TypeUInt: return g_value_get_uint(v);
            case TypeLong: return (long)g_value_get_long(v);
            case TypeULong: return (ulong)g_value_get_ulong(v);
            case TypeInt64: return g_value_get_int64(v);
            case TypeUInt64: return g_value_get_uint64(v);
            case TypeEnum: return g_value_get_enum(v);
            case TypeFlags: return g_value_get_flags(v);
            case TypeFloat: return g_value_get_float(v);
            case TypeDouble: return g_value_get_double(v);
            case TypeString: return Utf8(g_value_get_string(v));
            case TypePointer: return g_value_get_pointer(v);
            case TypeBoxed: return g_value_get_boxed(v);
            case TypeParam:
                IntPtr p = g_value_get_param(v);
                return p == IntPtr.Zero ? null : new GObject.ParamSpec(p);
            case TypeVariant:
                IntPtr var = g_value_get_variant(v);
                return var == IntPtr.Zero ? null : new GLib.Variant(var, owned: false);
            case TypeObject:
            case TypeInterface:
                return ObjectMapper.Wrap<GObject.Object>(g_value_get_object(v), owned: false);
            default:
                return null;
        }
    }

    /// <summary>Stores a managed value into an initialised GValue, converting to its type.</summary>
    public static void Set(GValue* v, object? value)
    {
        switch (g_type_fundamental(v->GType))
        {
            case TypeBoolean: g_value_set_boolean(v, Convert.ToBoolean(value)); break;
            case TypeInt: g_value_set_int(v, Convert.ToInt32(value)); break;
            case TypeUInt: g_value_set_uint(v, Convert.ToUInt32(value)); break;
            case TypeLong: g_value_set_long(v, (nint)Convert.ToInt64(value)); break;
            case TypeULong: g_value_set_ulong(v, (nuint)Convert.ToUInt64(value)); break;
            case TypeInt64: g_value_set_int64(v, Convert.ToInt64(value)); break;
            case TypeUInt64: g_value_set_uint64(v, Convert.ToUInt64(value)); break;
            case TypeEnum: g_value_set_enum(v, Convert.ToInt32(value)); break;
            case TypeFlags: g_value_set_flags(v, unchecked((uint)Convert.ToInt64(value))); break;
            case TypeFloat: g_value_set_float(v, Convert.ToSingle(value)); break;
            case TypeDouble: g_value_set_double(v, Convert.ToDouble(value)); break;
            case TypeString: g_value_set_string(v, (string?)value); break;
            case TypePointer: g_value_set_pointer(v, value is IntPtr ip ? ip : IntPtr.Zero); break;
            case TypeBoxed: g_value_set_boxed(v, value is IntPtr bp ? bp : IntPtr.Zero); break;
            case TypeVariant: g_value_set_variant(v, (value as GLib.Variant)?.Ptr ?? IntPtr.Zero); break;
            case TypeObject:
            case TypeInterface:
                g_value_set_object(v, value is GObject.Object o ? o.Handle.DangerousGetHandle() : IntPtr.Zero);
                break;
            default:
                throw new NotSupportedException($"GValue of type {Utf8(g_type_name(v->GType))} is not supported");
        }
    }

    /// <summary>Converts a value read by ToManaged to the type a caller declared (enums included).</summary>
    public static T Cast<T>(object? raw)
    {
        if (raw is null)
            return default!;
        System.Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (t.IsEnum)
            return (T)Enum.ToObject(t, raw);
        if (raw is T same)
            return same;
        if (raw is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
            return (T)Convert.ChangeType(raw, t);
        return (T)raw;
    }
}
