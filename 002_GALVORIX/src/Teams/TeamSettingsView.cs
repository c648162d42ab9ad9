/*
 * Builds the team settings page from the shared TeamsStore and one TeamAdminModel for the active
 * team, and rebuilds its whole body on every change instead of updating individual widgets. Bind
 * picks or creates the model for the active team and starts a load. Render clears the body and
 * appends sections according to the model's permission flags. Buttons, switches and choosers hand
 * work to async model or store methods, and the model's StateChanged and the store's Changed
 * events post another Render. While Render runs, _suppressWrites is true, so values the page sets
 * itself are not sent back as user changes.
 */
using BravelyAccountGtk;
using Gtk;

namespace GALVORIX.Teams;

/// <summary>
/// Everything a person can do to their teams, as sections of a preferences page:
/// join in progress, pick an organisation, rename it, change seats, invite people,
/// set defaults, and the two things that are only ever confirmed - removing a
/// person and leaving.
///
/// Nothing here edits anything. Every change is a server call, and the page shows
/// what the server actually says afterwards.
/// </summary>
internal sealed class TeamSettingsView : Box
{
    private readonly TeamsStore _store;
    /// <summary>
    /// Called each time a prompt opens, so confirmations are parented to whatever window the
    /// function returns at that moment.
    /// </summary>
    private readonly Func<Window> _window;
    /// <summary>
    /// Passed straight to the Open Team Library button in the Team section.
    /// </summary>
    private readonly Action _openLibrary;

    /// <summary>
    /// The only child of this box; Render empties and refills it, so section widgets and their
    /// handlers last only until the next render.
    /// </summary>
    private readonly Box _body;
    /// <summary>
    /// Null when there is no active team; replaced only when the active team's id differs from
    /// TeamId, otherwise reused across renders.
    /// </summary>
    private TeamAdminModel? _model;

    // True while the page writes a value the user did not type, so a changed
    // handler does not turn that write into a second server call.
    private bool _suppressWrites;

    public TeamSettingsView(TeamsStore store, Func<Window> window, Action openLibrary)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _store = store;
        _window = window;
        _openLibrary = openLibrary;
        Hexpand = true;
        Vexpand = true;

        _body = GtkUi.Box(Orientation.Vertical, 10);
        _body.MarginStart = 16;
        _body.MarginEnd = 16;
        _body.MarginTop = 16;
        _body.MarginBottom = 16;
        Append(_body);

        _store.Changed += OnStoreChanged;
        // Unsubscribing on unrealize keeps a discarded page from being rebuilt by later store
        // changes.
        OnUnrealize += (_, _) => _store.Changed -= OnStoreChanged;

        // Binds right away so the page has content before the store first raises Changed.
        Bind();
    }

    // ---------- Binding ----------

    private void OnStoreChanged() => UiDispatcher.Post(() =>
    {
        // A change of active team, including to or from none, needs Bind to swap models; otherwise
        // the existing model is kept and only redrawn. With no team and no model, both ids are
        // null, so this just renders.
        if (_store.ActiveTeam?.Id != _model?.TeamId) Bind();
        else Render();
    });

    private void Bind()
    {
        var team = _store.ActiveTeam;
        // With no active team the model is dropped, and Render shows at most the invitations.
        if (team is null)
        {
            _model = null;
            Render();
            return;
        }

        if (_model?.TeamId != team.Id)
        {
            // The new model's state changes are posted to the dispatcher, so each one rebuilds the
            // page.
            _model = new TeamAdminModel(_store, team.Id);
            _model.StateChanged += () => UiDispatcher.Post(Render);
        }

        Render();
        // Render runs first so the placeholder shows during the load; the load also runs when the
        // model is reused, so every Bind refreshes.
        _model.LoadAsync();
    }

    private void Render()
    {
        // The finally block resets the flag on the early returns and on exceptions, so handlers
        // are never left muted.
        _suppressWrites = true;
        try
        {
            TeamChrome.ClearChildren(_body);
            // Invitations come before everything else and appear even when the user has no teams
            // yet.
            if (_store.HasInvitations) _body.Append(InvitationsSection());

            // Without any team, the page shows only invitations, or nothing.
            if (!_store.HasTeams)
                return;

            // A picker with one entry would offer no choice, so it needs two or more teams.
            if (_store.Teams.Count > 1)
                _body.Append(TeamPicker());

            // Taken once so every check below reads the same model.
            var model = _model;
            // Until the model has loaded its team, only a placeholder or the load error appears beneath the picker.
            if (model is null || model.Team is null)
            {
                if (model is not null && !string.IsNullOrEmpty(model.LoadError))
                    _body.Append(TeamChrome.Notice(model.LoadError, error: true));
                else
                    _body.Append(TeamChrome.Muted("Reading your team…"));
                return;
            }

            // Once a team has loaded, a later load error is shown above the sections, which still
            // draw from the last loaded data.
            if (!string.IsNullOrEmpty(model.LoadError))
                _body.Append(TeamChrome.Notice(model.LoadError, error: true));

            if (!string.IsNullOrEmpty(model.Notice))
                _body.Append(TeamChrome.Notice(model.Notice, error: false));

            _body.Append(TeamSection(model));
            _body.Append(MembersSection(model));
            // Each section depends on a model flag; seats and billing share CanManageBilling, and
            // only the owner gets the oversight switch.
            if (model.CanManageMembers) _body.Append(DomainSection(model));
            if (model.CanManageBilling) _body.Append(SeatsSection(model));
            if (model.CanManageBilling) _body.Append(BillingSection(model));
            if (model.IsOwner)          _body.Append(OversightSection(model));
            if (model.CanManageMembers) _body.Append(DefaultsSection(model));
            if (model.CanLeave)         _body.Append(LeaveSection(model));
        }
        finally
        {
            _suppressWrites = false;
        }
    }

    // ---------- Sections ----------

    private Widget InvitationsSection()
    {
        var box = GtkUi.Box(Orientation.Vertical, 8);
        box.Append(TeamChrome.SectionTitle("Invitations"));

        foreach (var invitation in _store.Invitations)
        {
            var card = TeamChrome.Card(10);
            card.Append(TeamChrome.Lead($"You have been invited to {invitation.TeamName}.", bold: true));
            // The invitee sees the oversight disclosure before accepting, which is why a
            // successful join marks that notice as seen.
            card.Append(TeamChrome.Muted(TeamsStore.OversightDisclosure(invitation.TeamName, true)));

            // When TeamTime.Day returns null, the expiry line is left out.
            var expires = TeamTime.Day(invitation.InviteExpiresAt);
            if (expires is not null)
                card.Append(TeamChrome.Muted("This invitation is good until " + expires + "."));

            // Built empty and filled only if accepting fails.
            var failure = TeamChrome.Notice(null, error: true);

            var accept = Button.NewWithLabel("Accept");
            accept.AddCssClass("cta-loud");
            accept.Halign = Align.Start;

            var target = invitation;
            accept.OnClicked += (_, _) =>
            {
                // Disabling the button immediately stops a second click from starting a second
                // accept while the first is pending.
                accept.Sensitive = false;
                accept.SetLabel("Joining…");
                _ = AcceptAsync(target, accept, failure);
            };

            card.Append(accept);
            card.Append(failure);
            box.Append(card);
        }
        return box;
    }

    private async Task AcceptAsync(TeamInvitation invitation, Button accept, Label failure)
    {
        // The outcome holds either the joined team or an error message, never both.
        var outcome = await _store.AcceptAsync(invitation);
        if (outcome.Joined)
        {
            _store.MarkOversightNoticeSeen(invitation.TeamId);
            // Selecting the joined team and rebinding moves the page onto it; if a store change
            // already switched the model, Bind reuses it by id.
            _store.SelectedTeamId = invitation.TeamId;
            Bind();
            return;
        }

        // On failure the button is restored so the user can retry, and the error goes into the
        // card's notice.
        accept.Sensitive = true;
        accept.SetLabel("Accept");
        TeamChrome.SetNotice(failure, outcome.Error);
    }

    private Widget TeamPicker()
    {
        var card = TeamChrome.Card(10);
        var row = TeamChrome.Row(8);
        row.Append(TeamChrome.Lead("Team", bold: true));

        // names is indexed like _store.Teams, so a dropdown position maps straight back to a team.
        // With teams A, B and C and B selected, selected becomes 1; if no id matches, the first
        // team shows.
        var names = new string[_store.Teams.Count];
        uint selected = 0;
        for (var i = 0; i < _store.Teams.Count; i++)
        {
            names[i] = _store.Teams[i].Name;
            if (_store.Teams[i].Id == _store.SelectedTeamId) selected = (uint)i;
        }

        var chooser = DropDown.NewFromStrings(names);
        // This fires a notify while _suppressWrites is still true, so the handler ignores it.
        chooser.SetSelected(selected);
        chooser.OnNotify += (sender, args) =>
        {
            // The dropdown notifies for several properties; only a change of selection matters.
            if (_suppressWrites || args.Pspec.GetName() != "selected") return;
            var index = (int)chooser.GetSelected();
            // GTK reports no selection as the largest uint, which casts to -1, so this check also
            // catches an empty selection.
            if (index < 0 || index >= _store.Teams.Count) return;
            _store.SelectedTeamId = _store.Teams[index].Id;
            Bind();
        };

        row.Append(chooser);
        card.Append(row);
        return card;
    }

    private Widget TeamSection(TeamAdminModel model)
    {
        var card = TeamChrome.Card(10);

        if (model.CanManageMembers)
        {
            var row = TeamChrome.Row(8);
            var entry = new Entry
            {
                Hexpand = true,
                PlaceholderText = "Team name"
            };
            // The text is set before the notify handler is attached, so filling the entry does not
            // write back into the model.
            entry.SetText(model.DraftName);
            entry.OnNotify += (_, args) =>
            {
                // The draft name follows every keystroke; Rename sends whatever the draft holds
                // when clicked.
                if (args.Pspec.GetName() == "text") model.DraftName = entry.GetText() ?? string.Empty;
            };
            row.Append(entry);

            // Label and sensitivity are fixed when the section is built, so they change only when
            // Render runs again.
            var save = Button.NewWithLabel(model.IsBusy("name") ? "Saving…" : "Rename");
            save.Sensitive = !model.IsBusy("name");
            save.OnClicked += (_, _) => model.RenameAsync();
            row.Append(save);
            card.Append(row);
        }
        else
        {
            var row = TeamChrome.Row(8);
            row.Append(TeamChrome.Lead("Name", bold: true));
            row.Append(TeamChrome.Muted(model.TeamName));
            card.Append(row);
        }

        var roleRow = TeamChrome.Row(8);
        roleRow.Append(TeamChrome.Lead("Your role", bold: true));
        // Falls back to Member if the team data is absent.
        roleRow.Append(TeamChrome.Muted(TeamEnums.DisplayName(model.Team?.Role ?? TeamRole.Member)));
        card.Append(roleRow);

        var meter = new TeamStorageMeter();
        meter.Update(model.Storage);
        card.Append(meter);

        card.Append(TeamChrome.GhostButton("Open Team Library", _openLibrary));

        // Owners get the oversight switch instead, so only non-owners see the disclosure.
        if (!model.IsOwner)
            card.Append(TeamChrome.Muted(TeamsStore.OversightDisclosure(model.TeamName, model.Team?.AdminsHaveOversight == true)));

        if (model.IsReadOnly)
            card.Append(TeamChrome.Notice("This team library is read only. You can still download what is in it.", error: true));

        return Section("Team", card);
    }

    private Widget MembersSection(TeamAdminModel model)
    {
        var card = TeamChrome.Card(10);

        if (model.CanManageMembers)
        {
            var row = TeamChrome.Row(8);
            var entry = new Entry
            {
                Hexpand = true,
                PlaceholderText = "Email address"
            };
            entry.SetText(model.InviteEmail);

            var invite = Button.NewWithLabel(model.IsBusy("invite") ? "Sending…" : "Invite");
            // The button needs both an idle invite operation and an address the model accepts.
            invite.Sensitive = !model.IsBusy("invite") && model.IsInviteEmailUsable;

            entry.OnNotify += (_, args) =>
            {
                if (args.Pspec.GetName() != "text") return;
                model.InviteEmail = entry.GetText() ?? string.Empty;
                // The page is not rebuilt on each keystroke, so the button's sensitivity is
                // recomputed here as the address changes.
                invite.Sensitive = !model.IsBusy("invite") && model.IsInviteEmailUsable;
            };
            entry.OnActivate += (_, _) =>
            {
                // Enter sends only when the button is enabled, so the keyboard follows the same
                // rule as the click.
                if (invite.Sensitive) model.InviteAsync();
            };
            invite.OnClicked += (_, _) => model.InviteAsync();
            row.Append(entry);
            row.Append(invite);
            card.Append(row);
            card.Append(TeamChrome.Muted("An invitation holds a seat for 14 days."));
        }

        var members = model.SortedMembers;
        foreach (var member in members)
            card.Append(MemberRow(model, member));

        // An empty list reads differently for managers, who can invite, and for others, who may
        // simply not be shown the members.
        if (members.Count == 0)
            card.Append(TeamChrome.Muted(model.CanManageMembers
                ? "Nobody else yet. Invite somebody by email above."
                : "Only the owner and admins can see who is on this team."));

        return Section("Members", card);
    }

    private Widget MemberRow(TeamAdminModel model, TeamMember member)
    {
        var row = TeamChrome.Row(10);

        var info = GtkUi.Box(Orientation.Vertical, 2);
        info.Hexpand = true;
        info.Append(TeamChrome.Lead(member.DisplayName, bold: true));

        var detail = GtkUi.Box(Orientation.Horizontal, 8);
        detail.Append(TeamChrome.Muted(TeamEnums.DisplayName(member.Role)));
        if (member.IsPending)
        {
            var pending = new Label { Halign = Align.Start, Xalign = 0 };
            pending.AddCssClass("accent");
            pending.SetText("Invited");
            detail.Append(pending);
        }
        if (member.JoinedVia == TeamJoinPath.Domain)
            detail.Append(TeamChrome.Muted("Joined by domain"));
        info.Append(detail);
        row.Append(info);

        // One busy flag per member id disables both the role menu and the remove button while a
        // call about that person runs.
        var busy = model.IsBusy(member.Id);

        // The owner menu: role changes, ownership transfer.
        if (model.IsOwner && !member.IsPending && member.Role != TeamRole.Owner)
        {
            var menu = MenuButton.New();
            menu.Label = "Role";
            menu.AddCssClass("flat");
            menu.Valign = Align.Center;
            menu.Sensitive = !busy;

            var popover = Popover.New();
            var list = TeamChrome.MenuList();
            // The item for the member's current role is disabled, so only the other role can be
            // chosen.
            list.Append(TeamChrome.MenuItem(popover, "Make Admin",
                () => model.SetRoleAsync(member, TeamRole.Admin), enabled: member.Role != TeamRole.Admin));
            list.Append(TeamChrome.MenuItem(popover, "Make Member",
                () => model.SetRoleAsync(member, TeamRole.Member), enabled: member.Role != TeamRole.Member));
            list.Append(Separator.New(Orientation.Horizontal));
            list.Append(TeamChrome.MenuItem(popover, "Transfer Ownership…",
                () => _ = TransferAsync(model, member)));
            popover.SetChild(list);
            menu.SetPopover(popover);

            row.Append(menu);
        }

        if (model.CanRemove(member))
        {
            var remove = TeamChrome.SmallButton(member.IsPending ? "Withdraw" : "Remove",
                () => _ = RemoveAsync(model, member),
                member.IsPending ? "Withdraw this invitation" : "Remove from the team");
            remove.AddCssClass("destructive-action");
            remove.Sensitive = !busy;
            row.Append(remove);
        }

        return row;
    }

    private async Task TransferAsync(TeamAdminModel model, TeamMember member)
    {
        // Declining the prompt returns without calling the model.
        if (!await TeamPrompts.ConfirmAsync(_window(), "Transfer ownership?",
                $"{member.DisplayName} becomes the owner and takes over seats, billing, and roles. You become an admin.",
                "Transfer", cancelLabel: "Cancel"))
            return;

        await model.TransferOwnershipAsync(member);
    }

    private async Task RemoveAsync(TeamAdminModel model, TeamMember member)
    {
        // Read once so the title, text and button labels all describe the same case.
        var pending = member.IsPending;
        if (!await TeamPrompts.ConfirmAsync(_window(),
                pending ? "Withdraw this invitation?" : "Remove this person?",
                pending
                    ? "The seat they were holding frees up for somebody else."
                    : $"{member.DisplayName} loses access to the team library. What they added to it stays with the team.",
                pending ? "Withdraw" : "Remove", cancelLabel: "Keep"))
            return;

        await model.RemoveAsync(member);
    }

    private Widget DomainSection(TeamAdminModel model)
    {
        var card = TeamChrome.Card(10);

        var domain = model.Domain;
        // A connected domain offers only Disconnect; otherwise the user can connect the domain of
        // their own address.
        if (!string.IsNullOrEmpty(domain))
        {
            var row = TeamChrome.Row(8);
            row.Append(TeamChrome.Lead(domain, bold: true));
            var disconnect = Button.NewWithLabel("Disconnect");
            disconnect.Sensitive = !model.IsBusy("domain");
            disconnect.OnClicked += (_, _) => _ = DisconnectDomainAsync(model);
            row.Append(disconnect);
            card.Append(row);
            card.Append(TeamChrome.Muted("People who sign in with a verified address on this domain join the team while there are free seats. Nobody is ever billed automatically for it."));
        }
        else
        {
            var mine = model.MyDomain;
            var row = TeamChrome.Row(8);
            row.Append(TeamChrome.Lead(mine is null ? "Connect my domain" : $"Connect {mine}", bold: true));
            var connect = Button.NewWithLabel(model.IsBusy("domain") ? "Connecting…" : "Connect");
            // Connect stays disabled when the model has no domain of the user's to offer.
            connect.Sensitive = !model.IsBusy("domain") && mine is not null;
            connect.OnClicked += (_, _) => model.ClaimDomainAsync();
            row.Append(connect);
            card.Append(row);
            card.Append(TeamChrome.Muted("Connects the domain of your own sign-in address so colleagues on it join without an invitation. Personal email services cannot be connected."));
        }

        return Section("Domain", card);
    }

    private async Task DisconnectDomainAsync(TeamAdminModel model)
    {
        // Disconnecting is confirmed first; connecting is not.
        if (!await TeamPrompts.ConfirmAsync(_window(), "Disconnect this domain?",
                "Nobody joins automatically after this. People already on the team keep their seats.",
                "Disconnect", cancelLabel: "Keep"))
            return;

        await model.ReleaseDomainAsync();
    }

    private Widget SeatsSection(TeamAdminModel model)
    {
        var card = TeamChrome.Card(10);

        var row = TeamChrome.Row(8);
        row.Append(TeamChrome.Lead("Seats", bold: true));

        // The spin allows 2 to 1000 seats in steps of one.
        var spin = SpinButton.NewWithRange(2, 1000, 1);
        // Math.Max keeps the shown value inside the spin's range; a draft of 0 shows as 2, and
        // model.DraftSeats itself is not changed here.
        spin.SetValue(Math.Max(2, model.DraftSeats));
        spin.Valign = Align.Center;

        var save = Button.NewWithLabel(model.IsBusy("seats") ? "Saving…" : "Save");
        // Save needs a draft different from the team's current seats: with 5 seats, a draft of 7
        // enables it and a draft of 5 does not. Missing team data counts as 0.
        save.Sensitive = !model.IsBusy("seats") && model.DraftSeats != (model.Team?.Seats ?? 0);

        spin.OnValueChanged += (_, _) =>
        {
            // Ignores value changes made while the page is rendering.
            if (_suppressWrites) return;
            model.DraftSeats = spin.GetValueAsInt();
            save.Sensitive = !model.IsBusy("seats") && model.DraftSeats != (model.Team?.Seats ?? 0);
        };
        save.OnClicked += (_, _) => model.ApplySeatsAsync();

        row.Append(spin);
        row.Append(save);
        card.Append(row);
        card.Append(TeamChrome.Muted(model.SeatsSummary));
        // The stated floor comes from the model, not from the spin's lower bound of 2.
        card.Append(TeamChrome.Muted(
            $"Extra seats are charged now for the rest of this period. Removing seats takes effect at your " +
            $"next renewal, and you cannot go below {model.MinimumSeats}."));

        return Section("Seats", card);
    }

    private Widget BillingSection(TeamAdminModel model)
    {
        var card = TeamChrome.Card(10);
        var row = TeamChrome.Row(8);
        row.Append(TeamChrome.Lead("Payment method, invoices, and cancellation", bold: true));
        var billing = Button.NewWithLabel(model.IsBusy("billing") ? "Opening…" : "Billing");
        billing.Sensitive = !model.IsBusy("billing");
        billing.OnClicked += (_, _) => model.OpenBillingAsync();
        row.Append(billing);
        card.Append(row);

        // When TeamTime.Day returns null for the period end, the paid-through line is left out.
        var end = TeamTime.Day(model.Team?.CurrentPeriodEnd);
        if (end is not null)
            card.Append(TeamChrome.Muted("This plan is paid through " + end + ". Billing has the rest."));

        return Section("Billing", card);
    }

    private Widget OversightSection(TeamAdminModel model)
    {
        var card = TeamChrome.Card(10);
        var row = GtkUi.SwitchRow("Admins can see everything in the team library", model.Team?.AdminsHaveOversight == true,
            value =>
            {
                // Setting the switch's initial state during Render must not send a change.
                if (_suppressWrites) return;
                _ = model.SetAdminsHaveOversightAsync(value);
            });
        // Disabled while an oversight change is pending, so two toggles cannot overlap.
        row.Sensitive = !model.IsBusy("oversight");
        card.Append(row);
        card.Append(TeamChrome.Muted(
            "As the owner you can always see everything in the team library, including items somebody marked Private. " +
            "Turning this on gives your admins the same view. Members are told about this before they join."));
        return Section("Oversight", card);
    }

    private Widget DefaultsSection(TeamAdminModel model)
    {
        var card = TeamChrome.Card(10);

        var row = TeamChrome.Row(8);
        row.Append(TeamChrome.Lead("New documents and folders", bold: true));

        // names is indexed like TeamPermissions.All, so a dropdown position maps back to a
        // permission; with no match the first permission is shown.
        var names = new string[TeamPermissions.All.Length];
        uint selected = 0;
        for (var i = 0; i < TeamPermissions.All.Length; i++)
        {
            names[i] = TeamPermissions.DisplayName(TeamPermissions.All[i]);
            if (TeamPermissions.All[i] == model.Prefs.DefaultPermission) selected = (uint)i;
        }

        var chooser = DropDown.NewFromStrings(names);
        chooser.SetSelected(selected);
        // The chooser and the signed-copy switch share the "prefs" busy key, so one pending
        // preference change disables both.
        chooser.Sensitive = !model.IsBusy("prefs");
        chooser.OnNotify += (sender, args) =>
        {
            // Same filtering as the team picker: only user selection changes, at a valid position,
            // reach the model.
            if (_suppressWrites || args.Pspec.GetName() != "selected") return;
            var index = (int)chooser.GetSelected();
            if (index < 0 || index >= TeamPermissions.All.Length) return;
            _ = model.SetDefaultPermissionAsync(TeamPermissions.All[index]);
        };
        row.Append(chooser);
        card.Append(row);
        // The explanation is for the saved default, so it follows a new choice only after the page
        // renders again.
        card.Append(TeamChrome.Muted(TeamPermissions.Explanation(model.Prefs.DefaultPermission)));

        var switchRow = GtkUi.SwitchRow("Save signed copies to the team library",
            model.Prefs.SaveSignedToTeamLibrary,
            value =>
            {
                if (_suppressWrites) return;
                _ = model.SetSaveSignedToTeamLibraryAsync(value);
            });
        switchRow.Sensitive = !model.IsBusy("prefs");
        card.Append(switchRow);
        card.Append(TeamChrome.Muted(
            "A signed copy is saved beside the document it came from, with the same permission. " +
            "Anybody can change either of these on a single document, and changing a default never rewrites anything that already exists."));

        return Section("Team defaults", card);
    }

    private Widget LeaveSection(TeamAdminModel model)
    {
        var card = TeamChrome.Card(10);
        var leave = Button.NewWithLabel("Leave " + model.TeamName);
        leave.AddCssClass("destructive-action");
        leave.Halign = Align.Start;
        // Disabled while a leave request is pending.
        leave.Sensitive = !model.IsBusy("leave");
        leave.OnClicked += (_, _) => _ = LeaveAsync(model);
        card.Append(leave);
        card.Append(TeamChrome.Muted("Your seat frees up for somebody else. What you added to the team library stays with the team; your own library is untouched."));
        return Section("Leaving", card);
    }

    private async Task LeaveAsync(TeamAdminModel model)
    {
        if (!await TeamPrompts.ConfirmAsync(_window(), "Leave this team?",
                "You lose access to the team library. Your own library and your personal plan are untouched.",
                "Leave", cancelLabel: "Stay"))
            return;

        // After leaving, Bind re-reads the active team, so the page moves to another team or to
        // none.
        await model.LeaveAsync();
        Bind();
    }

    private static Widget Section(string title, Widget content)
    {
        // Every section is a title above its content box, spaced 8 apart.
        var box = GtkUi.Box(Orientation.Vertical, 8);
        box.Append(TeamChrome.SectionTitle(title));
        box.Append(content);
        return box;
    }
}
