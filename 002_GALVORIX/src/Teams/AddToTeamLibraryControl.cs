using GALVORIX.ViewModels;
using TaldaTo;
using TaldaToGtk;
using Gtk;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GALVORIX.Teams;

/// The toolbar button for putting the open document in the team's library, and for what
/// becomes of it afterwards.
///
/// A single writable team gets a plain button; several get a popover to choose one.
/// Once the document is in a team library the button says so, and offers to update it,
/// open the library, or remove it.
internal sealed class AddToTeamLibraryControl : Box
{
    private readonly TeamsStore _store;
    private readonly ITeamDocumentSource _document;
    private readonly System.Func<global::Gtk.Window> _window;
    private readonly System.Action _openLibrary;

    /// Whether a document is open yet.
    private readonly System.Func<bool> _hasDocument;

    private Widget? _current;

    // What the current widget was built for, so Refresh can skip rebuilding when
    // nothing shown has changed.
    private AddToTeamState? _renderedState;
    private string? _renderedLinkTeam;
    private bool _renderedHasDocument;
    /// <summary>
    /// -1 matches no real count, so the first Refresh always builds.
    /// </summary>
    private int _renderedTeamCount = -1;

    public AddToTeamLibraryControl(
        TeamsStore store,
        ITeamDocumentSource document,
        System.Func<global::Gtk.Window> window,
        System.Action openLibrary,
        System.Func<bool> hasDocument)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 0);
        _store = store;
        _document = document;
        _window = window;
        _openLibrary = openLibrary;
        _hasDocument = hasDocument;

        _store.Changed += OnStoreChanged;
        // The store can outlive this control, so the handler is removed on unrealize, leaving the
        // store holding no reference to it.
        OnUnrealize += (_, _) => _store.Changed -= OnStoreChanged;
        Refresh();
    }

    // Rebuilds on the UI thread.
    private void OnStoreChanged() =>
        UiDispatcher.Post(Refresh);

    public void Refresh()
    {
        Visible = _store.HasTeams;
        // Clearing _renderedState forces a full rebuild once teams return, because _current is
        // null then anyway.
        if (!_store.HasTeams) { Swap(null); _renderedState = null; return; }

        var state = _store.AddState(_document.DocId);
        var link = _store.Link(_document.DocId);

        // Skip the rebuild when nothing shown has changed.
        var hasDocument = _hasDocument();
        var writableTeams = _store.WritableTeams.Count;
        // All four inputs are compared because any of them alters the label, the sensitivity or
        // the menu items. Rebuilding on every store change would also close an open popover.
        if (_current is not null
            && _renderedState == state
            && _renderedLinkTeam == link?.TeamName
            && _renderedHasDocument == hasDocument
            && _renderedTeamCount == writableTeams)
            return;

        _renderedState = state;
        _renderedLinkTeam = link?.TeamName;
        _renderedHasDocument = hasDocument;
        _renderedTeamCount = writableTeams;

        Widget widget = state switch
        {
            AddToTeamState.Adding => BuildAdding(),
            AddToTeamState.InTeam => BuildInTeam(link),
            _ => BuildAdd(hasDocument, writableTeams),
        };
        Swap(widget);
    }

    private void Swap(Widget? widget)
    {
        if (_current is not null)
        {
            Remove(_current);
            _current = null;
        }
        if (widget is null) return;

        _current = widget;
        Append(widget);
    }

    // --- Not in a team library yet: add it -----------------------------------------

    private Widget BuildAdd(bool hasDocument, int writableTeams)
    {
        if (writableTeams == 1)
        {
            // One team, so the button adds straight to it.
            var team = _store.WritableTeams[0];
            var button = Toolbar($"Add to Team Library");
            button.TooltipText = $"Put a copy in {team.Name}'s shared library";
            button.Sensitive = hasDocument;
            button.OnClicked += (_, _) =>
                _ = TeamDocumentActions.AddAsync(_document, _store, team);
            return button;
        }

        // Several, or none writable, so there is a popover listing them.
        var menu = global::Gtk.MenuButton.New();
        menu.Label = "Add to Team Library";
        menu.AddCssClass("flat");
        menu.Valign = Align.Center;
        menu.TooltipText = "Put a copy in your team's shared library";
        menu.Sensitive = hasDocument && writableTeams > 0;

        var popover = Popover.New();
        var list = TeamChrome.MenuList();

        if (writableTeams == 0)
        {
            list.Append(TeamChrome.Muted("Your team library is read only right now."));
        }
        else
        {
            foreach (var team in _store.WritableTeams)
            {
                // A copy per iteration, so each item adds to its own team.
                var target = team;
                list.Append(TeamChrome.MenuItem(popover, team.Name, () =>
                    _ = TeamDocumentActions.AddAsync(_document, _store, target)));
            }
        }

        popover.SetChild(list);
        menu.SetPopover(popover);
        return menu;
    }

    private Widget BuildAdding()
    {
        var button = Toolbar("Adding…");
        button.Sensitive = false;
        return button;
    }

    // --- Already in the team library: say so, and stay clickable ------------------

    private Widget BuildInTeam(TeamDocumentLink? link)
    {
        var menu = global::Gtk.MenuButton.New();
        menu.AddCssClass("flat");
        menu.Valign = Align.Center;
        menu.TooltipText = $"This document is in {link?.TeamName ?? "your team library"}";

        // A label with a drop-down arrow, or plain text if that cannot be built.
        try
        {
            var label = GtkUi.Box(Orientation.Horizontal, 6);
            var text = new global::Gtk.Label();
            text.AddCssClass("accent");
            text.SetText("In Team Library");
            label.Append(text);
            label.Append(global::Gtk.Image.NewFromIconName("pan-down-symbolic"));
            menu.SetChild(label);
        }
        catch (System.Exception)
        {
            menu.Label = "In Team Library";
        }

        // With no link, both editing actions show as disabled rather than missing.
        var canEdit = link?.CanEdit ?? false;
        var popover = Popover.New();
        var list = TeamChrome.MenuList();

        list.Append(TeamChrome.MenuItem(popover, "Update Now",
            () => _ = TeamDocumentActions.UpdateAsync(_document, _store),
            canEdit, canEdit ? "Replace the team's copy with what is on screen" : null));
        list.Append(TeamChrome.MenuItem(popover, "Open Team Library", _openLibrary));
        list.Append(global::Gtk.Separator.New(Orientation.Horizontal));
        list.Append(TeamChrome.MenuItem(popover, "Remove from Team Library",
            () => _ = RemoveAsync(), canEdit));

        popover.SetChild(list);
        menu.SetPopover(popover);
        return menu;
    }

    // --- Network ------------------------------------------------------------------

    private Task RemoveAsync()
        => TeamDocumentActions.RemoveAsync(_document, _store,
            teamName => TeamPrompts.ConfirmAsync(
                _window(),
                $"Remove this from {teamName}?",
                "It goes for everybody on the team. The copy you have open stays on this computer.",
                "Remove",
                "Keep"));

    private static Button Toolbar(string label)
    {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        button.Valign = Align.Center;
        return button;
    }
}
