#nullable enable

namespace Galvorix.Core.Shapes;


/// <summary>
/// Folds a run of ongoing changes into one undo step, replacing
/// the amendable head rather than stacking on it.
/// </summary>
public sealed class LiveEditStream<T>
{
    /// <summary>
    /// A gesture-length gap rather than a typing-length one or a frame
    /// (the renderer redraws on demand, so consecutive edits can be
    /// milliseconds apart): a paused drag doesn't finish the gesture it began.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(1);

    public T? Before { get; private set; }
    public T? After { get; private set; }
    public bool IsOpen => _target is not null;
    /// <summary>
    /// The stream is open exactly while a target is set.
    /// </summary>
    object? _target;
    DateTime? _last;

    public void Opened(object target, T before, T after, DateTime now)
    {
        // A null target is refused, since a null target would mean the stream is closed.
        ArgumentNullException.ThrowIfNull(target);
        _target = target;
        Before = before;
        After = after;
        // The window starts from the opening edit, so the first amend must come within one second.
        _last = now;
    }

    /// <summary>Whether an edit arriving now may merge into what's open.</summary>
    public bool CanAmend(object target, DateTime now) =>
        _target is not null && _last is { } last && now - last < Window
        && object.Equals(_target, target);

    /// <summary>
    /// Register an edit merging into the open stream, or return false when
    /// a new one has to be opened.
    /// </summary>
    public bool Amend(object target, T after, DateTime now)
    {
        if (!CanAmend(target, now))
        {
            return false;
        }
        // Before stays fixed, so the one undo step spans from the first state to the latest.
        After = after;
        // Each amend restarts the window, so a steady run of edits stays one step however long it
        // lasts.
        _last = now;
        return true;
    }

    public void Close()
    {
        _target = null;
        _last = null;
        Before = default;
        After = default;
    }
}
