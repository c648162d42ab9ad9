// Stands in for the GirCore GTK 4 binding: GObject.Type, ParamSpec, Value, ConstructArgument, InitiallyUnowned.
using GirCore;
using static GirCore.GObjectNative;

namespace GObject;

/// <summary>A GType.</summary>
public readonly struct Type : IEquatable<Type>
{
    public Type(nuint value) => Value = value;

    public nuint Value { get; }

    public static readonly Type Invalid = new(0);
    public static readonly Type Boolean = new(TypeBoolean);
    public static readonly Type Int = new(TypeInt);
    public static readonly Type String = new(TypeString);
    public static readonly Type Object = new(TypeObject);

    public static implicit operator nuint(Type t) => t.Value;
    public static implicit operator Type(nuint v) => new(v);
    public bool Equals(Type other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is Type t && Equals(t);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(Type a, Type b) => a.Value == b.Value;
    public static bool operator !=(Type a, Type b) => a.Value != b.Value;
}

/// <summary>A GParamSpec (only its name is read).</summary>
public class ParamSpec
{
    internal ParamSpec(IntPtr ptr) => Ptr = ptr;

    internal IntPtr Ptr { get; }

    public string GetName() => Utf8(g_param_spec_get_name(Ptr)) ?? string.Empty;
}

/// <summary>A GValue owned by someone else (e.g. the value of a drop signal).</summary>
public class Value
{
    internal Value(IntPtr ptr) => Ptr = ptr;

    internal IntPtr Ptr { get; }

    public unsafe string? GetString() => Utf8(g_value_get_string((GValue*)Ptr));
}

/// <summary>A property given to g_object_new when a wrapper creates its native object.</summary>
public sealed class ConstructArgument
{
    public ConstructArgument(string name, object? value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public object? Value { get; }

    public static ConstructArgument With<T>(string name, T value) => new(name, value);
}

[GType("g_initially_unowned_get_type")]
public class InitiallyUnowned : Object
{
    protected internal InitiallyUnowned(IntPtr ptr, bool ownsRef) : base(ptr, ownsRef)
    {
    }

    protected InitiallyUnowned(Type type, params ConstructArgument[] constructArguments)
        : base(type, constructArguments)
    {
    }
}
