namespace GALVORIX.Gtk;

/// <summary>
/// Which window a modal dialog uses as its parent.
///
/// Each open dialog is recorded against the document window it hangs off. A dialog opened toward a
/// window that already hosts an open dialog anchors to that dialog. Otherwise it anchors to the
/// window it was opened toward. Dialogs that are no longer open are dropped as they are found.
/// </summary>
internal sealed class ModalStack<TWindow> where TWindow : class
{
    private readonly Func<TWindow, bool> _isOpen;
    private readonly List<(TWindow Window, TWindow Owner)> _open = [];

    public ModalStack(Func<TWindow, bool> isOpen) => _isOpen = isOpen;

    /// <summary>The window to anchor a dialog opened toward <paramref name="parent"/> to.</summary>
    public TWindow OwnerFor(TWindow parent)
    {
        var top = RootOf(parent);

        // Walk newest first so a dialog stacked on another dialog over the same document window
        // wins over the older one.
        for (var i = _open.Count - 1; i >= 0; i--)
        {
            var (window, owner) = _open[i];
            if (!_isOpen(window))
            {
                // Removing at i while counting down leaves the indices still to visit unchanged.
                _open.RemoveAt(i);
                continue;
            }

            if (ReferenceEquals(owner, top))
                return window;
        }

        // Nothing open over this document window: the dialog hangs off the window it was opened
        // toward.
        return parent;
    }

    /// <summary>Whether <paramref name="parent"/> is itself hosting an open dialog.</summary>
    public bool AnyOpenOver(TWindow? parent) =>
        parent is not null && !ReferenceEquals(OwnerFor(parent), parent);

    public void Opened(TWindow window, TWindow parent)
    {
        // Record the parent's document window, not the parent -- see OwnerFor.
        var top = RootOf(parent);
        // Drop any earlier record of this window first so reopening it never leaves two entries.
        Closed(window);
        _open.Add((window, top));
    }

    public void Closed(TWindow window) => _open.RemoveAll(entry => ReferenceEquals(entry.Window, window));

    /// <summary>The document window <paramref name="parent"/> hangs off, or itself.</summary>
    private TWindow? RootOf(TWindow? parent)
    {
        // A null parent maps to null; OwnerFor never passes one, only callers of this helper may.
        if (parent is null) return null;
        foreach (var (window, owner) in _open)
            if (ReferenceEquals(window, parent)) return owner;
        return parent;
    }
}
