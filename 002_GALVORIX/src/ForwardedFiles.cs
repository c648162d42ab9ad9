using System;
using System.Collections.Generic;

namespace GALVORIX;

/// <summary>
/// Files handed to the running instance (Open With on a second launch) before and after its window
/// exists: they are held until <see cref="Ready"/> gives the open callback, then opened in order and
/// the front window is presented.
/// </summary>
internal sealed class ForwardedFiles
{
    private readonly List<string> _waiting = [];
    private Action<string>? _open;
    private Action? _present;

    /// <summary>A path forwarded by another instance (null or empty is ignored).</summary>
    public void Arrived(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        if (_open is null)
        {
            _waiting.Add(path);
            return;
        }
        _open(path);
        _present?.Invoke();
    }

    /// <summary>
    /// True once the UI is built: the activation is a repeat, which only brings the front window
    /// forward. False for the first activation, which builds the UI.
    /// </summary>
    public bool Activated()
    {
        if (_open is null) return false;
        _present?.Invoke();
        return true;
    }

    /// <summary>The UI exists: the launch argument first, then every path that arrived before it.</summary>
    public void Ready(string? openArg, Action<string> open, Action present)
    {
        _open = open;
        _present = present;
        if (!string.IsNullOrEmpty(openArg)) open(openArg);
        foreach (var path in _waiting) open(path);
        _waiting.Clear();
    }
}
