// Stands in for the GirCore GTK 4 binding: where exceptions thrown in native->managed callbacks go.
namespace GLib;

public static class UnhandledException
{
    private static Action<Exception>? _handler;

    /// <summary>Sets the handler for exceptions thrown by managed code called from GLib/GTK
    /// (signal handlers, idle/timeout sources, tick and async callbacks). They never unwind into C.</summary>
    public static void SetHandler(Action<Exception> handler) => _handler = handler;

    internal static void Raise(Exception e)
    {
        try
        {
            if (_handler is { } h)
                h(e);
            else
                Console.Error.WriteLine($"Unhandled exception in a GLib callback: {e}");
        }
        catch (Exception inner)
        {
            Console.Error.WriteLine($"Unhandled exception handler failed: {inner}");
        }
    }
}
