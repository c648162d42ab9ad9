using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GALVORIX;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Pages;
using BravelyAccountGtk;
using Gdk;
using GObject;
using Gtk;
using S = BravelyAccountGtk.GtkUi;

namespace GALVORIX.Gtk;

// The whole single-document viewer, built natively in Gtk4. Every control
// drives the same PdfViewerViewModel; nothing about editing, saving, OCR or
// form filling is reimplemented here.
internal sealed partial class GalvorixPdfView : Box
{
    private string? BrowseCursor(int pageIndex, double px, double py)
    {
        // Edit modes own the cursor: it says nothing about the form fields.
        if (_vm.Tool != ViewerTool.None || !_vm.HasDocument) return null;
        // A zero or negative page size would make the normalized point below divide by zero, so
        // such a page never gets a cursor.
        var (pw, ph) = PageSizeFor(pageIndex);
        if (pw <= 0 || ph <= 0) return null;

        // Hit tests take the point as a fraction of the page: on a 600 by 800 page, (300, 200)
        // becomes (0.5, 0.25).
        var nx = px / pw;
        var ny = py / ph;
        // Our own ink is underneath the pointer, not an element of the page.
        if (_vm.HitTestOverlayOnPage(pageIndex, nx, ny) != null) return null;

        // Form widgets are checked before links and text, so a field over a link or over printed
        // text decides the cursor itself.
        var widget = _vm.PageWidgetAt(pageIndex, nx, ny);
        if (widget != null)
            return widget.Kind == FormFieldKind.Text ? "text" : "pointer";
        if (_vm.LinkAt(pageIndex, nx, ny) != null) return "pointer";

        var text = _vm.CachedTextLayer(pageIndex);
        if (text is null)
        {
            // The glyphs load on a worker: show nothing until they arrive,
            // rather than guessing from the page's contents.
            _vm.TextLayerAsync(pageIndex);
            return null;
        }

        // Glyph boxes are in the page's own user space, not in normalized units, so the point is
        // mapped back before testing.
        var user = _vm.PageUserPoint(pageIndex, nx, ny);
        foreach (var g in text.Glyphs)
            if (!g.Box.IsNull && g.Box.Contains(user.X, user.Y)) return "text";
        return null;
    }

    // Ctrl+C copies the selected page text. Only a plain Ctrl+C counts, and a
    // focused text entry keeps the key for its own editing.
    private bool CopyPageTextKey(uint keyval, ModifierType state)
    {
        if ((state & ModifierType.ControlMask) == 0) return false;
        // Ctrl+Shift+C and Ctrl+Alt+C fall through, so other bindings on those chords still get
        // the key.
        if ((state & (ModifierType.ShiftMask | ModifierType.AltMask)) != 0) return false;
        // The key is lowered first so that Caps Lock, which turns the key into an upper-case C,
        // still counts as Ctrl+C.
        if (Gdk.Functions.KeyvalToLower(keyval) != 'c') return false;
        if (IsTextEntryFocused()) return false;
        return CopyPageText();
    }

    private bool CopyPageText()
    {
        var text = _vm.SelectedPageText;
        // Null and empty selections both leave the clipboard alone and return false, so the key
        // stays unhandled.
        if (text is not { Length: > 0 }) return false;
        // A missing display or clipboard skips the copy with no error, yet still reports
        // "Copied."; only a throw returns false.
        try { Display.GetDefault()?.GetClipboard()?.SetText(text); }
        catch { return false; }
        _vm.SayStatus("Copied.");
        return true;
    }

    // One choice on the right-click menu over selected text - Copy, the same
    // text Ctrl+C takes.
    // Returns false when (px,py) is not on the committed selection, so the
    // caller falls through to another menu or none.
    private bool PageTextMenu(int pageIndex, double px, double py, Widget canvas)
    {
        // In the editing tool the right-click belongs to it: the block under
        // the cursor gets a menu of its own, whether or not it is selected.
        if (_vm.Tool == ViewerTool.EditText)
            return EditTextBlockMenu(pageIndex, px, py, canvas);

        var (pw, ph) = PageSizeFor(pageIndex);
        if (pw <= 0 || ph <= 0) return false;
        var sel = _vm.PageTextSelection;
        if (sel is null) return false;
        // This maps the click the same way the cursor test does, so the menu opens exactly where
        // the selection would say "text".
        var pt = _vm.PageUserPoint(pageIndex, px / pw, py / ph);
        if (!sel.Contains(pageIndex, pt.X, pt.Y)) return false;

        var pop = Popover.New();
        pop.SetParent(canvas);
        pop.SetHasArrow(false);
        // A 1x1 rectangle at the click anchors the popover to the pointer itself rather than to
        // the whole canvas.
        pop.SetPointingTo(new Rectangle { X = (int)px, Y = (int)py, Width = 1, Height = 1 });
        pop.SetPosition(PositionType.Bottom);
        var box = S.Box(Orientation.Vertical, 2);
        box.MarginStart = box.MarginEnd = box.MarginTop = box.MarginBottom = 6;
        var copy = Button.NewWithLabel("Copy");
        copy.AddCssClass("flat");
        copy.SetHalign(Align.Fill);
        copy.OnClicked += (_, _) =>
        {
            pop.Popdown();
            CopyPageText();
        };
        box.Append(copy);
        pop.SetChild(box);
        pop.OnClosed += (_, _) =>
            UiDispatcher.Post(() => { try { pop.Unparent(); } catch { } });
        pop.Popup();
        return true;
    }

    private GlyphIcon Icon(ToolbarGlyph glyph, int size = 18)
    {
        var icon = new GlyphIcon(glyph, size);
        // Every icon is kept in the list so SyncIcons can re-tint it when the palette changes.
        _icons.Add(icon);
        return icon;
    }

    // Re-tint every document-tool glyph to the palette in force right now.
    private void SyncIcons()
    {
        foreach (var icon in _icons) icon.Sync();
    }

    // The cloud library lives on the website.
    private void OpenCloudLibrary()
    {
        PlatformLauncher.OpenUrl("https://library.example/app");
    }

    // A flat icon button. Tooltip stays the accessible name for assistive
    // tech.
    private Button IconButton(ToolbarGlyph glyph, string tooltip, Action onClick,
        out GlyphIcon icon, int size = 18)
    {
        icon = Icon(glyph, size);
        var button = Button.New();
        button.SetChild(icon.Image);
        button.AddCssClass("flat");
        button.AddCssClass("tb-icon");
        button.TooltipText = tooltip;
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    private Button IconButton(ToolbarGlyph glyph, string tooltip, Action onClick, int size = 18)
        => IconButton(glyph, tooltip, onClick, out _, size);

    // A glyph plus a chevron, for the menus (Pages, Share, More). Falls back
    // to the word if the glyph cannot be built.
    private MenuButton IconMenuButton(ToolbarGlyph glyph, string tooltip,
        string fallbackLabel, Popover popover)
    {
        var button = MenuButton.New();
        try
        {
            var strip = S.Box(Orientation.Horizontal, 2);
            strip.Append(Icon(glyph).Image);
            // Any failure building the glyph strip lands in the catch below, which leaves the word
            // as the button's face.
            var chevron = Image.NewFromIconName("pan-down-symbolic");
            chevron.AddCssClass("tb-chevron");
            chevron.Valign = Align.Center;
            strip.Append(chevron);
            button.SetChild(strip);
        }
        catch (Exception error)
        {
            DiagnosticLogBuffer.Shared.Warn("toolbar",
                fallbackLabel + " glyph unavailable; showing its label.", error);
            button.Label = fallbackLabel;
        }
        button.AddCssClass("flat");
        button.AddCssClass("tb-icon");
        // Some builds may not offer HasFrame; Frameless swallows that failure and leaves the
        // default frame.
        Frameless(button);
        button.TooltipText = tooltip;
        button.SetPopover(popover);
        return button;
    }

    // A popover of plain menu rows. Each row pops the popover down first, then
    // runs the command on the next loop pass.
    private static (Popover popover, Func<string, Action, string?, Button> add) MenuPopover(
        string menu)
    {
        var pop = Popover.New();
        var list = S.Box(Orientation.Vertical, 2);
        list.MarginStart = list.MarginEnd = list.MarginTop = list.MarginBottom = 6;
        pop.SetChild(list);
        Button Add(string label, Action onClick, string? tooltip)
        {
            var item = Button.NewWithLabel(label);
            item.AddCssClass("flat");
            item.SetHalign(Align.Fill);
            // Rows are left-aligned only when the button's child is a plain Label.
            if (item.GetChild() is Label l) l.Xalign = 0f;
            if (tooltip is not null) item.TooltipText = tooltip;
            item.OnClicked += (_, _) =>
            {
                pop.Popdown();
                // The command runs after the popdown has taken effect, so a dialog it opens never
                // has to compete with the closing popover.
                UiDispatcher.Post(onClick);
            };
            list.Append(item);
            return item;
        }
        return (pop, Add);
    }

    // Keeps buttons, switches and scales out of the focus order, so a focused
    // toolbar button never answers the window's keyboard shortcuts itself.
    // Popovers, text entries and menu buttons are left as they are.
    private static void KeepKeyboardOut(Widget root)
    {
        // This returns before recursing, so nothing inside a popover, entry or menu button loses
        // focus either.
        if (root is Popover or Editable or MenuButton)
            return;
        if (root is Button or Switch or Scale)
        {
            root.CanFocus = false;
            root.FocusOnClick = false;
        }
        for (var child = root.GetFirstChild(); child != null; child = child.GetNextSibling())
            KeepKeyboardOut(child);
    }

    private static void Frameless(MenuButton mb)
    { try { mb.HasFrame = false; } catch { } }

    // One pill-shaped group of related icon buttons: a rounded surface
    // holding unframed glyphs. Returns the cluster's interior strip.
    private static Box Cluster(string? extraClass = null)
    {
        // Not homogeneous: each cluster takes the width its own buttons need.
        var c = S.Box(Orientation.Horizontal, 0);
        c.AddCssClass("tb-cluster");
        if (extraClass is not null) c.AddCssClass(extraClass);
        c.Valign = Align.Center;
        return c;
    }
    private Widget BuildTopRow()
    {
        var row = S.Box(Orientation.Horizontal, 8);
        row.AddCssClass("tb-row1");

        // MARK: left: Close (the "back" affordance) + Open
        _closeButton = IconButton(ToolbarGlyph.Back, "Close document",
            () => _vm.CloseDocumentCommand.Execute(null));
        _closeButton.AddCssClass("tb-back");
        // Close shows only while a document is open; it starts out in step with the view model.
        _closeButton.Visible = _vm.HasDocument;
        row.Append(_closeButton);
        _openButton = IconButton(ToolbarGlyph.Open, "Open a PDF (Ctrl+O)",
            () => _vm.OpenCommand.Execute(null));
        row.Append(_openButton);
        row.Append(BuildTitleSlot(BuildDocumentTitle()));

        // MARK: centre/right: document tools, in one horizontal scroller so a
        // narrow window overflows rather than squeezing.
        var scroll = new ScrolledWindow { Hexpand = true };
        scroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scroll.AddCssClass("tb-scroller");

        var docs = S.Box(Orientation.Horizontal, 8);
        docs.Halign = Align.End;
        docs.Hexpand = true;

        // Document tools cluster.
        _docToolsCluster = Cluster("tb-doc-tools");

        // Favorites stars the open document.
        var starIcon = Icon(ToolbarGlyph.Star);
        _favoritesIcon = starIcon;
        _favoritesSlot = S.Box(Orientation.Horizontal, 0);
        _docToolsCluster.Append(_favoritesSlot);
        _favoritesFace = starIcon.Image;

        var signMenu = BuildSignMenu();
        signMenu.AddCssClass("tb-icon");
        Frameless(signMenu);
        _docToolsCluster.Append(signMenu);

        var pagesPop = Popover.New();
        // Rebuilt on each show: the rows follow the current document.
        pagesPop.OnShow += (_, _) => FillPagesMenu(pagesPop);
        _pagesMenuButton = IconMenuButton(ToolbarGlyph.Pages,
            "Pages: reorder, rotate, delete, merge, or split pages", "Pages", pagesPop);
        _docToolsCluster.Append(_pagesMenuButton);

        // Find / Print.
        _findButton = IconButton(ToolbarGlyph.Find, "Find in document (Ctrl+F)",
            () => _vm.OpenFindCommand.Execute(null));
        _docToolsCluster.Append(_findButton);
        _printButton = IconButton(ToolbarGlyph.Print, "Print (Ctrl+P)",
            () => _vm.PrintCommand.Execute(null));
        _docToolsCluster.Append(_printButton);

        var (sharePop, addShare) = MenuPopover("share");
        // Email opens a draft with the document attached; Copy puts the file
        // on the clipboard, for pasting straight into a folder, a chat or an
        // email as the attachment.
        addShare("Email…",
            () => _vm.ShareByEmailAsync(),
            "Open your email app with this PDF attached");
        addShare("Copy",
            () => CopyShareFileAsync(),
            "Copy this PDF, to paste into a folder, a chat or an email");
        _shareMenuButton = IconMenuButton(ToolbarGlyph.Share, "Share", "Share", sharePop);
        _docToolsCluster.Append(_shareMenuButton);

        // Starts recognizing text, or stops a run in progress.
        _searchableButton = IconButton(ToolbarGlyph.MakeSearchable, SearchableTooltip,
            () =>
            {
                if (_vm.IsOcrRunning) _vm.CancelMakeSearchableCommand.Execute(null);
                else _vm.MakeSearchableCommand.Execute(null);
            },
            out _searchableIcon);
        _docToolsCluster.Append(_searchableButton);

        // Form tools: detecting a form's fields.
        _docToolsCluster.Append(BuildDetectFieldsButton());
        _saveButton = IconButton(ToolbarGlyph.Save, "Save the document (Ctrl+S)",
            () => _vm.SaveCommand.Execute(null));
        _docToolsCluster.Append(_saveButton);
        _sendButton = IconButton(ToolbarGlyph.Send, "Send this document for signature",
            () => _vm.SendForSignatureCommand.Execute(null));
        _docToolsCluster.Append(_sendButton);

        _cloudLibraryButton = IconButton(ToolbarGlyph.Cloud,
            "Open your cloud library of saved documents", OpenCloudLibrary);
        _docToolsCluster.Append(_cloudLibraryButton);

        _historyButton = IconButton(ToolbarGlyph.History, "Sent for signature history",
            () => _vm.OpenHistoryCommand.Execute(null));
        _docToolsCluster.Append(_historyButton);

        docs.Append(_docToolsCluster);

        // MARK: right: team controls
        foreach (var control in BuildTeamControls()) docs.Append(control);
        scroll.SetChild(docs);
        row.Append(scroll);

        // MARK: the tail: More, then Settings.
        var tail = S.Box(Orientation.Horizontal, 4);
        tail.AddCssClass("tb-tail");
        _moreMenuButton = (MenuButton)BuildMoreMenu();
        tail.Append(_moreMenuButton);
        tail.Append(IconButton(ToolbarGlyph.Settings, "Settings (Ctrl+,)",
            () => SettingsRequested?.Invoke()));
        row.Append(tail);

        // These buttons need an open document. Favorites, Sign, Detect Fields, Cloud and History
        // are not in this list.
        _documentOnly.AddRange([_pagesMenuButton!, _findButton!, _printButton!,
            _shareMenuButton!, _searchableButton!, _saveButton!, _sendButton!,
        ]);
        return row;
    }

    // Idempotent: called on every open of the Pages button, so the menu is
    // always built from the document as it is now.
    private void FillPagesMenu(Popover pop)
    {
        var box = S.Box(Orientation.Vertical, 2);
        box.MarginStart = box.MarginEnd = box.MarginTop = box.MarginBottom = 6;
        var context = _vm.PageActionContext;
        var first = true;
        foreach (var item in PageActions.All)
        {
            // A rule starts each new job, so the rows read as a job followed
            // by its own placement choices rather than one run-on list.
            if (PageActions.StartsGroup(item) && !first)
                box.Append(Separator.New(Orientation.Horizontal));
            first = false;

            var locked = !PageActions.IsAvailable(item, context);
            var row = Button.NewWithLabel(PageActions.MenuTitle(item));
            row.AddCssClass("flat");
            row.SetHalign(Align.Fill);
            if (row.GetChild() is Label rowLabel) rowLabel.Xalign = 0f;
            row.Sensitive = !locked;
            row.TooltipText = PageActions.Help(item, context);
            // The loop variable is copied so each click handler runs the item its own row was
            // built for.
            var chosen = item;
            row.OnClicked += (_, _) =>
            {
                pop.Popdown();
                // The action runs only after the popover has closed.
                UiDispatcher.Post(() => _vm.RunPageActionAsync(chosen, "menu"));
            };
            box.Append(row);

            // Rotation is the one job with a direction to pick and has no PageAction
            // of its own, so its two ways follow the blank-page row.
            if (item != PageAction.InsertBlank) continue;
            foreach (var direction in new[] { RotateDirection.Right, RotateDirection.Left })
                box.Append(RotateMenuRow(pop, direction));

            // The rows for inserting pages scanned on a phone follow.
            foreach (var option in _vm.PageImportItems(_vm.PageIndex))
                box.Append(PageImportRow(pop, option));
        }
        pop.SetChild(box);
    }

    // A row that inserts pages scanned on a phone, replacing the current page
    // or not as the item says. Its tooltip explains a greyed row, and is the
    // accessible name it is read by.
    private Button PageImportRow(Popover pop, PdfViewerViewModel.PageImportItem item)
    {
        var row = Button.NewWithLabel(item.Title);
        row.AddCssClass("flat");
        row.SetHalign(Align.Fill);
        if (row.GetChild() is Label l) l.Xalign = 0f;
        SyncPageImportRow(row, item);
        // Replace is copied out at build time, so the row inserts in the same way even if the item
        // changes later.
        var replace = item.Replace;
        row.OnClicked += (_, _) =>
        {
            pop.Popdown();
            // The page index is read when the row is clicked, not when it was built, so the insert
            // lands at the page shown now.
            UiDispatcher.Post(() => _vm.InsertPagesFromPhoneAsync(_vm.PageIndex, replace));
        };
        return row;
    }

    private static void SyncPageImportRow(Button row, PdfViewerViewModel.PageImportItem item)
    {
        row.Sensitive = item.Enabled;
        row.TooltipText = item.Tooltip;
    }

    private Button RotateMenuRow(Popover pop, RotateDirection direction)
    {
        // The title comes from the shared rotate vocabulary.
        var row = Button.NewWithLabel(PageRotate.Title(direction));
        row.AddCssClass("flat");
        row.SetHalign(Align.Fill);
        if (row.GetChild() is Label l) l.Xalign = 0f;
        row.Sensitive = _vm.CanRotatePages;
        row.TooltipText = _vm.RotateUnavailableReason
            ?? PdfViewerViewModel.RotateLabel(
                Math.Clamp(_vm.PageIndex, 0, Math.Max(0, _vm.PageCount - 1)) + 1,
                direction);
        row.OnClicked += (_, _) =>
        {
            pop.Popdown();
            UiDispatcher.Post(() => _vm.RotatePageAsync(direction, "menu", null));
        };
        return row;
    }

    // Says what a click does: start recognizing text, or stop the run.
    private string SearchableTooltip
        => !_vm.IsOcrRunning
            ? "Make searchable: recognize text in scanned pages so the document can be searched"
            : "Stop recognizing text (pages done so far stay searchable)";

    // The overflow menu: starting, opening and saving documents, form tools,
    // alignment guides and help.
    private Widget BuildMoreMenu()
    {
        var (pop, add) = MenuPopover("more");
        add("New Document", () => _vm.NewDocumentCommand.Execute(null),
            "Start a new blank document (Ctrl+N)");
        add("Open…", () => _vm.OpenCommand.Execute(null), "Open a PDF (Ctrl+O)");
        // The recent documents sit right under Open.
        if (pop.GetChild() is Box rows0) rows0.Append(BuildOpenRecentRow());
        add("Scan from Phone", () => _vm.ScanFromPhoneCommand.Execute(null),
            "Scan paper with your phone's camera and bring it here");
        add("Import Images…", () => _vm.ImportPhotosCommand.Execute(null),
            "Make a PDF from photos or pictures");
        // The placement choices depend on the current page, so they are
        // resynced on every show rather than fixed at build.
        List<(bool Replace, Button Row)> importRows = [.. _vm
            .PageImportItems(_vm.PageIndex)
            .Select(i => (i.Replace, PageImportRow(pop, i)))];
        void SyncImportRows()
        {
            foreach (var (replace, importRow) in importRows)
                SyncPageImportRow(importRow, _vm.PageImportItems(_vm.PageIndex)
                    .First(i => i.Replace == replace));
        }
        SyncImportRows();
        if (pop.GetChild() is Box importList)
            foreach (var entry in importRows) importList.Append(entry.Row);
        pop.OnShow += ((_, _) => SyncImportRows());
        add("Save As…", () => _vm.SaveAsCommand.Execute(null), null);
        add("Save Flattened Copy…", () => _vm.SaveFlattenedCopyCommand.Execute(null),
            "Save a copy with your changes drawn into the pages. The open document stays as it is.");
        add("Protect with Password…", () => _vm.ProtectWithPasswordCommand.Execute(null),
            "Save a copy that needs a password to open.");
        add("Fill form", () => _vm.FillFormCommand.Execute(null), null);
        // The editing choice is here whether or not there is a document: a
        // form needs one before Apply does anything, and its starting papers
        // include an open file (possibly already a form), which a greyed row
        // would hide forever from someone with nothing open yet.
        AddEditFieldsItem(add, pop);
        if (pop.GetChild() is Box rows)
        {
            // The alignment guides switch, between two rules.
            rows.Append(Separator.New(Orientation.Horizontal));
            var guides = CheckButton.NewWithLabel("Alignment Guides");
            guides.TooltipText =
                "Line things up with the page and with each other while you move them. Hold Ctrl to move freely.";
            guides.MarginStart = 8;
            guides.MarginTop = guides.MarginBottom = 2;
            guides.Active = _vm.AlignmentGuidesEnabled;
            guides.OnToggled += (_, _) =>
            {
                // Only a real difference reaches the view model. That keeps the resync on show
                // from echoing a change back as a new setting.
                if (guides.Active != _vm.AlignmentGuidesEnabled)
                    _vm.AlignmentGuidesEnabled = guides.Active;
            };
            // The popover's children outlive a close and a reopen, so
            // checking it on every show leaves the switch telling the truth
            // even for a change Settings made while this menu stood open.
            pop.OnShow += (_, _) => guides.Active = _vm.AlignmentGuidesEnabled;
            rows.Append(guides);
            _guidesToggle = guides;
            rows.Append(Separator.New(Orientation.Horizontal));
        }
        add("GALVORIX Help", () => RunAppCommand(AppCommand.Help),
            "Open the GALVORIX help page (F1)");
        add("Keyboard Shortcuts", () => RunAppCommand(AppCommand.ShortcutList),
            "Every key GALVORIX answers (Ctrl+?)");
        AddRecentPage(pop);
        return IconMenuButton(ToolbarGlyph.More, "More document actions", "More", pop);
    }

    // Copy puts the document itself on the clipboard, as a file: pasting it
    // into a folder, a chat or an email's attachment row is the attachment.
    // Where the native file targets are unavailable, the path goes on as text.
    private async Task CopyShareFileAsync()
    {
        // ConfigureAwait(true) returns to the GTK thread, and the clipboard calls below must run
        // there.
        var path = await _vm.PrepareShareFileAsync().ConfigureAwait(true);
        // A null path means no file could be prepared, and then nothing is copied and nothing is
        // tracked.
        if (path is null) return;
        var clipboard = Display.GetDefault()?.GetClipboard();
        if (clipboard is null) return;
        // The file targets a file manager reads, plus the path as plain text.
        var uri = new Uri(path).AbsoluteUri;
        try
        {
            var content = PlacedTextView.NativeClipboard.Union([
                ("text/uri-list", System.Text.Encoding.UTF8.GetBytes(uri + "\r\n")),
                ("x-special/gnome-copied-files", System.Text.Encoding.UTF8.GetBytes("copy\n" + uri)),
                ("text/plain;charset=utf-8", System.Text.Encoding.UTF8.GetBytes(path)),
            ]);
            // A zero handle means the union could not be built; that case falls through to the
            // plain-text path below.
            if (content != IntPtr.Zero)
            {
                PlacedTextView.NativeClipboard.SetContent(clipboard.Handle.DangerousGetHandle(), content);
                // The provider's own reference is dropped once the clipboard holds it.
                PlacedTextView.NativeClipboard.Unref(content);
                _vm.TrackSharedByCopy();
                return;
            }
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without the native clipboard calls, the path goes on as text.
        }
        // Here the path goes on as plain text, and the copy is tracked the same as a file copy.
        clipboard.SetText(path);
        _vm.TrackSharedByCopy();
    }
}
