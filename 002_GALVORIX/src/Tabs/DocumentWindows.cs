using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALVORIX.Tabs;

// Every document workspace, in the order they were opened. The first is
// always there, so the person always has somewhere a new document can go.
//
// With tabs preferred, a new document opens in a new tab beside the one it
// was opened from. With windows preferred it becomes its own window, unless
// the tab it came from is still empty or only one window is to be kept.
//
// The wiring is passed in rather than held here: the windows need a
// workspace to construct, so the model has to exist first and be given
// these hooks afterwards.
public sealed class DocumentWindows<T> where T : class, IDocumentTabContent
{
    private readonly Func<T> _makeTab;
    private readonly List<DocumentWorkspace<T>> _workspaces;

    private Action<T> _tabMade = _ => { };
    public Func<NewDocumentPlacement> Placement { get; set; } = () => NewDocumentPlacement.Tabs;
    public Func<bool> KeepsOneWindow { get; set; } = () => false;

    public Action<DocumentWorkspace<T>> PresentWindow { get; set; } = _ => { };
    public Action<DocumentWorkspace<T>> DismissWindow { get; set; } = _ => { };
    public Action<DocumentWorkspace<T>> BringToFront { get; set; } = _ => { };
    public Action ActiveChanged { get; set; } = () => { };

    public DocumentWindows(Func<T> makeTab)
    {
        _makeTab = makeTab;
        // The primary workspace starts with the raw factory. Adopt then swaps in Made, so tabs
        // made later get the TabMade wiring.
        Primary = new DocumentWorkspace<T>(makeTab(), isPrimary: true, makeTab);
        _workspaces = new List<DocumentWorkspace<T>> { Primary };
        Front = Primary;
        Adopt(Primary);
    }

    // The first window. It is never retired.
    public DocumentWorkspace<T> Primary { get; }

    public IReadOnlyList<DocumentWorkspace<T>> Workspaces => _workspaces;

    // The window at the front — where a document goes. When it is retired,
    // the last window left takes its place.
    public DocumentWorkspace<T> Front { get; private set; }

    // Every tab, existing or made later, gets the wiring the window gives it.
    public Action<T> TabMade
    {
        get => _tabMade;
        set
        {
            _tabMade = value;
            // The new wiring is also applied to tabs made before it was set, so none is left
            // without it.
            foreach (var tab in AllTabs) value(tab);
        }
    }

    // The tab the toolbar and the other commands are about.
    public T Active => Front.Selected;

    public IReadOnlyList<T> AllTabs =>
        _workspaces.SelectMany(w => w.Tabs).ToList();

    public IReadOnlyList<T> TabsWithUnsavedChanges =>
        AllTabs.Where(t => t.HasDocument && t.HasUnsavedChanges).ToList();

    public DocumentWorkspace<T>? WorkspaceHolding(T tab)
        => _workspaces.FirstOrDefault(w => w.List.Contains(tab.Id));

    // Every workspace after the first retires its window once its list is
    // emptied.
    private void Adopt(DocumentWorkspace<T> workspace)
    {
        // Every tab this workspace makes goes through Made, and so through TabMade.
        workspace.MakeTab = Made;
        workspace.SelectionChanged = () => ActiveChanged();
        workspace.Emptied = () => Retire(workspace);
    }

    private T Made()
    {
        var tab = _makeTab();
        _tabMade(tab);
        return tab;
    }

    // Where a document about to land should go. Takes the tab the request was
    // made from so that a file dragged onto a window other than the front one
    // still goes through that window's own rules.
    public T TabForNewDocument(T openedFrom)
    {
        // An empty tab that is not loading anything is reused for the document rather than adding
        // another.
        if (openedFrom.HasDocument || openedFrom.IsOpeningDocument)
        {
            if (Placement() == NewDocumentPlacement.Windows && !KeepsOneWindow())
            {
                var tab = Made();
                // The first tab comes from Made, so it is already wired. The raw factory passed
                // here is replaced by Adopt on the next line.
                var workspace = new DocumentWorkspace<T>(tab, isPrimary: false, _makeTab);
                Adopt(workspace);
                _workspaces.Add(workspace);
                PresentWindow(workspace);
                // Front is moved only after the window is presented, and ActiveChanged then
                // reports the new window's tab.
                Front = workspace;
                ActiveChanged();
                return tab;
            }

            // Falls back to the front window if the originating tab is no longer in any workspace.
            return (WorkspaceHolding(openedFrom) ?? Front).NewTab();
        }

        return openedFrom;
    }

    public T NewTab(DocumentWorkspace<T>? workspace = null)
        => (workspace ?? Front).NewTab();

    // Finds a tab already holding the file and puts it on top, whichever
    // workspace it is in — the same document is never open twice.
    public bool Show(string filePath)
    {
        foreach (var workspace in _workspaces)
        {
            // Tabs still loading count as holding the file, so a second open of a loading file
            // goes to that tab.
            var tab = workspace.Tabs.FirstOrDefault(t =>
                (t.HasDocument || t.IsOpeningDocument) &&
                DocumentFiles.IsSameFile(t.FilePath, filePath));

            if (tab is not null)
            {
                workspace.Select(tab.Id);
                SetFront(workspace);
                BringToFront(workspace);
                return true;
            }
        }

        return false;
    }

    public void DocumentClosed(T tab) => WorkspaceHolding(tab)?.Dismiss(tab);

    // Closes the empty tab in front rather than the window.
    // Returns false if the active tab has or is opening a document, or is
    // the only one.
    public bool CloseEmptyTabInFront()
    {
        var tab = Front.Selected;

        if (tab.HasDocument || tab.IsOpeningDocument || !Front.HasSeveralTabs) return false;

        Front.Dismiss(tab);
        return true;
    }

    public void Retire(DocumentWorkspace<T> workspace)
    {
        // The primary window, and a workspace that is unknown or already retired, are ignored, so
        // DismissWindow runs at most once for each.
        if (workspace.IsPrimary || !_workspaces.Remove(workspace)) return;

        if (ReferenceEquals(Front, workspace))
            Front = _workspaces.LastOrDefault() ?? Primary;

        DismissWindow(workspace);
        ActiveChanged();
    }

    public void SetFront(DocumentWorkspace<T> workspace)
    {
        if (ReferenceEquals(Front, workspace) || !_workspaces.Contains(workspace)) return;

        Front = workspace;
        ActiveChanged();
    }

    public void WindowHidden(DocumentWorkspace<T> workspace)
    {
        // Only matters when the hidden window was at the front. Front moves to the last other
        // window, or to Primary.
        if (ReferenceEquals(Front, workspace))
            SetFront(_workspaces.LastOrDefault(w => !ReferenceEquals(w, workspace)) ?? Primary);
    }

    public int ShowFirstUnsaved()
    {
        var unsaved = TabsWithUnsavedChanges;
        // Returns how many tabs are unsaved, 0 when there are none. Only the first is brought
        // forward.
        if (unsaved.Count == 0) return 0;

        BringIntoView(unsaved[0]);
        return unsaved.Count;
    }

    public async Task<bool> AskAboutEachUnsavedAsync(Func<T, Task<bool>> ask)
    {
        // Tabs whose edit is still mid-commit have not reached their document
        // yet. Asking before that would be lying about what the document
        // holds — above all, about whether to save it.
        foreach (var tab in AllTabs)
            if (tab.HasDocument) tab.FinishLiveEdit();

        // Iterates a snapshot because asking can save or close tabs. Each tab is rechecked, since
        // an earlier answer may have changed it.
        foreach (var tab in TabsWithUnsavedChanges.ToList())
        {
            if (!tab.HasDocument || !tab.HasUnsavedChanges) continue;
            if (WorkspaceHolding(tab) is null) continue;

            BringIntoView(tab);
            // A single refusal ends the round, and the remaining tabs are not asked.
            if (!await ask(tab).ConfigureAwait(true)) return false;
        }

        return true;
    }

    public void BringIntoView(T tab)
    {
        var workspace = WorkspaceHolding(tab);
        if (workspace is null) return;

        workspace.Select(tab.Id);
        SetFront(workspace);
        BringToFront(workspace);
    }
}
