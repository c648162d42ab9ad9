using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALVORIX.Tabs;

/// <summary>
/// One window's tabs. The list starts with the tab passed in, and the selection lives in the list.
/// </summary>
public sealed class DocumentWorkspace<T> where T : class, IDocumentTabContent
{
    public Guid Id { get; } = Guid.NewGuid();
    public DocumentTabList<T> List { get; }
    public bool IsPrimary { get; }

    internal Func<T> MakeTab { get; set; }
    internal Action SelectionChanged { get; set; } = () => { };
    internal Action Emptied { get; set; } = () => { };

    public event Action? Changed;

    internal DocumentWorkspace(T first, bool isPrimary, Func<T> makeTab)
    {
        List = new DocumentTabList<T>(first);
        IsPrimary = isPrimary;
        MakeTab = makeTab;
    }

    public IReadOnlyList<T> Tabs => List.Tabs;
    public T Selected => List.Selected;
    public Guid SelectedId => List.SelectedId;
    public bool HasSeveralTabs => List.Tabs.Count > 1;
    public bool HasAnyDocument => List.Tabs.Any(t => t.HasDocument);

    private void DidChange()
    {
        Changed?.Invoke();
        SelectionChanged();
    }

    public void Select(Guid id)
    {
        var leaving = Selected;
        // An unknown id or the already selected one does nothing, so no live edit is finished and
        // no change is raised.
        if (!List.Contains(id) || id == List.SelectedId) return;

        // The tab being left commits its live edit before the selection moves, so the edit lands
        // in the document it was made in.
        leaving.FinishLiveEdit();
        List.Select(id);
        DidChange();
    }

    public bool SelectNext() => Step(forward: true);
    public bool SelectPrevious() => Step(forward: false);

    private bool Step(bool forward)
    {
        // With one tab there is nowhere to step, so this returns false without finishing any edit
        // or raising a change.
        if (List.Tabs.Count <= 1) return false;
        Selected.FinishLiveEdit();
        List.Step(forward);
        DidChange();
        return true;
    }

    public T NewTab()
    {
        Selected.FinishLiveEdit();
        var tab = MakeTab();
        List.Append(tab);
        DidChange();

        return tab;
    }

    // Closes one tab: asks about its changes, goes away. False if the person
    // said no — nothing has changed and they can look at what they're
    // throwing away.
    //
    // A tab still putting a document on screen refuses outright.
    public async Task<bool> CloseAsync(Guid id)
    {
        var tab = List.Tab(id);
        // An unknown id returns false, as does a tab that is loading a document but has none yet.
        if (tab is null || tab.IsOpeningDocument && !tab.HasDocument) return false;

        if (tab.HasDocument)
        {
            // Selected first so the person sees the document the question is about.
            Select(id);
            if (!await tab.CloseDocumentAsync().ConfigureAwait(true)) return false;
        }

        Dismiss(tab);
        return true;
    }

    public void Dismiss(T tab)
    {
        // Only a tab still in this list, with no document loaded or loading, is removed.
        if (!List.Contains(tab.Id) || tab.HasDocument || tab.IsOpeningDocument) return;

        // The last tab is never removed. The primary workspace keeps it, and any other workspace
        // reports itself emptied instead.
        if (List.Tabs.Count > 1)
        {
            List.Remove(tab.Id);
            DidChange();
        }
        else if (!IsPrimary)
        {
            Emptied();
        }
    }

    // Closes the document in every tab. Stops at the first that refuses.
    // Tabs left behind without a document are dismissed as their document
    // goes, as long as another tab remains.
    public async Task<bool> CloseEveryDocumentAsync()
    {
        // Walks a reversed copy because closing and dismissing change the list underneath. The
        // last tab is asked first.
        foreach (var tab in List.Tabs.Reverse().ToList())
        {
            // Skips empty tabs and tabs already removed during this pass.
            if (!tab.HasDocument || !List.Contains(tab.Id)) continue;

            Select(tab.Id);

            if (!await tab.CloseDocumentAsync().ConfigureAwait(true)) return false;
            if (List.Tabs.Count > 1) Dismiss(tab);
        }

        return true;
    }
}
