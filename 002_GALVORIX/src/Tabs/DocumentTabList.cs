/*
 * Keeps an ordered list of tabs keyed by Id, together with the selected Id. It starts with one tab
 * and never drops below one.
 */
namespace GALVORIX.Tabs;


public sealed class DocumentTabList<T> where T : class, IDocumentTabContent
{
    private readonly List<T> _tabs;

    public DocumentTabList(T first)
    {
        _tabs = [first];
        SelectedId = first.Id;
    }

    public IReadOnlyList<T> Tabs => _tabs;
    public Guid SelectedId { get; private set; }

    /// <summary>
    /// If the selected Id is no longer in the list, the first tab stands in.
    /// </summary>
    public T Selected => Tab(SelectedId) ?? _tabs[0];

    public T? Tab(Guid id) => _tabs.FirstOrDefault(t => t.Id == id);
    public bool Contains(Guid id) => _tabs.Any(t => t.Id == id);

    public int IndexOf(Guid id) => _tabs.FindIndex(t => t.Id == id);

    /// <summary>
    /// The appended tab becomes the selected one.
    /// </summary>
    public void Append(T tab)
    {
        _tabs.Add(tab);
        SelectedId = tab.Id;
    }

    public bool Select(Guid id)
    {
        // Returns false for an unknown Id or one already selected, so callers can tell whether the
        // selection really changed.
        if (!Contains(id) || id == SelectedId) return false;
        SelectedId = id;
        return true;
    }

    /// Removing the last tab returns false and leaves it alone: there is always one to show.
    public bool Remove(Guid id)
    {
        var index = IndexOf(id);
        if (_tabs.Count <= 1 || index < 0) return false;
        _tabs.RemoveAt(index);
        // Removing the selected tab selects the last remaining tab, not a neighbour.
        if (SelectedId == id) SelectedId = _tabs[^1].Id;
        return true;
    }


    public bool Step(bool forward)
    {
        var current = IndexOf(SelectedId);
        if (_tabs.Count <= 1 || current < 0) return false;
        // Stepping backward adds Count − 1 instead of subtracting, which keeps the modulo
        // non-negative. With 3 tabs at index 0, backward gives (0 + 2) % 3 = 2.
        SelectedId = _tabs[(current + (forward ? 1 : _tabs.Count - 1)) % _tabs.Count].Id;
        return true;
    }
}
