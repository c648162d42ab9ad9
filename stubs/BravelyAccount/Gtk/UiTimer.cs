// Stands in for the maker GTK library's UiTimer: a repeating GLib main-loop timeout that raises Tick.
namespace BravelyAccountGtk;

public sealed class UiTimer
{
    private uint _source;
    private uint _ticking;

    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Raised on the main loop every <see cref="Interval"/> while running.</summary>
    public event Action? Tick;

    /// <summary>Starts the timer; a running timer restarts its interval.</summary>
    public void Start()
    {
        Stop();
        uint interval = (uint)Math.Clamp(Interval.TotalMilliseconds, 1, uint.MaxValue);
        uint id = 0;
        id = GLib.Functions.TimeoutAdd(GLib.Constants.PRIORITY_DEFAULT, interval, () =>
        {
            if (_source != id) return false;
            _ticking = id;
            try
            {
                Tick?.Invoke();
            }
            finally
            {
                _ticking = 0;
            }
            // A Stop or restart inside the handler ends this source.
            return _source == id;
        });
        _source = id;
    }

    public void Stop()
    {
        var id = _source;
        if (id == 0) return;
        _source = 0;
        // The source that is running its handler ends by returning false.
        if (_ticking != id) GLib.Functions.SourceRemove(id);
    }
}
