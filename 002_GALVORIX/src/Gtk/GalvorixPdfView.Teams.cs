using BravelyAccountGtk;

namespace GALVORIX.Gtk;
using System.Collections.Generic;
using global::Gtk;

internal sealed partial class GalvorixPdfView
{
    /// <summary>
    /// The toolbar's team controls: the Team Library button and the add-to-team control. Both are
    /// shown only while the signed-in account belongs to a team; without a teams store there are
    /// none.
    /// </summary>
    private IReadOnlyList<Widget> BuildTeamControls()
    {
        var store = Teams.TeamsStore.Shared;
        if (store is null) return [];

        _teamLibraryButton = Button.NewWithLabel("Team Library");
        _teamLibraryButton.AddCssClass("flat");
        _teamLibraryButton.Valign = Align.Center;
        _teamLibraryButton.TooltipText = "Open your team's shared library";
        _teamLibraryButton.OnClicked += (_, _) => OpenTeamLibrary();

        _addToTeamControl = new Teams.AddToTeamLibraryControl(
            store, _vm, Win, OpenTeamLibrary, () => _vm.HasDocument);

        // The store changes off the UI thread (a refresh, a sign-out); the button follows it there.
        void OnTeamsChanged() => UiDispatcher.Post(SyncTeamControls);
        store.Changed += OnTeamsChanged;
        _teamLibraryButton.OnUnrealize += (_, _) => store.Changed -= OnTeamsChanged;

        SyncTeamControls();
        return [_teamLibraryButton, _addToTeamControl];
    }
}
