/*
 * Builds and runs a modal GTK window that lists one team's folders and documents, with a team
 * switcher, breadcrumbs, notices and a storage footer, plus string helpers for team permissions. A
 * TeamLibraryModel holds all library state. The window's local functions only read that model and
 * rebuild widgets from it, while user actions prompt for input and then call the model's async
 * methods. The model's PageChanged event triggers a full redraw and PropertyChanged a light one,
 * both posted through UiDispatcher. The returned task completes when the window is asked to close,
 * and a static field keeps a second call from opening another window while one is showing.
 * TeamPermissions maps the permission enum to wire strings, labels and explanations, and parses
 * wire strings leniently, treating anything unrecognised as full team access.
 */
using GALVORIX.Services.Pdf;
using GALVORIX.Services;
using BravelyAccountGtk;
using GALVORIX.Gtk;
using Gtk;

namespace GALVORIX.Teams;

/// <summary>
/// The team Library: folders and documents shared with a team, and how much
/// of the team's storage they use. Only one Library window is open at a time.
/// </summary>
internal static class TeamLibraryWindow
{
    /// <summary>
    /// Set when ShowAsync builds a window and cleared by that window's close-request handler. While
    /// it is non-null, a further ShowAsync call presents this window and returns without building
    /// another.
    /// </summary>
    private static global::Gtk.Window? _open;

    /// <summary>Shows the Library and resolves when it closes. With a
    /// <c>onOpenDocument</c> handler, opening a document hands the bytes over
    /// and closes the window so the app shows that document; without one the
    /// Library stays open and opened documents download instead.</summary>
    public static Task ShowAsync(
        global::Gtk.Window parent,
        TeamsStore store,
        Func<byte[], TeamDocument, TeamDocumentLink, Task>? onOpenDocument)
    {
        // Captured once per window. OpenDocumentAsync uses it to choose between handing bytes to
        // the caller and saving them through a save dialog.
        var downloadOnly = onOpenDocument is null;
        // With no teams nothing is built and the returned task is already complete, so a caller
        // awaiting it continues at once.
        if (!store.HasTeams) return Task.CompletedTask;
        if (_open is { } open)
        {
            // The Library is already open: bring it forward instead of
            // opening a second one.
            open.Present();
            return Task.CompletedTask;
        }

        // Starts on the active team and falls back to the first entry of store.Teams when no team
        // is active.
        var teamId = store.ActiveTeam?.Id ?? store.Teams[0].Id;
        var model = new TeamLibraryModel(store, teamId);
        // Completed only in the close-request handler; its task is what ShowAsync returns, so
        // callers wait for the window to close.
        var tcs = new TaskCompletionSource();
        var window = GalvorixDialogs.NewModal(parent, "Team Library");
        window.SetDefaultSize(880, 620);
        // Recorded before the window is shown, so any later ShowAsync call during this window's
        // lifetime finds it.
        _open = window;

        store.Track("team_library_opened", teamId);

        var split = GtkUi.Box(Orientation.Horizontal, 0);
        split.Hexpand = true;
        split.Vexpand = true;

        // Teams list, shown only when the signed-in account belongs to more
        // than one team.
        global::Gtk.Box? sidebarList = null;
        // With a single team neither the sidebar nor its separator is added, and sidebarList stays
        // null, which RenderSidebar checks before doing anything.
        if (store.Teams.Count > 1)
        {
            var sidebar = GtkUi.Box(Orientation.Vertical, 8);
            sidebar.WidthRequest = 200;
            sidebar.MarginStart = 12;
            sidebar.MarginEnd = 6;
            sidebar.MarginTop = 14;
            sidebar.Append(TeamChrome.SectionTitle("Teams"));

            sidebarList = GtkUi.Box(Orientation.Vertical, 4);
            var scroll = new global::Gtk.ScrolledWindow { Vexpand = true };
            scroll.SetPolicy(global::Gtk.PolicyType.Never, global::Gtk.PolicyType.Automatic);
            scroll.SetChild(sidebarList);
            sidebar.Append(scroll);

            split.Append(sidebar);
            split.Append(global::Gtk.Separator.New(Orientation.Vertical));
        }

        var root = GtkUi.Box(Orientation.Vertical, 10);
        root.Hexpand = true;
        root.Vexpand = true;
        root.MarginStart = 16;
        root.MarginEnd = 16;
        root.MarginTop = 14;
        root.MarginBottom = 14;
        split.Append(root);

        // Header: which team this is, and refresh.
        var header = TeamChrome.Row(10);
        var titles = GtkUi.Box(Orientation.Vertical, 1);
        titles.Hexpand = true;
        var title = new global::Gtk.Label { Halign = global::Gtk.Align.Start };
        title.AddCssClass("h2");
        title.SetText("Team Library");
        titles.Append(title);
        var subtitle = TeamChrome.Muted(model.TeamName);
        titles.Append(subtitle);
        header.Append(titles);
        // The reload task is discarded; the redraw comes from the model's events wired near the
        // end of ShowAsync.
        var refresh = TeamChrome.SmallButton("Refresh", () => _ = model.ReloadAsync(), "Read the team library again");
        header.Append(refresh);
        header.Append(TeamChrome.SmallButton("Close", () => window.Close()));
        root.Append(header);

        // Created empty; RenderRoot fills it from model.ReadOnlyNotice on every redraw.
        var readOnlyNotice = TeamChrome.Notice(null, true);
        root.Append(readOnlyNotice);

        // Breadcrumbs, and the buttons to add a folder or a file.
        var crumbBar = TeamChrome.Row(6);
        var crumbs = GtkUi.Box(Orientation.Horizontal, 6);
        crumbs.Hexpand = true;
        crumbBar.Append(crumbs);
        var newFolder = global::Gtk.Button.NewWithLabel("New Folder");
        newFolder.AddCssClass("flat");
        newFolder.Valign = global::Gtk.Align.Center;
        crumbBar.Append(newFolder);
        var addFile = global::Gtk.Button.NewWithLabel("Add a File");
        addFile.AddCssClass("cta-default");
        addFile.Valign = global::Gtk.Align.Center;
        crumbBar.Append(addFile);
        root.Append(crumbBar);

        var list = GtkUi.Box(Orientation.Vertical, 8);
        var listScroll = new global::Gtk.ScrolledWindow { Hexpand = true, Vexpand = true };
        listScroll.SetPolicy(global::Gtk.PolicyType.Never, global::Gtk.PolicyType.Automatic);
        listScroll.SetChild(list);
        root.Append(listScroll);

        // General notice that RenderRoot and the PropertyChanged handler fill with model.Notice,
        // or model.LoadError when there is no notice.
        var notice = TeamChrome.Notice(null);
        root.Append(notice);

        // Footer: how much of the team's storage this uses.
        var footer = TeamChrome.Row(16);
        var meter = new TeamStorageMeter { Hexpand = true };
        footer.Append(meter);
        // Stays hidden until RenderRoot finds model.HasOversight set.
        var oversight = TeamChrome.Muted("You can see everything here");
        oversight.Visible = false;
        footer.Append(oversight);
        root.Append(footer);

        window.SetChild(split);

        // Writes the choice to the store as well as the model. Nothing is redrawn here; the redraw
        // waits for the model's events.
        void SwitchTeam(string newTeamId)
        {
            store.SelectedTeamId = newTeamId;
            _ = model.SwitchTeamAsync(newTeamId);
        }

        // Rebuilt from scratch on each redraw. The current team's button is made insensitive, so
        // clicking cannot switch to the team already shown.
        void RenderSidebar()
        {
            if (sidebarList is null) return;
            TeamChrome.ClearChildren(sidebarList);
            foreach (var team in store.Teams)
            {
                var button = global::Gtk.Button.New();
                button.AddCssClass("flat");
                button.SetHalign(Align.Fill);
                var column = GtkUi.Box(Orientation.Vertical, 2);
                var name = new global::Gtk.Label { Halign = global::Gtk.Align.Start, Xalign = 0f };
                name.SetText(team.Name);
                column.Append(name);
                var detail = new global::Gtk.Label { Halign = global::Gtk.Align.Start, Xalign = 0f };
                detail.AddCssClass(team.IsReadOnly ? "error-text" : "muted");
                detail.SetText(team.IsReadOnly ? "Read only" : "Team Library");
                column.Append(detail);
                button.SetChild(column);
                button.Sensitive = team.Id != model.TeamId;
                var id = team.Id;
                button.OnClicked += (_, _) => SwitchTeam(id);
                sidebarList.Append(button);
            }
        }

        // The root crumb is disabled when FolderId is null, meaning the root is already showing,
        // and each breadcrumb folder is disabled when it is the current folder.
        void RenderCrumbs()
        {
            TeamChrome.ClearChildren(crumbs);

            var rootButton = TeamChrome.SmallButton(
                "Team Library",
                () => _ = model.OpenRootAsync());
            rootButton.Sensitive = model.FolderId is not null;
            crumbs.Append(rootButton);

            foreach (var folder in model.Breadcrumb)
            {
                var separator = TeamChrome.Muted("›");
                separator.Hexpand = false;
                crumbs.Append(separator);
                var crumb = folder;
                var button = TeamChrome.SmallButton(folder.Name, () => _ = model.OpenFolderAsync(crumb));
                button.Sensitive = folder.Id != model.FolderId;
                crumbs.Append(button);
            }
        }

        void RenderList()
        {
            TeamChrome.ClearChildren(list);

            // The error replaces the list only when nothing at all is loaded. If some folders or
            // documents are loaded, they still show and the error appears in the notice instead.
            if (!string.IsNullOrEmpty(model.LoadError) && model.Folders.Count == 0 && model.Documents.Count == 0)
            {
                var failure = GtkUi.Box(Orientation.Vertical, 10);
                failure.Halign = global::Gtk.Align.Center;
                failure.MarginTop = 40;
                failure.Append(TeamChrome.Muted(model.LoadError));
                failure.Append(TeamChrome.GhostButton("Try Again", () => _ = model.ReloadAsync()));
                list.Append(failure);
                return;
            }

            // The empty message depends on the folder: a null FolderId means the team root, and
            // any other value means a subfolder.
            if (model.IsEmpty)
            {
                var empty = TeamChrome.Muted(model.FolderId is null
                    ? "Documents your team adds show up here, on every device they sign in on."
                    : "This folder is empty.");
                empty.Halign = global::Gtk.Align.Center;
                empty.MarginTop = 40;
                list.Append(empty);
                return;
            }

            // Folders are always listed before documents, each group in the order the model gives.
            foreach (var folder in model.Folders)
            {
                list.Append(RenderFolder(folder));
            }

            foreach (var document in model.Documents)
            {
                list.Append(RenderDocument(document));
            }
        }

        global::Gtk.Widget RenderFolder(TeamFolder folder)
        {
            var card = TeamChrome.Card(6);
            var row = TeamChrome.Row(10);

            var button = global::Gtk.Button.New();
            button.AddCssClass("flat");
            button.Hexpand = true;
            button.SetHalign(Align.Fill);
            var content = GtkUi.Box(Orientation.Vertical, 2);
            content.Append(TeamChrome.Lead(folder.Name, true));
            content.Append(TeamChrome.PermissionBadge(folder.Permission));
            button.SetChild(content);
            button.OnClicked += (_, _) => _ = model.OpenFolderAsync(folder);
            row.Append(button);

            // A read-only team gets no folder actions menu, only the button that opens the folder.
            if (!model.IsReadOnly) row.Append(RenderFolderMenu(folder));
            card.Append(row);
            // The whole card is disabled while the model reports the folder as busy.
            card.Sensitive = !model.IsBusy(folder.Id);
            return card;
        }

        global::Gtk.Widget RenderFolderMenu(TeamFolder folder)
        {
            var menu = global::Gtk.MenuButton.New();
            menu.Label = "More";
            menu.AddCssClass("flat");
            menu.Valign = global::Gtk.Align.Center;
            menu.TooltipText = "Actions for this folder";

            var popover = global::Gtk.Popover.New();
            var items = TeamChrome.MenuList();
            items.Append(TeamChrome.MenuItem(popover, "Open", () => _ = model.OpenFolderAsync(folder)));
            items.Append(TeamChrome.MenuItem(popover, "Rename…", () => _ = RenameFolderAsync(folder)));
            items.Append(global::Gtk.Separator.New(Orientation.Horizontal));
            TeamChrome.AppendPermissionItems(popover, items, folder.Permission,
                p => _ = model.SetPermissionAsync(folder, p));
            items.Append(global::Gtk.Separator.New(Orientation.Horizontal));
            // Passes the folder's own id here, while the document menu passes null in the same
            // position.
            TeamChrome.AppendMoveItems(popover, items, model.AllFolders, folder.Id,
                d => _ = model.MoveAsync(folder, d));
            items.Append(global::Gtk.Separator.New(Orientation.Horizontal));
            items.Append(TeamChrome.MenuItem(popover, "Delete…", () => _ = DeleteFolderAsync(folder)));

            popover.SetChild(ScrolledMenu(items));
            menu.SetPopover(popover);
            return menu;
        }

        global::Gtk.Widget RenderDocument(TeamDocument document)
        {
            var card = TeamChrome.Card(6);
            var row = TeamChrome.Row(10);

            var button = global::Gtk.Button.New();
            button.AddCssClass("flat");
            button.Hexpand = true;
            button.SetHalign(Align.Fill);
            var content = GtkUi.Box(Orientation.Vertical, 3);
            content.Append(TeamChrome.Lead(document.DisplayName, true));
            var meta = GtkUi.Box(Orientation.Horizontal, 8);
            meta.Append(TeamChrome.PermissionBadge(document.Permission));
            var details = DocumentDetails(document);
            if (!string.IsNullOrEmpty(details)) meta.Append(TeamChrome.Muted(details));
            content.Append(meta);
            button.SetChild(content);
            button.OnClicked += (_, _) => _ = OpenDocumentAsync(document);
            row.Append(button);

            // The menu needs both document.CanEdit and a writable team. Without it, only opening
            // is possible.
            if (document.CanEdit && !model.IsReadOnly) row.Append(RenderDocumentMenu(document));
            card.Append(row);
            // Also disabled while this document is the one being opened, so a second click does
            // nothing until the redraw after the fetch.
            card.Sensitive = !model.IsBusy(document.Id) && model.OpeningDocumentId != document.Id;
            return card;
        }

        global::Gtk.Widget RenderDocumentMenu(TeamDocument document)
        {
            var menu = global::Gtk.MenuButton.New();
            menu.Label = "More";
            menu.AddCssClass("flat");
            menu.Valign = global::Gtk.Align.Center;
            menu.TooltipText = "Actions for this document";

            var popover = global::Gtk.Popover.New();
            var items = TeamChrome.MenuList();
            items.Append(TeamChrome.MenuItem(popover, "Open", () => _ = OpenDocumentAsync(document)));
            items.Append(TeamChrome.MenuItem(popover, "Rename…", () => _ = RenameDocumentAsync(document)));
            items.Append(global::Gtk.Separator.New(Orientation.Horizontal));
            TeamChrome.AppendPermissionItems(popover, items, document.Permission,
                p => _ = model.SetPermissionAsync(document, p));
            items.Append(global::Gtk.Separator.New(Orientation.Horizontal));
            TeamChrome.AppendMoveItems(popover, items, model.AllFolders, null,
                d => _ = model.MoveAsync(document, d));
            items.Append(global::Gtk.Separator.New(Orientation.Horizontal));
            items.Append(TeamChrome.MenuItem(popover, "Delete…", () => _ = DeleteDocumentAsync(document)));

            popover.SetChild(ScrolledMenu(items));
            menu.SetPopover(popover);
            return menu;
        }

        // ----- actions ---------------------------------------------------------

        async Task NewFolderAsync()
        {
            // A null name means the prompt was cancelled, and nothing reaches the model. The same
            // rule holds in both rename actions.
            var name = await TeamPrompts.TextAsync(window, "New folder",
                "New folders take your team's default permission. You can change it afterwards.", "", "Create", "Name");
            if (name is null) return;
            await model.CreateFolderAsync(name);
        }

        async Task RenameFolderAsync(TeamFolder folder)
        {
            var name = await TeamPrompts.TextAsync(window, "Rename", null, folder.Name, "Rename", "Name");
            if (name is null) return;
            await model.RenameAsync(folder, name);
        }

        async Task DeleteFolderAsync(TeamFolder folder)
        {
            // Declining the confirmation returns before the model is called. The folder delete and
            // the document delete work the same way.
            if (!await TeamPrompts.ConfirmAsync(window, "Delete this folder?",
                    $"“{folder.Name}” has to be empty first.", "Delete", "Keep")) return;
            await model.DeleteAsync(folder);
        }

        async Task RenameDocumentAsync(TeamDocument document)
        {
            var name = await TeamPrompts.TextAsync(window, "Rename", null, document.DisplayName, "Rename", "Name");
            if (name is null) return;
            await model.RenameAsync(document, name);
        }

        async Task DeleteDocumentAsync(TeamDocument document)
        {
            if (!await TeamPrompts.ConfirmAsync(window, "Delete this document?",
                    $"“{document.DisplayName}” goes for everybody on the team. This cannot be undone.", "Delete", "Keep")) return;
            await model.DeleteAsync(document);
        }

        // Open the document in the app's own viewer. With no viewer handler
        // the document downloads instead.
        async Task OpenDocumentAsync(TeamDocument document)
        {
            // Redraws once before the fetch. A null result redraws again through the dispatcher so
            // the list reflects the model's state afterwards, and nothing is tracked.
            RenderRoot();
            var bytes = await model.BytesAsync(document);
            if (bytes == null)
            {
                UiDispatcher.Post(RenderRoot);
                return;
            }
            store.Track("team_document_opened", model.TeamId);
            // In download-only mode the window stays open, and the bytes go to the save flow
            // below.
            if (downloadOnly)
            {
                await SaveDownloadedTeamDocumentAsync(document, bytes);
                return;
            }
            // The link is read before the window closes. Close() emits close-request, so the
            // handler clears _open and completes ShowAsync's task before onOpenDocument runs.
            var link = model.LinkFor(document);
            window.Close();
            await onOpenDocument!(bytes, document, link);
        }

        async Task SaveDownloadedTeamDocumentAsync(TeamDocument document, byte[] bytes)
        {
            // A null destination means the save dialog was cancelled. That path sets no notice and
            // skips the redraw.
            var destination = await GALVORIX.Gtk.GalvorixDialogs.SavePdfAsync(window, document.Filename);
            if (destination == null)
                return;
            try
            {
                await PdfSigningService.WriteAtomicAsync(destination, bytes);
                model.Notice = $"Saved {System.IO.Path.GetFileName(destination)}.";
            }
            catch (Exception ex)
            {
                // Only the exception's type name goes to the diagnostic log, with no path or
                // message.
                DiagnosticLogBuffer.Shared.Warn(
                    "teams",
                    $"library_download_failed exception={ex.GetType().FullName}");
                model.Notice = "Could not save that file. Try another location.";
            }
            // Redraws after both success and failure so the new model.Notice is shown.
            UiDispatcher.Post(RenderRoot);
        }

        async Task AddFileAsync()
        {
            var path = await GALVORIX.Gtk.GalvorixDialogs.OpenPdfAsync(window);
            if (path is null) return;

            byte[] bytes;
            try
            {
                // A read failure sets a notice, logs the exception type and stops before any
                // parsing or upload.
                bytes = await File.ReadAllBytesAsync(path);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn(
                    "teams",
                    $"library_add_read_failed exception={ex.GetType().FullName}");
                model.Notice = "Could not read that file. Try another copy of it.";
                UiDispatcher.Post(RenderRoot);
                return;
            }

            // The page count comes from opening the bytes with PdfSharp in Import mode. Any
            // exception, or a count of zero or less, gives the same "not a PDF" notice and stops
            // before the upload.
            int pages;
            try
            {
                using var stream = new MemoryStream(bytes, writable: false);
                using var document = PdfSharp.Pdf.IO.PdfReader.Open(
                    stream, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                pages = document.PageCount;
            }
            catch
            {
                model.Notice = "That does not look like a PDF we can read.";
                UiDispatcher.Post(RenderRoot);
                return;
            }
            if (pages <= 0)
            {
                model.Notice = "That does not look like a PDF we can read.";
                UiDispatcher.Post(RenderRoot);
                return;
            }

            // Only the file name, not the full path, is passed to the model with the bytes and the
            // page count.
            await model.UploadAsync(bytes, Path.GetFileName(path), pages);
        }

        // The full redraw: it refreshes the header, both notices, the storage meter, the oversight
        // label and the add buttons, then rebuilds the sidebar, crumbs and list. model.Notice
        // takes precedence over model.LoadError in the general notice.
        void RenderRoot()
        {
            subtitle.SetText(model.TeamName);
            refresh.Sensitive = !model.IsLoading;
            TeamChrome.SetNotice(readOnlyNotice, model.ReadOnlyNotice);
            TeamChrome.SetNotice(notice, model.Notice ?? model.LoadError);
            meter.Update(model.Storage);
            oversight.Visible = model.HasOversight;
            newFolder.Visible = !model.IsReadOnly;
            addFile.Visible = !model.IsReadOnly;

            RenderSidebar();
            RenderCrumbs();
            RenderList();
        }

        // Wired only after every local function exists. The model events below are subscribed
        // before LoadAsync starts, so the first load's events reach a handler.
        newFolder.OnClicked += (_, _) => _ = NewFolderAsync();
        addFile.OnClicked += (_, _) => _ = AddFileAsync();
        // PageChanged triggers the full redraw. PropertyChanged updates only the refresh button
        // and the general notice, leaving the lists as they are.
        model.PageChanged += () => UiDispatcher.Post(RenderRoot);
        model.PropertyChanged += (_, _) => UiDispatcher.Post(() =>
        {
            refresh.Sensitive = !model.IsLoading;
            TeamChrome.SetNotice(notice, model.Notice ?? model.LoadError);
        });

        // Returning false lets the close go ahead. TrySetResult keeps a repeated close request
        // from throwing on the already completed source.
        window.OnCloseRequest += (_, _) => { _open = null; tcs.TrySetResult(); return false; };
        window.Present();
        // The first render shows the empty model state right away; LoadAsync fills it later
        // through the model's events.
        RenderRoot();
        _ = model.LoadAsync();
        return tcs.Task;
    }

    /// <summary>A popover list long enough to have a lot of folders must not
    /// push off the bottom of the screen.</summary>
    internal static global::Gtk.Widget ScrolledMenu(global::Gtk.Box items)
    {
        // PropagateNaturalHeight sizes the popover to its items up to 360, after which the list
        // scrolls vertically.
        var scroll = new global::Gtk.ScrolledWindow { PropagateNaturalHeight = true, MaxContentHeight = 360 };
        scroll.SetPolicy(global::Gtk.PolicyType.Never, global::Gtk.PolicyType.Automatic);
        scroll.SetChild(items);
        return scroll;
    }

    /// <summary>One line about a document: signing status, who added it,
    /// its size and how long ago it changed.</summary>
    internal static string DocumentDetails(TeamDocument document)
    {
        // Parts are added in a fixed order and joined with " · ". For example, SigningStatus
        // "awaiting_signature" becomes "Awaiting signature", then "Added by you", then the
        // formatted size, then the age. With no parts the result is an empty string, which
        // RenderDocument skips.
        var parts = new List<string>();
        var signing = document.SigningStatus;
        if (!string.IsNullOrEmpty(signing))
        {
            parts.Add(Sentence(signing.Replace("_", " ")));
        }
        // The uploader's email is shown only when the document was not uploaded by the current
        // user and the email is not null or empty.
        if (document.UploadedByMe)
        {
            parts.Add("Added by you");
        }
        else if (!string.IsNullOrEmpty(document.UploadedByEmail))
        {
            parts.Add(document.UploadedByEmail!);
        }
        // The pattern skips a null or zero size and binds the value only when it is positive.
        if (document.SizeBytes is > 0 and var size)
        {
            parts.Add(TeamByteFormat.String(size));
        }
        // UpdatedAt is preferred, falling back to CreatedAt. A null result from TeamTime.Ago adds
        // nothing.
        var ago = TeamTime.Ago(document.UpdatedAt ?? document.CreatedAt);
        if (ago != null) parts.Add(ago);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Upper-cases only the first character, so "pending review" becomes "Pending review". An empty
    /// string is returned as it is, so value[0] is never read on it.
    /// </summary>
    internal static string Sentence(string value) =>
        value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];
}

/// <summary>Wire values, labels and explanations for team permissions.</summary>
public static class TeamPermissions
{
    /// <summary>
    /// Any value other than Private and TeamView, including an undefined enum value, maps to
    /// "team_full". DisplayName and Explanation follow the same rule.
    /// </summary>
    public static string Wire(this TeamPermission permission) => permission switch
    {
        TeamPermission.Private => "private",
        TeamPermission.TeamView => "team_view",
        _ => "team_full",
    };

    public static string DisplayName(this TeamPermission permission) => permission switch
    {
        TeamPermission.Private => "Private",
        TeamPermission.TeamView => "Team: View",
        _ => "Team: Full access",
    };

    /// <summary>What the permission means, in one sentence.</summary>
    public static string Explanation(this TeamPermission permission) => permission switch
    {
        TeamPermission.Private => "Only you can open this.",
        TeamPermission.TeamView => "Everyone on the team can open and download it.",
        _ => "Everyone on the team can edit, send for signature, and delete it.",
    };

    /// <summary>
    /// Normalises before matching. For example, " Team: View " is trimmed and lower-cased to "team:
    /// view", its spaces are removed to give "team:view", and the colon becomes an underscore,
    /// giving "team_view", which is TeamView. Null, empty or unrecognised input yields TeamFull.
    /// </summary>
    public static TeamPermission FromWire(string? raw)
    {
        var key = (raw ?? "").Trim().ToLowerInvariant()
            .Replace(" ", "").Replace(":", "_").Replace("-", "_");
        return key switch
        {
            "private" or "only_me" or "private_to_me" or "me" => TeamPermission.Private,
            "view" or "read" or "team_view" or "read_only" or "readonly" => TeamPermission.TeamView,
            _ => TeamPermission.TeamFull,
        };
    }

    /// <summary>Every permission, from the most private to the most open.</summary>
    public static readonly TeamPermission[] All =
        [TeamPermission.Private, TeamPermission.TeamView, TeamPermission.TeamFull];
}
