using GALVORIX.Services;
using GALVORIX.Tabs;

namespace GALVORIX.Gtk;

using Gtk = global::Gtk;

/// <summary>
/// Presents the model's secondary document workspaces as native
/// <see cref="DocumentWindow"/>s, one per workspace.
/// </summary>
internal sealed class DocumentWindowsPresenter
{
    private readonly Gtk.Application _app;
    private readonly AppDocuments _documents;
    private readonly Gtk.Window _primary;
    private readonly Func<Gtk.Widget?> _makeTop;
    private readonly Action<DocumentSession, GalvorixPdfView>? _viewBuilt;
    /// <summary>
    /// Keyed by workspace id; the primary workspace is never held here.
    /// </summary>
    private readonly Dictionary<Guid, DocumentWindow> _windows = new();
    private bool _productSurfaceShown = true;

    /// <param name="makeTop">The new window's own top bar, if any.</param>
    public DocumentWindowsPresenter(
        Gtk.Application app,
        AppDocuments documents,
        Gtk.Window primary,
        Func<Gtk.Widget?>? makeTop = null,
        Action<DocumentSession, GalvorixPdfView>? viewBuilt = null)
    {
        _app = app;
        _documents = documents;
        _primary = primary;
        _makeTop = makeTop ?? (() => null);
        _viewBuilt = viewBuilt;
        // The model opens, closes and raises windows through these hooks, so a presenter must
        // exist before the model asks for a window.
        documents.Windows.PresentWindow = Present;
        documents.Windows.DismissWindow = Dismiss;
        documents.Windows.BringToFront = BringForward;
    }

    /// <summary>The secondary document windows currently presented.</summary>
    public IReadOnlyCollection<DocumentWindow> Windows => _windows.Values;

    public bool AnyVisible => _windows.Values.Any(w => w.Visible);

    /// <summary>A secondary window's last close, so the primary window can tell whether it should take itself back up.</summary>
    public event Action? WindowClosed;

    /// <summary>The window a transfer should face when it picks nothing itself: the one in front, or the primary window when that one has none yet.</summary>
    public Gtk.Window FrontWindow => WindowOf(_documents.Windows.Front) ?? _primary;

    /// <summary>The native window that presents a workspace, or null until one exists.</summary>
    public Gtk.Window? WindowOf(DocumentWorkspace<DocumentSession> workspace)
    {
        if (workspace.IsPrimary)
            return _primary;
        return _windows.GetValueOrDefault(workspace.Id);
    }

    private void Present(DocumentWorkspace<DocumentSession> workspace)
    {
        // The new window takes its size from the window currently in front.
        var window = new DocumentWindow(_app, _documents, workspace, FrontWindow, _makeTop(), _viewBuilt);
        _windows[workspace.Id] = window;
        window.Closed += closed =>
        {
            // Removed only if the entry still holds this same window, so a close arriving after a
            // replacement window for the same id does not drop the newer one.
            if (_windows.TryGetValue(closed.Workspace.Id, out var held) && ReferenceEquals(held, closed))
                _windows.Remove(closed.Workspace.Id);
            // Raised for every close, including one whose entry was already replaced.
            WindowClosed?.Invoke();
        };
        window.Present();
    }

    private void Dismiss(DocumentWorkspace<DocumentSession> workspace)
    {
        if (_windows.TryGetValue(workspace.Id, out var window))
            window.CloseSoon();
    }

    /// <summary>Brings a workspace's window forward, showing it if it is hidden.</summary>
    private void BringForward(DocumentWorkspace<DocumentSession> workspace)
    {
        var window = WindowOf(workspace);
        if (window is null)
            return;
        // While the product surface is hidden, a request for a hidden secondary window goes to the primary window.
        if (!_productSurfaceShown && !workspace.IsPrimary && !window.Visible)
            window = _primary;
        try
        {
            if (!window.Visible)
                window.SetVisible(true);
            window.Present();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagnosticLogBuffer.Shared.Warn("tabs", "A document window could not be brought forward.", ex);
        }
    }

    /// <summary>Shows or hides the secondary document windows along with the product surface.</summary>
    public void SetProductSurfaceShown(bool shown)
    {
        _productSurfaceShown = shown;
        // Iterates a copy so window callbacks during show or hide cannot change the dictionary
        // mid-loop.
        foreach (var window in _windows.Values.ToList())
        {
            try
            {
                if (window.Visible != shown)
                    window.SetVisible(shown);
            }
            catch
            {
            }
        }
    }

    /// <summary>Closes every secondary window once the application itself is going away.</summary>
    public void CloseAll()
    {
        // A copy, because each window's close removes it from the dictionary.
        foreach (var window in _windows.Values.ToList())
            window.CloseSoon();
    }
}
