using System.ComponentModel;
using GALVORIX.ViewModels;

namespace GALVORIX.Tabs;


public sealed class AppDocuments : IDocumentOpeningHost
{
    public AppDocuments(Func<PdfViewerViewModel> makeViewer)
    {
        // Each new tab gets its own viewer from makeViewer.
        Windows = new DocumentWindows<DocumentSession>(() => new DocumentSession(makeViewer()));
        Windows.TabMade = Wire;
        Windows.ActiveChanged = OnActiveChanged;
        // Tabs that exist before TabMade was set are recorded here and so get released on close.
        _known = Windows.AllTabs.ToList();
    }


    public DocumentWindows<DocumentSession> Windows { get; }


    public DocumentSession Active => Windows.Active;
    public PdfViewerViewModel ActiveViewer => Windows.Active.Viewer;
    public IReadOnlyList<DocumentSession> Sessions => Windows.AllTabs;

    public event Action? ActiveChanged;
    public event Action<DocumentSession>? SessionChanged;
    public event Action? DocumentsChanged;

    public bool ShowsOrIsOpeningADocument => Sessions.Any(s => s.HasDocument || s.IsOpeningDocument);


    public DocumentSession? SessionOf(PdfViewerViewModel viewer) =>
        Sessions.FirstOrDefault(s => s.Viewer == viewer);

    private readonly Dictionary<Guid, PropertyChangedEventHandler> _handlers = new();

    private List<DocumentSession> _known = [];

    private void Wire(DocumentSession session)
    {
        // Guards against subscribing the same viewer twice if TabMade fires again for a session.
        if (_handlers.ContainsKey(session.Id)) return;

        session.Viewer.OpeningHost = this;
        PropertyChangedEventHandler handler = (_, e) => OnViewerChanged(session, e.PropertyName ?? "");
        _handlers[session.Id] = handler;
        session.Viewer.PropertyChanged += handler;
    }

    private void OnViewerChanged(DocumentSession session, string property)
    {
        switch (property)
        {
            case nameof(PdfViewerViewModel.HasDocument):
                // A row in the inspector list gaining its thumbnail, and its selection key's change
                // alongside it, must not look like a different document to a host keyed by path.
                SessionChanged?.Invoke(session);
                DocumentsChanged?.Invoke();
                break;
            case nameof(PdfViewerViewModel.DocumentName):
            case nameof(PdfViewerViewModel.HasUnsavedChanges):
            case nameof(PdfViewerViewModel.SaveState):
                SessionChanged?.Invoke(session);
                break;
            case nameof(PdfViewerViewModel.Library):
                // A change to one tab's signature library is pushed to every other tab.
                SpreadSignatures(session);
                break;
        }
    }

    private bool _spreadingSignatures;

    private void SpreadSignatures(DocumentSession from)
    {
        // Reloading another tab may raise its own Library change; this flag stops that echo from
        // spreading again.
        if (_spreadingSignatures) return;
        _spreadingSignatures = true;
        try
        {
            foreach (var session in Sessions)
            {
                if (session != from) session.Viewer.ReloadSignatureLibrary();
            }
        }
        finally
        {
            _spreadingSignatures = false;
        }
    }

    private void OnActiveChanged()
    {
        var current = Windows.AllTabs.ToList();
        // Tabs missing since the previous call are taken as closed: unhooked so the handler does
        // not keep them alive, and their viewer released.
        foreach (var gone in _known.Where(s => !current.Contains(s)))
        {
            if (_handlers.Remove(gone.Id, out var handler)) gone.Viewer.PropertyChanged -= handler;
            // The native viewer this holds is built per surface, so closing the tab must release it
            // too, whichever host did the closing.
            gone.Viewer.ReleaseForClosedTab();
        }
        _known = current;
        ActiveChanged?.Invoke();
    }


    public bool ShowOpenDocument(string path) => Windows.Show(path);


    public PdfViewerViewModel? ViewerForNewDocument(PdfViewerViewModel openedFrom)
    {
        var session = SessionOf(openedFrom);
        return session is null
            ? null
            : Windows.TabForNewDocument(session).Viewer;
    }


    public void DocumentClosed(PdfViewerViewModel viewer)
    {
        if (SessionOf(viewer) is { } session) Windows.DocumentClosed(session);
    }

    public void OpenAbandoned(PdfViewerViewModel emptyTab, PdfViewerViewModel openedFrom)
    {
        var empty = SessionOf(emptyTab);
        // Only a tab still empty and not opening counts as abandoned; otherwise the open went
        // ahead.
        if (empty is null || empty.HasDocument || empty.IsOpeningDocument) return;

        // By rights there is always a source session; without one the empty tab is simply closed.
        var source = SessionOf(openedFrom);
        if (source is not null && Windows.WorkspaceHolding(source) is { } workspace)
        {
            // Select the source first so DocumentClosed has something to fall back to, and select
            // the source's own tab on the way back.
            workspace.Select(source.Id);
            Windows.DocumentClosed(empty);
            Windows.SetFront(workspace);
            Windows.BringToFront(workspace);
        }
        else
        {
            Windows.DocumentClosed(empty);
        }
    }
    public bool IsDraftOfOpenDocument(string draftId) =>
        !string.IsNullOrEmpty(draftId) && Sessions.Any(s => s.HasDocument && s.Viewer.DraftId == draftId);


    public Task OpenExternalFileAsync(string path) => ActiveViewer.OpenExternalPathAsync(path);

    public async Task OpenExternalFilesAsync(IEnumerable<string> paths)
    {
        // One at a time, in order: each may pop a per-document window, and two opening at once would
        // race for the same shell's attention.
        foreach (var path in paths.ToList())
            await OpenExternalFileAsync(path).ConfigureAwait(true);
    }


    public bool HasUnsavedOrLiveEdits =>
        Sessions.Any(s => s.HasDocument && (s.Viewer.IsEditingText || s.Viewer.HasUnsavedChanges));


    public Task<bool> ConfirmQuitAsync() =>
        Windows.AskAboutEachUnsavedAsync(session => session.Viewer.ConfirmQuitAsync());


    public async Task FlushEveryDraftAsync()
    {
        foreach (var session in Sessions)
        {
            try
            {
                session.Viewer.CommitLiveEdit();
                await session.Viewer.FlushDraftAsync().ConfigureAwait(true);
            }
            catch
            {
                // Quit must not depend on this bookkeeping: an orphan draft is swept up on the next
                // launch, and the untouched original on disk was never changed by this.
            }
        }
    }


    public void EndEveryDocumentHistoryForQuit()
    {
        foreach (var session in Sessions) session.Viewer.EndDocumentHistoryForQuit();
    }


    public Task WaitForSendDialogAsync() =>
        Task.WhenAll(Sessions.Select(s => s.Viewer.WaitForSendDialogAsync()));

    public IReadOnlyDictionary<string, object?> BuildDiagnosticExtra()
    {
        var sessions = Sessions;
        // Starts from the active viewer's fields; the counts below then overwrite any with the
        // same key.
        var extra = new Dictionary<string, object?>(ActiveViewer.BuildDiagnosticExtra(), StringComparer.Ordinal);

        var open = sessions.Where(s => s.HasDocument).ToList();
        extra["open_document_count"] = open.Count;
        extra["open_documents_unsaved"] = open.Count(s => s.HasUnsavedChanges);

        extra["open_tab_count"] = sessions.Count;
        extra["open_window_count"] = Windows.Workspaces.Count;

        foreach (var key in new[] { "recent_render_failures", "recent_export_failures" })
        {
            var total = 0;
            foreach (var s in sessions)
            {
                // Values that are not int are skipped and do not count toward the total.
                if (s.Viewer.BuildDiagnosticExtra().TryGetValue(key, out var value) && value is int n)
                    total += n;
            }
            extra[key] = total;
        }

        // Several can signing at once is the normal case here, one tab each. The most advanced one is
        // what is worth knowing when something went wrong: "awaiting_place" explains a quiet window,
        // where "completed" only says the last attempt finished.
        if (!extra.ContainsKey("active_sign_session_phase"))
        {
            foreach (var s in sessions)
            {
                if (s.Viewer.BuildDiagnosticExtra().TryGetValue("active_sign_session_phase", out var value) &&
                    value is not null)
                {
                    extra["active_sign_session_phase"] = value;
                    break;
                }
            }
        }
        return extra;
    }
}
