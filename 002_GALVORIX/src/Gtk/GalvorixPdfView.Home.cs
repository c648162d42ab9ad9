/*
 * Builds the PDF view's home launcher, the default-PDF-app card and its matching banner over the
 * document, the Recent list and the Sign menu popover. The widgets that later change are kept in
 * fields, so the sync methods can update them in place instead of rebuilding them. Each time the
 * home scroller is mapped, RefreshHome asks the view model to re-check the default-app status and
 * then rebuilds the Recent rows and syncs the card. Change handlers post the same rebuild and sync
 * work to the UI dispatcher. Each refresh step is wrapped so that a failure becomes a logged
 * warning through LogHomeFailure. The build methods must run before the sync methods, because the
 * sync methods use the fields those builders fill.
 */
using System;
using System.Collections.Generic;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using GObject;
using Gdk;
using Gtk;
using GALVORIX.Services;
using Pango;

namespace GALVORIX.Gtk;

/// <summary>
/// The PDF tool surface: the home launcher, the default-app prompts, the
/// recent-documents list and the Sign menu.
/// </summary>
internal sealed partial class GalvorixPdfView : Box
{
    #region Default PDF app messaging

    /// <summary>A flat toolbar button that runs <paramref name="onClick"/>.</summary>
    private static Button ToolbarButton(string label, Action onClick)
    {
        Button b = Button.NewWithLabel(label); b.AddCssClass("flat");
        b.OnClicked += (_, _) => onClick();
        return b;
    }

    /// <summary>A hairline between toolbar buttons.</summary>
    private static Widget VSep() => Separator.New(Orientation.Vertical);

    /// <summary>The empty home state: app icon, prompt, and the Open / New PDF buttons.</summary>
    private Widget BuildEmptyState()
    {
        // The outer box fills the scroller. The centred column above takes the free space, and the
        // bottom column is appended after it with Valign End.
        Box v = GtkUi.Box(Orientation.Vertical, 0);
        v.Hexpand = true;
        v.Vexpand = true;

        // The column expands on both axes and is centred, so the launcher content sits in the
        // middle of whatever space the bottom column leaves.
        Box col = GtkUi.Box(Orientation.Vertical, 14);
        col.Halign = Align.Center; col.Valign = Align.Center;
        col.Hexpand = true;
        col.Vexpand = true;
        col.MarginTop = 24;
        col.MarginBottom = 24;

        var icon = new Image { Halign = Align.Center };
        icon.SetPixelSize(76);
        // When LoadAppIcon returns null, no paintable is set and the image is left without
        // content.
        if (GalvorixUi.LoadAppIcon() is { } iconTexture)
            icon.SetFromPaintable(iconTexture);

        var tagline = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 48 };
        tagline.AddCssClass("muted");
        tagline.SetText("Open, scan, or import a PDF to view, annotate, sign, and send it for signature.");

        var open = Button.NewWithLabel("Open a PDF");
        open.AddCssClass("cta-loud");
        open.OnClicked += (_, _) => _vm.OpenCommand.Execute(null);

        var newDoc = Button.NewWithLabel("New Document");
        newDoc.AddCssClass("btn-secondary");
        newDoc.AddCssClass("home-new");
        newDoc.TooltipText = "Start a new blank document (Ctrl+N)";
        newDoc.OnClicked += (_, _) => _vm.NewDocumentCommand.Execute(null);

        var buttons = GtkUi.Box(Orientation.Horizontal, 12);
        buttons.Halign = Align.Center;
        // Homogeneous together with the equal 160 px WidthRequest below keeps Open and New the
        // same width, whatever their labels measure.
        buttons.Homogeneous = true;
        open.WidthRequest = 160; newDoc.WidthRequest = 160;
        buttons.Append(open); buttons.Append(newDoc);
        // These buttons are kept in fields so code outside this builder can reach them.
        _homeOpenButton = open;
        _homeNewButton = newDoc;

        var phone = Button.NewWithLabel("Scan from Phone");
        phone.AddCssClass("btn-secondary");
        phone.TooltipText = "Scan paper with your phone's camera and bring it here";
        phone.OnClicked += (_, _) => _vm.ScanFromPhoneCommand.Execute(null);

        var photos = Button.NewWithLabel("Import Images…");
        photos.AddCssClass("btn-secondary");
        photos.TooltipText = "Make a PDF from photos or pictures";
        photos.OnClicked += (_, _) => _vm.ImportPhotosCommand.Execute(null);

        var entries = GtkUi.Box(Orientation.Horizontal, 12);
        entries.Halign = Align.Center;
        entries.Homogeneous = true;
        phone.WidthRequest = 160; photos.WidthRequest = 160;
        entries.Append(phone); entries.Append(photos);

        // History lives behind a discreet link below the primary entry points.
        var history = Button.NewWithLabel("Sent for signature history");
        history.AddCssClass("flat");
        history.Halign = Align.Center;
        history.OnClicked += (_, _) => _vm.OpenHistoryCommand.Execute(null);

        col.Append(icon);
        col.Append(tagline);
        col.Append(buttons);
        col.Append(entries);
        col.Append(history);
        v.Append(col);

        // Bottom column: the default-app card and the recent-documents list.
        _homeBottom = GtkUi.Box(Orientation.Vertical, 12);
        _homeBottom.Halign = Align.Center;
        _homeBottom.Valign = Align.End;
        // Fixes the bottom column's width to HomeColumnWidth, so the card and the Recent rows
        // share one width.
        _homeBottom.WidthRequest = HomeColumnWidth;
        _homeBottom.MarginStart = 16;
        _homeBottom.MarginEnd = 16;
        _homeBottom.MarginBottom = 20;

        // The card and the section are stored in fields because SyncDefaultAppCard and
        // RebuildRecentList toggle their visibility and contents later.
        _defaultAppCard = BuildDefaultAppCard();
        _homeBottom.Append(_defaultAppCard);

        _recentSection = BuildRecentSection();
        _homeBottom.Append(_recentSection);

        v.Append(_homeBottom);

        var scroller = new ScrolledWindow
        {
            Hexpand = true,
            Vexpand = true,
        };
        // Automatic scrolling on both axes lets a small window scroll the whole home content
        // instead of clipping it.
        scroller.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
        scroller.AddCssClass("home-scroller");
        scroller.SetChild(v);
        // Refresh the Recent rows and the default-app card whenever the home pane is shown.
        scroller.OnMap += (_, _) => RefreshHome();

        return scroller;
    }

    /// <summary>
    /// The "Make GALVORIX your default PDF app?" card on the launcher page.
    /// Hidden until the view model says the question should be shown.
    /// </summary>
    private Box BuildDefaultAppCard()
    {
        Box card = GtkUi.Box(Orientation.Vertical, 8);
        card.AddCssClass("card");
        card.AddCssClass("home-card");
        // The card starts hidden. SyncDefaultAppCard sets its visibility from ShowHomeCard.
        card.Visible = false;

        var title = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f,
        };
        title.AddCssClass("home-card-title");
        title.SetText(DefaultAppPromptTitle);
        card.Append(title);

        var body = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f,
        };
        body.AddCssClass("muted");
        body.SetText("PDFs you double-click will open in GALVORIX.");
        card.Append(body);

        _defaultAppError = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f,
        };
        _defaultAppError.AddCssClass("home-card-error");
        // The error label stays hidden until SyncDefaultAppCard finds a non-empty ErrorText.
        _defaultAppError.Visible = false;
        card.Append(_defaultAppError);

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Halign = Align.End;

        var notNow = Button.NewWithLabel("Not Now");
        notNow.AddCssClass("flat");
        notNow.OnClicked += delegate
            {
                // Nothing is hidden here. The card's visibility follows the view model through
                // OnDefaultPdfAppChanged, which re-syncs on any property change.
                _vm.DefaultPdfApp.NotNow();
            };
        actions.Append(notNow);

        _defaultAppMakeButton = Button.NewWithLabel("Make Default");
        _defaultAppMakeButton.AddCssClass("cta-loud");
        _defaultAppMakeButton.OnClicked += delegate
            {
                // The returned task is not awaited. While the request runs, SyncDefaultAppCard
                // greys this button out from IsWorking.
                _vm.DefaultPdfApp.MakeDefaultAsync(true);
            };
        actions.Append(_defaultAppMakeButton);

        card.Append(actions);
        return card;
    }

    /// <summary>
    /// The default-app banner shown above the document surface.
    /// </summary>
    private Box BuildDefaultAppBar()
    {
        // This banner has the same two actions and uses the same view model as the home card.
        // SyncDefaultAppBar decides its visibility with ShowDocumentBarFor rather than
        // ShowHomeCard.
        Box barV = GtkUi.Box(Orientation.Vertical, 6);
        barV.AddCssClass("card");
        barV.AddCssClass("home-card");
        barV.MarginStart = 12;
        barV.MarginEnd = 12;
        barV.MarginTop = 8;
        barV.Visible = false;

        Box row = GtkUi.Box(Orientation.Horizontal, 8);
        var title = new Label
        {
            Halign = Align.Start,
            Hexpand = true,
            Xalign = 0f,
            Valign = Align.Center,
            Ellipsize = Pango.EllipsizeMode.End,
        };
        title.AddCssClass("home-card-title");
        title.SetText(DefaultAppPromptTitle);
        row.Append(title);

        var notNow = Button.NewWithLabel("Not Now");
        notNow.AddCssClass("flat");
        notNow.OnClicked += delegate
            {
                _vm.DefaultPdfApp.NotNow();
            };
        row.Append(notNow);

        _defaultAppBarMakeButton = Button.NewWithLabel("Make Default");
        _defaultAppBarMakeButton.AddCssClass("cta-loud");
        _defaultAppBarMakeButton.OnClicked += delegate
            {
                _vm.DefaultPdfApp.MakeDefaultAsync(true);
            };
        row.Append(_defaultAppBarMakeButton);

        barV.Append(row);

        _defaultAppBarError = new Label
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f,
        };
        _defaultAppBarError.AddCssClass("home-card-error");
        _defaultAppBarError.Visible = false;
        barV.Append(_defaultAppBarError);

        return barV;
    }

    /// <summary>
    /// The "Recent" section on the home pane. Hidden when no entries exist.
    /// </summary>
    private Box BuildRecentSection()
    {
        Box section = GtkUi.Box(Orientation.Vertical, 6);
        // The section stays hidden until RebuildRecentList manages to append at least one row.
        section.Visible = false;

        Box header = GtkUi.Box(Orientation.Horizontal, 8);
        var heading = new Label
        {
            Halign = Align.Start,
            Hexpand = true,
            Xalign = 0f,
        };
        heading.AddCssClass("home-section-title");
        heading.SetText("Recent");
        header.Append(heading);

        var clear = Button.NewWithLabel("Clear");
        clear.AddCssClass("flat");
        clear.TooltipText = "Forget every file on this list";
        clear.OnClicked += delegate
        {
            // When Recents is null the click does nothing. This handler removes no rows itself.
            _vm.Recents?.Clear();
        };
        header.Append(clear);

        section.Append(header);

        // This container keeps its identity across refreshes. Only its children are replaced by
        // RebuildRecentList.
        _recentList = GtkUi.Box(Orientation.Vertical, 2);
        section.Append(_recentList);

        return section;
    }

    /// <summary>One launcher card row — badge, name, folder, "Opened …"; click opens.</summary>
    private Widget BuildRecentRow(RecentDocument doc, string home)
    {
        // The row button and the ⋯ menu sit side by side in this box, so the menu is not nested
        // inside the clickable row.
        Box v = GtkUi.Box(Orientation.Horizontal, 4);

        Button row = Button.New();
        row.AddCssClass("flat");
        row.AddCssClass("recent-row");
        row.Hexpand = true;
        // The full path goes in the tooltip because the name and folder labels below are
        // ellipsized in the middle.
        row.TooltipText = doc.Path;
        Box content = GtkUi.Box(Orientation.Horizontal, 10);

        Label badge = new Label { Valign = Align.Center };
        badge.AddCssClass("recent-badge");
        badge.SetText("PDF");
        content.Append(badge);

        Box text = GtkUi.Box(Orientation.Vertical, 1);
        text.Hexpand = true;
        text.Valign = Align.Center;
        var name = new Label
        {
            Halign = Align.Start,
            Xalign = 0f,
            MaxWidthChars = 44,
            Ellipsize = Pango.EllipsizeMode.Middle,
        };
        name.AddCssClass("recent-name");
        name.SetText(doc.FileName);
        text.Append(name);
        var folder = new Label
        {
            Halign = Align.Start,
            Xalign = 0f,
            MaxWidthChars = 52,
            Ellipsize = Pango.EllipsizeMode.Middle,
        };
        folder.AddCssClass("muted");
        folder.AddCssClass("recent-folder");
        // The home folder is passed in by the caller, so one lookup serves every row.
        folder.SetText(RecentDocuments.DisplayFolder(doc.Path, home));
        text.Append(folder);
        content.Append(text);

        var opened = new Label { Valign = Align.Center, Halign = Align.End };
        opened.AddCssClass("muted");
        opened.AddCssClass("recent-opened");
        // The "Opened …" text is computed once, against the UTC time at build. It changes only
        // when the list is rebuilt.
        opened.SetText(RecentDocuments.OpenedLabel(doc.OpenedAt, DateTimeOffset.UtcNow));
        content.Append(opened);
        row.SetChild(content);
        // The task is discarded, so the click handler returns at once.
        row.OnClicked += (_, _) => _ = _vm.OpenRecentAsync(doc.Path);

        v.Append(row);
        MenuButton menu = BuildRecentRowMenu(doc);
        v.Append(menu);

        // Right-click mirrors the ⋯ menu — same two actions, no second code path.
        GestureClick right = GestureClick.New();
        // Button 3 is the secondary (right) mouse button.
        right.SetButton(3);
        right.OnPressed += (_, _) => menu.Popup();
        row.AddController(right);
        return v;
    }

    private MenuButton BuildRecentRowMenu(RecentDocument doc)
    {
        var menu = new MenuButton();
        // If setting a Label child throws, the failure is logged and the button falls back to its
        // Label property with the same text.
        try
        {
            menu.SetChild(Label.New("⋯"));
        }
        catch (Exception ex)
        {
            LogHomeFailure("recent_row_menu_child", ex);
            menu.Label = "⋯";
        }
        menu.AddCssClass("flat");
        menu.Valign = Align.Center;
        menu.TooltipText = "Show in folder, or remove from Recent";
        var pop = Popover.New();
        var list = GtkUi.Box(Orientation.Vertical, 2);
        list.MarginStart = 6; list.MarginEnd = 6; list.MarginTop = 6; list.MarginBottom = 6;

        // Each item pops the popover down before it runs its action, so the menu is closed by the
        // time a folder opens or the row list changes.
        void Item(string label, Action onClick)
        {
            Button b = Button.NewWithLabel(label);
            b.AddCssClass("flat"); b.SetHalign(Align.Fill);
            b.OnClicked += (_, _) => { pop.Popdown(); onClick(); };
            list.Append(b);
        }

        // GetDirectoryName turns the document's path into its containing folder.
        Item("Show in folder", () => PlatformLauncher.OpenFolder(System.IO.Path.GetDirectoryName(doc.Path)));
        Item("Remove from Recent", () => _vm.Recents?.Remove(doc.Path));
        pop.SetChild(list);
        menu.SetPopover(pop);
        return menu;
    }

    /// <summary>
    /// Refresh the home column (Recent list + default-app card) and ask the
    /// view model to re-check the default-app status.
    /// </summary>
    private void RefreshHome()
    {
        // The try covers only what RefreshAsync throws before it returns its task. The task itself
        // is not awaited.
        try
        {
            // The status answers asynchronously; the card follows the view model's change events.
            _vm.DefaultPdfApp.RefreshAsync();
        }
        catch (Exception ex)
        {
            LogHomeFailure("default_app_query", ex);
        }

        // The surfaces refresh at once from the last known state. The card is updated again when
        // the view model raises its change event.
        RefreshHomeSurfaces();
    }

    internal void RefreshHomeSurfaces()
    {
        // The steps use separate try blocks, so a failing Recent list does not stop the card from
        // syncing.
        try { RebuildRecentList(); }
        catch (Exception ex) { LogHomeFailure("recent_list", ex); }

        try { SyncDefaultAppCard(); }
        catch (Exception ex) { LogHomeFailure("default_app_card", ex); }
    }

    /// <summary>
    /// Log a home-pane failure as a warning so it never takes down the shell.
    /// </summary>
    private static void LogHomeFailure(string what, Exception ex)
    {
        // The part tag names the failing step. The exception message passes through
        // LogRedaction.Redact, and the exception object is attached as well.
        DiagnosticLogBuffer.Shared.Warn("home",
            $"home_refresh_failed part={what} exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}",
            ex);
    }

    private void OnRecentsChanged()
    {
        // The rebuild is posted to the UI dispatcher, so the widget changes run there whichever
        // thread raised the change.
        BravelyAccountGtk.UiDispatcher.Post(() =>
        {
            try { RebuildRecentList(); }
            catch (Exception ex) { LogHomeFailure("recent_list", ex); }
        });
    }

    /// <summary>
    /// e.PropertyName is not checked, so every property change re-syncs both the card and the
    /// banner.
    /// </summary>
    private void OnDefaultPdfAppChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        BravelyAccountGtk.UiDispatcher.Post(() =>
        {
            try { SyncDefaultAppCard(); }
            catch (Exception ex) { LogHomeFailure("default_app_card", ex); }
            try { SyncDefaultAppBar(); }
            catch (Exception ex) { LogHomeFailure("default_app_bar", ex); }
        });
    }

    /// <summary>
    /// Rebuild the Recent list from the visible recent documents.
    /// </summary>
    private void RebuildRecentList()
    {
        // Remove the previous rows; the list container itself is kept.
        for (Widget? child = _recentList.GetFirstChild(); child is not null;)
        {
            // The next sibling is read before Remove, so the walk does not depend on the links of
            // a widget that has just been removed.
            var next = child.GetNextSibling();
            _recentList.Remove(child);
            child = next;
        }

        IReadOnlyList<RecentDocument> entries =
            _vm.Recents?.Visible(null, 8) ?? Array.Empty<RecentDocument>();
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        int rowsAppended = 0;
        foreach (RecentDocument doc in entries)
        {
            // One malformed entry shouldn't blank the whole section.
            try
            {
                _recentList.Append(BuildRecentRow(doc, home));
                rowsAppended++;
            }
            catch (Exception ex)
            {
                LogHomeFailure("recent_row", ex);
            }
        }

        // Visibility counts the rows actually built, not the entries. For example, with 3 entries
        // where 1 throws, 2 rows are appended and the section is shown. If all 3 throw, it is
        // hidden.
        _recentSection.Visible = rowsAppended > 0;

        // Records how many rows were built on each rebuild.
        SessionTrail.Mark("home", $"recent rows={rowsAppended}");
    }

    /// <summary>
    /// Drive the home card's visibility, its inline error label and the
    /// "Make Default" button from the view model.
    /// </summary>
    private void SyncDefaultAppCard()
    {
        DefaultPdfAppViewModel vm = _vm.DefaultPdfApp;

        // Log only when the hidden reason changes, so the log doesn't fill with
        // repeated snapshots.
        if (!vm.ShowHomeCard && _lastHomeCardReason != vm.HiddenReason)
        {
            // As a trace: hidden with reason R logs once, and repeated syncs with R log nothing.
            // The field is not reset when the card shows, so a later hide for the same R is also
            // not logged.
            _lastHomeCardReason = vm.HiddenReason;
            DiagnosticLogBuffer.Shared.Info("home", "default_app_card_hidden reason=" + vm.HiddenReason);
        }

        _defaultAppCard.Visible = vm.ShowHomeCard;

        _defaultAppError.SetText(vm.ErrorText ?? string.Empty);
        // The error label is shown only for non-null, non-empty text. Null is set as an empty
        // string.
        _defaultAppError.Visible = !string.IsNullOrEmpty(vm.ErrorText);

        // Lock the Make Default button while the request is in progress.
        _defaultAppMakeButton.Sensitive = !vm.IsWorking;
    }

    /// <summary>
    /// Drive the document bar (banner above the document surface) from the view model.
    /// </summary>
    private void SyncDefaultAppBar()
    {
        DefaultPdfAppViewModel vm = _vm.DefaultPdfApp;

        // Visibility depends on how the document was opened, passed in as OpenedFromDesktop.
        _defaultAppBar.Visible = vm.ShowDocumentBarFor(_vm.OpenedFromDesktop);

        _defaultAppBarError.SetText(vm.ErrorText ?? string.Empty);
        _defaultAppBarError.Visible = !string.IsNullOrEmpty(vm.ErrorText);

        // This uses the same IsWorking lock as the card's button, so both Make Default buttons
        // disable together.
        _defaultAppBarMakeButton.Sensitive = !vm.IsWorking;
    }
    #endregion

    /// <summary>The Sign menu button — the signature glyph beside a thin rule, with a chevron.</summary>
    private MenuButton BuildSignMenu()
    {
        var button = new MenuButton();
        // If building the glyph content throws, the button falls back to a plain "Sign" label.
        // _signGlyph is then null, so SyncSignGlyph does nothing.
        try
        {
            Box content = GtkUi.Box(Orientation.Horizontal, 6);
            var glyph = new Image { Valign = Align.Center };
            glyph.SetPixelSize(22);
            content.Append(glyph);

            var rule = Separator.New(Orientation.Vertical);
            rule.MarginTop = 4; rule.MarginBottom = 4;
            content.Append(rule);

            var chevron = Image.NewFromIconName("pan-down-symbolic");
            chevron.Valign = Align.Center;
            chevron.AddCssClass("tb-chevron");
            content.Append(chevron);

            button.SetChild(content);
            _signGlyph = glyph;
            // This call needs _signGlyph assigned first, otherwise it would return without
            // painting.
            SyncSignGlyph();
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "toolbar",
                "Sign glyph unavailable; showing the Sign label.",
                ex);
            _signGlyph = null;
            button.Label = "Sign";
        }
        button.AddCssClass("flat");
        button.TooltipText = "Sign: place a saved signature, or add a new one";
        // Sensitivity reflects HasDocument as it stands when the menu is built.
        button.Sensitive = _vm.HasDocument;

        var pop = Popover.New();

        // Column top→bottom: the add action, the sync status, then the saved signatures.
        Box column = GtkUi.Box(Orientation.Vertical, 6);
        column.MarginStart = 6; column.MarginEnd = 6; column.MarginTop = 6; column.MarginBottom = 6;

        Button create = Button.NewWithLabel("Add signature…");
        create.AddCssClass("flat"); create.SetHalign(Align.Fill);
        create.TooltipText = "Draw a signature, or upload or paste a screenshot of one.";
        create.OnClicked += (_, _) =>
        {
            pop.Popdown();
            // The command is posted after Popdown, so the capture runs on a later dispatcher turn,
            // once the popover has closed.
            BravelyAccountGtk.UiDispatcher.Post(() => _vm.CaptureSignatureCommand.Execute(null));
        };
        column.Append(create);

        Box syncRow = GtkUi.Box(Orientation.Horizontal, 6);
        var spinner = new Spinner { Valign = Align.Center };
        // The spinner always runs. Whether it shows is controlled only through syncRow's
        // visibility.
        spinner.Start();
        syncRow.Append(spinner);
        var syncLabel = new Label { Xalign = 0f };
        syncLabel.AddCssClass("muted");
        syncLabel.SetText("Syncing your signatures…");
        syncRow.Append(syncLabel);
        // This is the initial state. SyncSignSyncStatus updates the row and the error label later
        // without rebuilding the menu.
        syncRow.Visible = _vm.IsSyncingSignatures;
        column.Append(syncRow);

        var syncError = new Label { Xalign = 0f, Wrap = true, MaxWidthChars = 34 };
        syncError.AddCssClass("home-card-error");
        syncError.Visible = false;
        column.Append(syncError);
        _signSyncRow = syncRow;
        _signSyncError = syncError;

        Box saved = GtkUi.Box(Orientation.Vertical, 6);
        saved.Append(Separator.New(Orientation.Horizontal));
        var heading = new Label { Halign = Align.Start };
        heading.AddCssClass("muted");
        heading.SetText("Saved signatures");
        saved.Append(heading);

        var scroller = new ScrolledWindow();
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The list grows to its natural height up to 360 px and then scrolls vertically.
        // Horizontal scrolling is disabled.
        scroller.PropagateNaturalHeight = true;
        scroller.MaxContentHeight = 360;
        // The list starts empty here. Its reference is kept in _signMenuList for later filling.
        var list = GtkUi.Box(Orientation.Vertical, 4);
        scroller.SetChild(list);
        saved.Append(scroller);
        column.Append(saved);

        // Sync the signature library each time the popover opens.
        pop.OnShow += (_, _) => _vm.SyncLibraryAsync();

        pop.SetChild(column);
        button.SetPopover(pop);

        // These fields let the sync methods reach the menu's parts after it is built.
        _signMenuButton = button;
        _signMenuPopover = pop;
        _signMenuSaved = saved;
        _signMenuList = list;
        return button;
    }

    /// <summary>Repaint the sign-menu glyph in the theme's text colour. No-op when
    /// the button fell back to its text label.</summary>
    private void SyncSignGlyph()
    {
        if (_signGlyph == null) return;
        // The glyph is rendered at 48 px in the palette's text colour and shown at the image's 22
        // px pixel size. When DecodeTexture returns null, the previous paintable stays.
        var png = GALVORIX.Services.Pdf.SignGlyphRasterizer.RenderPng(GalvorixTheme.Palette.Text, 48);
        if (DecodeTexture(png) is { } t) _signGlyph.SetFromPaintable(t);
    }

    /// <summary>Repaint the open sign menu's sync row and error label from the VM —
    /// no rebuild, so rows' draw canvases (and their signatures on screen) are kept.</summary>
    private void SyncSignSyncStatus()
    {
        // The null checks cover calls made before BuildSignMenu has run. The error label shows
        // only for non-empty SignatureSyncError.
        if (_signSyncRow != null) _signSyncRow.Visible = _vm.IsSyncingSignatures;
        if (_signSyncError != null)
        {
            _signSyncError.SetText(_vm.SignatureSyncError ?? string.Empty);
            _signSyncError.Visible = !string.IsNullOrEmpty(_vm.SignatureSyncError);
        }
    }
}
