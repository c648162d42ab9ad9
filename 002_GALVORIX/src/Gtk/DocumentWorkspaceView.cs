using GALVORIX.Services;
using GALVORIX.Tabs;

namespace GALVORIX.Gtk;

using Gtk = global::Gtk;

/// <summary>
/// Presents a Document Window's own tabs: one native editor view per tab in a stack,
/// showing the selected one, and keeps the window title on the selected document.
/// </summary>
internal sealed class DocumentWorkspaceView : Gtk.Box, IDocumentTabsChrome
{
    private readonly AppDocuments _documents;
    private readonly DocumentWorkspace<DocumentSession> _workspace;
    private readonly Func<Gtk.Window?> _window;
    private readonly Gtk.Stack _stack;
    private GalvorixPdfView? _inView;
    private bool _retired;
    private readonly Dictionary<Guid, GalvorixPdfView> _views = new();

    public DocumentWorkspaceView(AppDocuments documents, DocumentWorkspace<DocumentSession> workspace,
        Func<Gtk.Window?> window, Action<DocumentSession, GalvorixPdfView>? viewBuilt = null)
        : base(BravelyAccountGtk.GtkUi.NoArgs)
    {
        BravelyAccountGtk.GtkUi.ConfigureBox(this, Gtk.Orientation.Vertical, 0);
        _documents = documents;
        _workspace = workspace;
        _window = window;
        ViewBuilt = viewBuilt;
        Hexpand = true;
        Vexpand = true;

        _stack = new Gtk.Stack
        {
            Hexpand = true,
            Vexpand = true,
        };
        // No transition, so switching tabs shows the new view at once.
        _stack.SetTransitionType(Gtk.StackTransitionType.None);
        Append(_stack);

        _workspace.Changed += OnWorkspaceChanged;
        _documents.SessionChanged += OnSessionChanged;
        Sync();
    }

    public DocumentWorkspace<DocumentSession> Workspace => _workspace;

    /// <summary>The editor view of the tab shown in this window.</summary>
    public GalvorixPdfView? ActiveView => _inView;

    private Action<DocumentSession, GalvorixPdfView>? ViewBuilt { get; }

    /// <summary>The title the selected document asks for.</summary>
    internal string WantedWindowTitle { get; private set; } = "GALVORIX";

    public event Action? ActiveViewChanged;

    private void OnWorkspaceChanged()
    {
        // Posted so model changes from any context are applied on the UI thread, outside the
        // model's own event raise.
        BravelyAccountGtk.UiDispatcher.Post(Sync);
    }

    private void OnSessionChanged(DocumentSession session)
    {
        // A change to a tab this window holds refreshes its tab strips and title.
        BravelyAccountGtk.UiDispatcher.Post(() =>
        {
            // The session may belong to another window, or this one may have retired since the
            // post.
            if (_retired || !_workspace.List.Contains(session.Id))
                return;
            SyncStrips();
            SyncWindowTitle();
        });
    }

    /// <summary>
    /// Brings views in line with the workspace: builds views for new tabs, shows the selected one,
    /// retires views of closed tabs, then refreshes strips and title.
    /// </summary>
    private void Sync()
    {
        if (_retired)
            return;
        foreach (var session in _workspace.Tabs)
        {
            if (_views.ContainsKey(session.Id))
                continue;
            // Each view is built once per session id and reused while the tab stays open.
            GalvorixPdfView view = new(session.Viewer, _window, (this, session.Id));
            _views[session.Id] = view;
            ViewBuilt?.Invoke(session, view);
            _stack.AddNamed(view, session.Id.ToString("N"));
        }

        // Listed before anything is removed, since the loop below changes the dictionary.
        var removed = _views.Keys.Where(id => !_workspace.List.Contains(id)).ToList();
        var incoming = _views.TryGetValue(_workspace.SelectedId, out var found) ? found : null;
        var changed = !ReferenceEquals(incoming, _inView);
        // With no view for the selected id, the previous view stays shown.
        if (incoming is not null && changed)
        {
            _inView = incoming;
            _stack.SetVisibleChild(incoming);
        }
        foreach (var id in removed)
        {
            var view = _views[id];
            _views.Remove(id);
            // Retired at once so it does no further work; only its removal from the stack waits.
            view.Retire();
            GLib.Functions.IdleAdd(200, () =>
            {
                // The closed tab's view leaves the stack once the current pass is done.
                try
                {
                    if (view.GetParent() == _stack)
                        _stack.Remove(view);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    DiagnosticLogBuffer.Shared.Warn("tabs", "A closed tab's view could not be taken out of the window.", ex);
                }
                return false;
            });
        }
        SyncStrips();
        SyncWindowTitle();
        // Notified last, after the strips and title match the new selection.
        if (changed && incoming is not null)
        {
            incoming.CameIntoView();
            ActiveViewChanged?.Invoke();
        }
    }

    private void SyncStrips()
    {
        foreach (var view in _views.Values)
            view.SyncTabs();
    }

    private void SyncWindowTitle()
    {
        if (_retired)
            return;
        // The wanted title is always recorded, even when the native title is left alone.
        WantedWindowTitle = _workspace.Selected.WindowTitle;
        // Under the E2E viewer, tests own the native window title unless they ask for the model's.
        if (Environment.GetEnvironmentVariable("GALVORIX_E2E_VIEWER") == "1" && Environment.GetEnvironmentVariable("GALVORIX_E2E_TITLES") != "1")
            return;
        var window = _window();
        // Only on change.
        if (window is not null && window.Title != WantedWindowTitle)
            window.Title = WantedWindowTitle;
    }

    /// <summary>Stops everything this window alone holds: its model events and each tab's pending work.</summary>
    public void Retire()
    {
        // Idempotent; a window's close can reach this more than once.
        if (_retired)
            return;
        _retired = true;
        _workspace.Changed -= OnWorkspaceChanged;
        _documents.SessionChanged -= OnSessionChanged;
        foreach (var view in _views.Values)
            view.Retire();
        _views.Clear();
        _inView = null;
    }

    public IReadOnlyList<DocumentTabInfo> Tabs => _workspace.Tabs
        .Select(s => new DocumentTabInfo(s.Id, s.Title, s.Tooltip, s.HasUnsavedChanges, s.HasDocument))
        .ToList();

    public void Select(Guid id) => _workspace.Select(id);

    /// <summary>
    /// Fire and forget; any failure is logged inside CloseAsync.
    /// </summary>
    public void Close(Guid id) => _ = CloseAsync(id);

    private async Task CloseAsync(Guid id)
    {
        try
        {
            await _workspace.CloseAsync(id).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The close failed, which is not the user's answer; the tab stays open.
            DiagnosticLogBuffer.Shared.Warn("tabs", "Closing a tab failed; the tab stays.", ex);
        }
    }

    public void NewTab() => _documents.Windows.NewTab(_workspace);

    public bool SelectNext() => _workspace.SelectNext();

    public bool SelectPrevious() => _workspace.SelectPrevious();

    /// <summary>Brings this window's workspace to the front and closes the empty tab there.</summary>
    public bool CloseEmptyTab()
    {
        _documents.Windows.SetFront(_workspace);
        return _documents.Windows.CloseEmptyTabInFront();
    }
}
