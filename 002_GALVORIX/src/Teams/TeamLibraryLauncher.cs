using System;
using System.Threading.Tasks;

namespace GALVORIX.Teams;

/// <summary>
/// Opens the Team Library from places that hold no document view of their own (Settings), through
/// the document view that last came into view, so an opened team document lands in that view.
/// </summary>
internal static class TeamLibraryLauncher
{
    private static Func<global::Gtk.Window, Task>? _show;

    /// <summary>The latest view to register wins.</summary>
    public static void Initialize(Func<global::Gtk.Window, Task> show) => _show = show;

    public static void Open(global::Gtk.Window parent)
    {
        if (_show is { } show)
        {
            _ = show(parent);
            return;
        }
        // No document view yet: the Library opens on its own, and opened documents download.
        if (TeamsStore.Shared is { } store)
            _ = TeamLibraryWindow.ShowAsync(parent, store, null);
    }
}
