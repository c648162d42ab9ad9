// Stands in for the maker GTK library's UiDispatcher: marshals work onto the GLib main loop through
// the poster the program hands to Initialize (GLib idle sources), and runs it inline on the UI thread.
namespace BravelyAccountGtk;

public static class UiDispatcher
{
    private static Action<Action>? _post;
    private static int _uiThreadId = -1;

    /// <summary>Takes the poster (called on the UI thread, before the main loop runs).</summary>
    public static void Initialize(Action<Action> post)
    {
        ArgumentNullException.ThrowIfNull(post);
        _post = post;
        Volatile.Write(ref _uiThreadId, Environment.CurrentManagedThreadId);
    }

    /// <summary>True on the thread the main loop runs on.</summary>
    public static bool IsOnUiThread => Volatile.Read(ref _uiThreadId) == Environment.CurrentManagedThreadId;

    /// <summary>Queues <paramref name="action"/> to run on the main loop.</summary>
    public static void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        void Run()
        {
            // An exception propagates into the main loop's callback, which reports it.
            Volatile.Write(ref _uiThreadId, Environment.CurrentManagedThreadId);
            action();
        }

        if (_post is { } post) post(Run);
        else GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () => { Run(); return false; });
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread (inline when already there).</summary>
    public static Task InvokeAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return InvokeAsync<bool>(() => { action(); return true; });
    }

    /// <summary>Runs <paramref name="func"/> on the UI thread (inline when already there) and hands back its result.</summary>
    public static Task<T> InvokeAsync<T>(Func<T> func)
    {
        ArgumentNullException.ThrowIfNull(func);
        if (IsOnUiThread)
        {
            try { return Task.FromResult(func()); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }

        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run()
        {
            Volatile.Write(ref _uiThreadId, Environment.CurrentManagedThreadId);
            try { done.TrySetResult(func()); }
            catch (Exception ex) { done.TrySetException(ex); }
        }

        if (_post is { } post) post(Run);
        else GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () => { Run(); return false; });
        return done.Task;
    }
}
