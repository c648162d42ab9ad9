// Stands in for the GirCore GTK 4 binding: signal handler delegates and SignalArgs.
namespace GObject;

public delegate void SignalHandler<TSender>(TSender sender, EventArgs args);

public delegate void SignalHandler<TSender, TSignalArgs>(TSender sender, TSignalArgs args)
    where TSignalArgs : SignalArgs;

public delegate TReturn ReturningSignalHandler<TSender, TReturn>(TSender sender, EventArgs args);

public delegate TReturn ReturningSignalHandler<TSender, TSignalArgs, TReturn>(TSender sender, TSignalArgs args)
    where TSignalArgs : SignalArgs;

/// <summary>Arguments of a signal: the native parameters after the instance, read once when the
/// signal is emitted (see GirCore.GValues.ToManaged for the managed types).</summary>
public class SignalArgs : EventArgs
{
    internal object?[] Values { get; init; } = Array.Empty<object?>();

    /// <summary>The i-th signal parameter (0 = first after the instance) as T (enums converted).</summary>
    internal T Get<T>(int index) => GirCore.GValues.Cast<T>(index < Values.Length ? Values[index] : null);
}
