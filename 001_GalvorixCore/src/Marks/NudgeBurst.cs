namespace Galvorix.Core.Marks;

/// <summary>
/// Keyboard nudging's gesture clock: consecutive ticks on one mark inside
/// <see cref="Window"/>, at the history depth last <see cref="Registered"/>, form one
/// burst.
/// </summary>
public sealed class NudgeBurst
{
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(1);

    private object? _mark;
    private DateTime? _last;
    private int? _depth;

    /// <summary>True when this tick starts a new burst — a fresh mark, a lapsed burst,
    /// or a history depth other than the one <see cref="Registered"/> recorded; the
    /// tick is then recorded as the new lead. False when it continues the open burst,
    /// which only moves the clock on.</summary>
    public bool Record(object mark, int historyDepth, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(mark);

        // Equals is used, so the mark object's equality decides whether this is the same mark.
        if (_mark is not null
            && _mark.Equals(mark)
            && _last is { } last && now - last < Window
            && _depth == historyDepth)
        {
            // Each continuing tick renews the window, so steady presses under one second apart
            // stay one burst for any length.
            _last = now;
            return false;
        }

        _mark = mark;
        _last = now;
        _depth = null; // re-armed by Registered, once this step's node count is known
        return true;
    }

    /// <summary>The history depth after the last tick's step.</summary>
    public void Registered(int depth) => _depth = depth;

    /// <summary>The next tick starts a new burst.</summary>
    public void Close()
    {
        _mark = null;
        _last = null;
        _depth = null;
    }
}
