// Stands in for the GirCore GTK 4 binding: a SynchronizationContext that posts to the GLib main loop.
namespace GLib.Internal;

/// <summary>Posts work to the default GLib main context (g_idle_add_full at default priority), so
/// awaited continuations started on the GTK thread come back on it.</summary>
public sealed class MainLoopSynchronizationContext : SynchronizationContext
{
    private readonly int _threadId = Environment.CurrentManagedThreadId;

    public override void Post(SendOrPostCallback d, object? state) =>
        Functions.IdleAdd(Constants.PRIORITY_DEFAULT, () =>
        {
            d(state);
            return false;
        });

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (Environment.CurrentManagedThreadId == _threadId)
        {
            d(state);
            return;
        }
        using var done = new ManualResetEventSlim();
        Exception? error = null;
        Post(_ =>
        {
            try { d(state); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        }, null);
        done.Wait();
        if (error is not null)
            throw new System.Reflection.TargetInvocationException(error);
    }

    public override SynchronizationContext CreateCopy() => this;
}
