using Galvorix.Core.Documents;
using Galvorix.Core.Marks;
using GALVORIX.Services;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

using Gtk = global::Gtk;

internal sealed partial class GalvorixPdfView : Gtk.Box
{
    /// <summary>The document title: a label, which double-click turns into an editable field.
    /// The double-click sits on the label's box, not on the entry.</summary>
    private Gtk.Widget BuildDocumentTitle()
    {
        _titleLabel = new Gtk.Label
        {
            Xalign = 0,
            Ellipsize = Pango.EllipsizeMode.Middle,
            SingleLineMode = true,
        };
        _titleLabel.AddCssClass("tb-title");

        // Do NOT hexpand the label: the title's width is set by SyncDocumentTitle, not by
        // whatever space is left over in the bar.
        var view = GtkUi.Box(Gtk.Orientation.Horizontal, 0);
        view.Append(_titleLabel);
        _titleLabel.Hexpand = false;
        var click = Gtk.GestureClick.New();
        click.OnPressed += (_, e) =>
        {
            // NPress counts presses in one multi-click run; only the second press of a
            // double-click starts the rename, and a triple-click adds nothing.
            if (e.NPress == 2) BeginRename();
        };
        view.AddController(click);

        _titleEntry = new Gtk.Entry { Hexpand = false };
        _titleEntry.AddCssClass("tb-title-entry");
        _titleEntry.OnActivate += (_, _) => CommitRename();
        var esc = Gtk.EventControllerKey.New();
        esc.OnKeyPressed += (_, e) =>
        {
            // Returning false for every other key lets the entry go on handling normal typing.
            if (e.Keyval != KeyEscape) return false;
            CancelRename();
            return true;
        };
        _titleEntry.AddController(esc);
        // Focus leaving it counts as confirming - the field is always in edit while the stack shows
        // it, so focus is the one unmistakable sign that the user has moved on.
        var focus = Gtk.EventControllerFocus.New();
        // Deferred to the next main-loop turn, so a commit already running from Enter or a
        // click-away has set or cleared its flags before this check runs, and the rename is not
        // committed twice.
        focus.OnLeave += (_, _) => UiDispatcher.Post(() =>
        {
            // _renameCommitting guards against re-entry, because the commit itself can move focus
            // (a beep or a dialog) and fire this handler again.
            if (_renaming && !_renameCommitting) CommitRename(fromFocusLoss: true);
        });
        _titleEntry.AddController(focus);

        _titleReason = new Gtk.Label { Xalign = 0, SingleLineMode = true };
        _titleReason.AddCssClass("tb-title-reason");
        _titleReason.Visible = false;

        // Not hexpand: the title has a fixed width (SyncDocumentTitle), so the entry must fill the
        // Stack rather than the other way round.
        var edit = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
        edit.Append(_titleEntry);

        _titleStack = new Gtk.Stack
        {
            Hhomogeneous = false, Vhomogeneous = false,
            Valign = Gtk.Align.Center,
        };
        _titleStack.AddNamed(view, "label");
        _titleStack.AddNamed(edit, "edit");
        _titleStack.SetVisibleChildName("label");
        var titleBox = GtkUi.Box(Gtk.Orientation.Horizontal, 8);
        titleBox.Valign = Gtk.Align.Center;
        titleBox.Hexpand = false;
        _titleStack.Hexpand = false;
        titleBox.Append(_titleStack);
        titleBox.Append(_titleReason);
        SyncDocumentTitle();
        WireRenameClickAway();
        return titleBox;
    }

    /// <summary>A click anywhere outside the rename field commits the rename.</summary>
    private void WireRenameClickAway()
    {
        // Capture phase, so a child that claims the press cannot keep it from this handler.
        var gesture = Gtk.GestureClick.New();
        gesture.SetButton(0); // 0 = react to any button
        gesture.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        gesture.OnPressed += (_, a) =>
        {
            if (!_renaming) return;
            // A press ON the entry is the user working in the field (moving the caret) and must
            // leave it open; a press anywhere else has walked away.
            var hit = Pick(a.X, a.Y, Gtk.PickFlags.Default);
            // Walks from the picked widget up to the root, so a press on the entry's inner text
            // node still counts as a press on the entry.
            for (Gtk.Widget? w = hit; w is not null; w = w.GetParent())
                if (ReferenceEquals(w, _titleEntry)) return;
            CommitRename(fromFocusLoss: true);
        };
        AddController(gesture);
    }

    private void SyncDocumentTitle()
    {
        if (_titleLabel is null) return;
        // With no document name, a standalone viewer shows "GALVORIX" and a viewer hosted in a tab
        // (a tab width is set) shows "New Tab".
        string title = _vm.DocumentName ?? (_titleWidthInTab is null ? "GALVORIX" : "New Tab");
        bool editable = _vm.CanRenameDocument;
        _titleLabel.SetText(title);
        _titleLabel.TooltipText = editable ? "Double-click to rename" : null;

        // Size the slot to the name: measure what is actually there, falling back to an
        // estimate when no layout can be made.
        double titleWidth;
        // Pango layout creation can fail where there is no usable display; the fallback estimates
        // 7.5 px per character, so a 20-character name gets 150 px.
        try
        {
            _titleLabel.CreatePangoLayout(title).GetPixelSize(out int width, out _);
            titleWidth = width;
        }
        catch
        {
            titleWidth = title.Length * 7.5;
        }

        // A width handed down by the tab strip wins over the measured one, so every tab title
        // keeps the same slot whatever its name.
        _titleStack.WidthRequest = (int)Math.Round(_titleWidthInTab ?? DocumentTitleLayout.ItemWidth(titleWidth, editable));

        // Only a viewer outside a tab host owns the window title, and the end-to-end viewer run
        // leaves the title alone.
        if (_tabs is null && Environment.GetEnvironmentVariable("GALVORIX_E2E_VIEWER") != "1")
        {
            var window = Win();
            if (window is not null) window.Title = _vm.DocumentName ?? "GALVORIX";
        }
    }

    private void BeginRename()
    {
        if (!_vm.CanRenameDocument || _renaming) return;
        _refusedName = null;
        _titleReason.Visible = false;
        _renaming = true;
        // The entry gets DocumentRename's editable form of the name and not the shown title, so
        // fallbacks like "New Tab" are never offered as a name.
        _titleEntry.SetText(DocumentRename.EditableName(_vm.DocumentName ?? string.Empty));
        _titleStack.SetVisibleChildName("edit");
        _titleEntry.GrabFocus();
        // Selecting everything (end -1) lets the first keystroke replace the whole name.
        _titleEntry.SelectRegion(0, -1);
    }

    /// <summary>Commits the typed name. A focus-loss commit does not ask where to save, and does
    /// not re-offer a name that was already refused.</summary>
    private void CommitRename(bool fromFocusLoss = false)
    {
        if (!_renaming || _renameCommitting) return;
        string draft = _titleEntry.GetText();
        // A focus-loss commit of the same text that was just refused is ignored, so clicking
        // around does not beep and show the same refusal again and again; Enter still retries it.
        if (fromFocusLoss && _refusedName is not null && draft == _refusedName) return;
        // Set before RenameDocument so any focus or click event raised during the call returns
        // early at the guard above.
        _renameCommitting = true;
        try
        {
            var result = _vm.RenameDocument(draft);
            if (result.Accepted)
            {
                // EndRename comes first, so the title already shows the new name before any save
                // prompt is queued.
                EndRename();
                // Taken even on a focus-loss commit, so a pending save-as request is used up
                // rather than left for a later rename.
                string? savedDoc = _vm.TakeSaveAfterUnsavedRename();
                // Only an explicit commit (Enter) may open the save dialog; walking away from the
                // field must not pop one up.
                if (savedDoc is not null && !fromFocusLoss) AskWhereToSaveRenamedSoon(savedDoc);
                return;
            }
            _refusedName = draft;
            _titleReason.SetText(result.Message ?? string.Empty);
            _titleReason.Visible = true;
            try { Gdk.Display.GetDefault()?.Beep(); } catch { /* headless has no display */ }
            // A focus-loss commit must not steal the keyboard back.
            if (!fromFocusLoss && !_titleEntry.HasFocus) _titleEntry.GrabFocus();
        }
        finally { _renameCommitting = false; }
    }

    private void AskWhereToSaveRenamedSoon(string docId)
    {
        // Delayed by 200 ms so the title switch and the focus return to the document settle before
        // the save dialog opens.
        GLib.Functions.IdleAdd(200, () => { AskWhereToSaveRenamed(docId); return false; });
    }

    private void AskWhereToSaveRenamed(string docId)
    {
        var w = Win();
        // Skipped when the window is gone, no longer focused, or already behind a modal, so the
        // save dialog never stacks on another or shows up in a background window.
        if (w is null || !w.IsActive || GalvorixDialogs.IsModalOpenOver(w)) return;
        // Checked again after the delay, because the document may have been saved or closed in the
        // meantime.
        if (!_vm.CanAskWhereToSaveRenamed(docId)) return;
        _vm.SaveAsCommand.Execute(null);
    }

    private void CancelRename()
    {
        if (!_renaming) return;
        EndRename();
    }

    /// <summary>Back to a read-only title - and the keyboard to the document when one is open.</summary>
    private void EndRename()
    {
        _renaming = false;
        _refusedName = null;
        _titleReason.Visible = false;
        _titleStack.SetVisibleChildName("label");
        SyncDocumentTitle();
        // Without an open document focus stays where it is, since the page view has nothing to
        // take keys for.
        if (_vm.HasDocument) _continuousView.Widget.GrabFocus();
    }

    private Gtk.Widget BuildToolRow()
    {
        var outer = GtkUi.Box(Gtk.Orientation.Horizontal, 10);
        outer.AddCssClass("tb-strip");

        // Everything left of the zoom block scrolls horizontally, so a window too narrow for the
        // tool controls scrolls them instead of clipping them.
        var leading = new Gtk.ScrolledWindow
        {
            Hexpand = true,
        };
        // Horizontal scrolling only; the toolbar never grows a vertical scrollbar.
        leading.SetPolicy(Gtk.PolicyType.Automatic, Gtk.PolicyType.Never);
        leading.AddCssClass("tb-scroller");
        var left = GtkUi.Box(Gtk.Orientation.Horizontal, 10);
        left.Valign = Gtk.Align.Center;

        // Document cluster — sidebar toggle.
        var docCluster = Cluster();
        docCluster.Append(BuildSidebarToggle());
        left.Append(docCluster);

        var tools = Cluster("tb-tools");
        AddCell(tools, ToolbarGlyph.Select, "Select", "Select, move, and resize items you've added", _vm.SetToolNoneCommand, ViewerTool.None);
        _highlightButton = AddCell(tools, ToolbarGlyph.Highlight, "Highlight", "Highlight text", _vm.SetToolHighlightCommand, ViewerTool.Highlight);
        AddCell(tools, ToolbarGlyph.Draw, "Draw", "Draw on the page", _vm.SetToolFreehandCommand, ViewerTool.Freehand);
        AddCell(tools, ToolbarGlyph.Note, "Note", "Add a note", _vm.SetToolTextCommand, ViewerTool.TextNote);
        AddCell(tools, ToolbarGlyph.AddText, "Add text", "Click the page to add text", _vm.SetToolAddTextCommand, ViewerTool.AddText);
        _imageCell = AddActionCell(tools, ToolbarGlyph.Image, "Image", "Insert an image (Ctrl+Shift+I)", InsertImage);
        BuildShapesCell(tools);
        AddCell(tools, ToolbarGlyph.EditText, "Edit text", "Click a word on the page to edit or delete it, or drag across text to select a block", _vm.SetToolEditTextCommand, ViewerTool.EditText);

        left.Append(tools);

        _swatchRow = BuildSwatchRow();
        _swatchRow.AddCssClass("tb-cluster");
        _swatchRow.AddCssClass("tb-swatches");
        left.Append(_swatchRow);
        _penRow = BuildPenRow();
        _penRow.AddCssClass("tb-cluster");
        left.Append(_penRow);
        _noteBackgroundRow = BuildNoteBackgroundRow();
        _noteBackgroundRow.AddCssClass("tb-cluster");
        _noteBackgroundRow.AddCssClass("tb-swatches");
        left.Append(_noteBackgroundRow);
        _signatureColorRow = BuildSignatureColorRow();
        _signatureColorRow.AddCssClass("tb-cluster");
        _signatureColorRow.AddCssClass("tb-swatches");
        left.Append(_signatureColorRow);
        // Undo / Redo, wired to the viewmodel.
        var histCluster = Cluster();
        _undoButton = IconButton(ToolbarGlyph.Undo, "Undo (Ctrl+Z)", () => _vm.UndoCommand.Execute(null), 18);
        _undoButton.AddCssClass("tb-cell-icon");
        histCluster.Append(_undoButton);
        _redoButton = IconButton(ToolbarGlyph.Redo, "Redo (Ctrl+Y)", () => _vm.RedoCommand.Execute(null), 18);
        _redoButton.AddCssClass("tb-cell-icon");
        histCluster.Append(_redoButton);
        left.Append(histCluster);

        // Selection actions: "Remove" deletes the selected item (same as Delete), "Replace"
        // re-signs a selected signature in place. Hidden until something is selected.
        _selectionActions = GtkUi.Box(Gtk.Orientation.Horizontal, 6);
        _selectionActions.Visible = false;
        _selectionActions.Valign = Gtk.Align.Center;
        _replaceSignatureButton = ToolbarButton("Replace", InsertSignature);
        _replaceSignatureButton.TooltipText = "Draw a new signature to put in place of this one";
        _selectionActions.Append(_replaceSignatureButton);
        var removeButton = ToolbarButton("Remove", () => _vm.RemoveSelectedOverlay());
        removeButton.TooltipText = "Take this off the page (Delete)";
        _selectionActions.Append(removeButton);
        left.Append(_selectionActions);

        _hintLabel = new Gtk.Label { Xalign = 0, Hexpand = true, Wrap = true, WrapMode = Pango.WrapMode.WordChar, Lines = 2, Ellipsize = Pango.EllipsizeMode.End };
        _hintLabel.AddCssClass("tb-hint");
        _hintLabel.Valign = Gtk.Align.Center;
        _hintLabel.HasTooltip = true;
        _hintLabel.OnQueryTooltip += (_, a) =>
        {
            // The tooltip text is shown in full only when the label is clipped; otherwise the
            // hint's " · " separated parts are listed one per line.
            if (!string.IsNullOrEmpty(_hintLabel.TooltipText) && HintClipped())
                a.Tooltip.SetText(_hintLabel.TooltipText);
            else
                a.Tooltip.SetText(_hintLabel.GetText().Replace(" · ", "\n"));
            // A 1×1 tip area at the pointer makes GTK query again on each move, so the clipped
            // check stays current.
            a.Tooltip.SetTipArea(new Gdk.Rectangle
            {
                X = (int)a.X, Y = (int)a.Y, Width = 1, Height = 1,
            });
            return true;
        };
        left.Append(_hintLabel);

        leading.SetChild(left);
        outer.Append(leading);

        // ── Trailing-edge chrome: zoom + Fit + theme ───────────────────────
        var zoomCluster = Cluster("tb-zoom");
        _zoomOutButton = IconButton(ToolbarGlyph.ZoomOut, "Zoom out (Ctrl+−)", () => _vm.ZoomOutCommand.Execute(null), 18);
        _zoomOutButton.AddCssClass("tb-cell-icon");
        zoomCluster.Append(_zoomOutButton);
        _zoomLabel = new Gtk.Label();
        _zoomLabel.AddCssClass("tb-zoom-label");
        _zoomLabel.TooltipText = "Current zoom";
        _zoomLabel.SetText(_vm.ZoomLabel);
        zoomCluster.Append(_zoomLabel);
        _zoomInButton = IconButton(ToolbarGlyph.ZoomIn, "Zoom in (Ctrl++)", () => _vm.ZoomInCommand.Execute(null), 18);
        _zoomInButton.AddCssClass("tb-cell-icon");
        zoomCluster.Append(_zoomInButton);
        var sep2 = Gtk.Separator.New(Gtk.Orientation.Vertical);
        sep2.AddCssClass("tb-hair");
        zoomCluster.Append(sep2);
        zoomCluster.Append(BuildFitMenu());
        // The zoom block is disabled without a document, along with the clusters added at the end.
        _documentOnly.Add(zoomCluster);
        outer.Append(zoomCluster);

        var themeCluster = Cluster();
        _themeToggleButton = IconButton(
            GalvorixTheme.IsLight ? ToolbarGlyph.Moon : ToolbarGlyph.Sun,
            "Switch appearance",
            ToggleAppearance,
            out _themeIcon,
            18);
        _themeToggleButton.AddCssClass("tb-cell-icon");
        _themeToggleButton.AddCssClass("theme-toggle");
        themeCluster.Append(_themeToggleButton);
        outer.Append(themeCluster);
        SyncThemeToggle();

        _documentOnly.Add(tools);
        _documentOnly.Add(_swatchRow);
        _documentOnly.Add(histCluster);
        return outer;
    }

    /// <summary>A tool cell that runs an action on click instead of selecting a tool.</summary>
    private Gtk.Button AddActionCell(Gtk.Box cluster, ToolbarGlyph glyph, string title, string tooltip, Action onClick)
    {
        var icon = Icon(glyph, 18);
        var caption = new Gtk.Label();
        caption.SetText(title);
        caption.AddCssClass("tool-caption");
        var face = GtkUi.Box(Gtk.Orientation.Vertical, 2);
        face.AddCssClass("tool-cell-face");
        var content = GtkUi.Box(Gtk.Orientation.Vertical, 2);
        content.Valign = Gtk.Align.Center;
        content.Halign = Gtk.Align.Center;
        content.Append(icon.Image);
        content.Append(caption);
        face.Append(content);
        face.SetSizeRequest(52, 36);
        var button = Gtk.Button.New();
        button.SetChild(face);
        button.AddCssClass("tool-cell");
        button.TooltipText = tooltip;
        button.OnClicked += (_, _) => onClick();
        cluster.Append(button);
        return button;
    }

    private void SyncInsertBlankPageItem()
    {
        if (_insertBlankPageItem is null) return;
        _insertBlankPageItem.Sensitive = _vm.CanInsertPages;
        string? reason = _vm.InsertBlankPageUnavailableReason;
        _insertBlankPageItem.TooltipText = reason is not null
            ? "Insert Blank Page. " + reason
            : "Insert a blank page after this one (Ctrl+Shift+N)";
    }

    private Gtk.Widget BuildFitMenu()
    {
        var (popover, addAction) = MenuPopover("fit");
        foreach (PdfViewerViewModel.FitMode mode in new[]
                 {
                     PdfViewerViewModel.FitMode.FitWidth,
                     PdfViewerViewModel.FitMode.FitPage,
                     PdfViewerViewModel.FitMode.ActualSize,
                 })
        {
            // Copied into a loop local so each menu closure keeps its own mode.
            PdfViewerViewModel.FitMode current = mode;
            addAction(
                PdfViewerViewModel.FitModeLabel(current),
                () => ApplyFit(current),
                null);
        }
        var button = Gtk.MenuButton.New();
        try
        {
            var content = GtkUi.Box(Gtk.Orientation.Horizontal, 4);
            content.Append(Icon(ToolbarGlyph.Fit, 13).Image);
            _fitLabel = new Gtk.Label();
            _fitLabel.SetText("Fit");
            _fitLabel.AddCssClass("tb-fit-label");
            content.Append(_fitLabel);
            var chevron = Gtk.Image.NewFromIconName("pan-down-symbolic");
            chevron.AddCssClass("tb-chevron");
            content.Append(chevron);
            button.SetChild(content);
        }
        catch
        {
            _fitLabel = new Gtk.Label();
            button.Label = "Fit";
        }
        button.AddCssClass("flat");
        button.AddCssClass("tb-fit");
        Frameless(button);
        button.TooltipText = "Fit Width (Ctrl+9), Fit Page (Ctrl+8), or Actual Size (Ctrl+0)";
        button.SetPopover(popover);
        _fitMenuButton = button;
        return button;
    }

    private void ApplyFit(PdfViewerViewModel.FitMode mode)
    {
        (double viewportWidth, double viewportHeight) = _continuousView.ViewportSize;
        _fitMode = mode;
        // Fit Page never sets up a centre anchor; the other modes anchor at the centre only when
        // the zoom really changes (within 1e-6), so a no-op fit does not leave a stale anchor for
        // the next zoom.
        bool changesZoom = mode != PdfViewerViewModel.FitMode.FitPage &&
            Math.Abs(_vm.ZoomFor(mode, viewportWidth, viewportHeight, 16) - _vm.Zoom) >= .000001;
        if (changesZoom)
            _continuousView.AnchorNextZoomAtCentre();
        else
            _continuousView.ClearZoomAnchor();
        _vm.SetZoomAsync(mode, viewportWidth, viewportHeight);
    }

    private void SyncFitLabel()
    {
        if (_fitLabel is null) return;
        string label = "Fit";
        if (_fitMode is PdfViewerViewModel.FitMode mode && _vm.HasDocument)
        {
            (double viewportWidth, double viewportHeight) = _continuousView.ViewportSize;
            // Stays lenient to 0.002 so rounding in the async zoom still counts as fitted; once
            // the user zooms away, the fit mode is dropped and the label goes back to "Fit".
            if (Math.Abs(_vm.ZoomFor(mode, viewportWidth, viewportHeight, 16) - _vm.Zoom) < .002)
                label = PdfViewerViewModel.FitModeLabel(mode);
            else
                _fitMode = null;
        }
        _fitLabel.SetText(label);
        if (label == "Fit")
            _fitMenuButton.RemoveCssClass("tb-fit-active");
        else
            _fitMenuButton.AddCssClass("tb-fit-active");
    }

    private string ToolHint(ViewerTool tool) => tool == ViewerTool.Shape
        ? _vm.ShapeHint ?? string.Empty
        : StaticToolHint(tool);

    private static string StaticToolHint(ViewerTool tool) => tool switch
    {
        ViewerTool.Highlight => "Select text, then it highlights",
        ViewerTool.TextNote => "Click the page to place a note",
        ViewerTool.AddText => "Click where the text goes and type. Enter finishes, Shift+Enter adds a line. Click text to select it, double-click to edit it.",
        ViewerTool.EditText => "Click a word to edit or delete it, or drag across text to select a block.",
        ViewerTool.Signature => "Click on the page to place your signature",
        ViewerTool.SignatureField => "Drag a box where the signature should go",
        _ => string.Empty,
    };

    /// <summary>Make the toolbar agree with the viewmodel's current state — called whenever
    /// a document opens/closes or a command flips.</summary>
    private void SyncToolbarState()
    {
        bool hasDoc = _vm.HasDocument;
        ((Gtk.Widget)_closeButton).Visible = hasDoc;
        foreach (var w in _documentOnly) w.Sensitive = hasDoc;
        _signMenuButton.Sensitive = hasDoc;
        _searchableIcon.Set(_vm.IsOcrRunning ? ToolbarGlyph.Stop : ToolbarGlyph.MakeSearchable);
        _searchableButton.TooltipText = SearchableTooltip;
        _sendButton.TooltipText = _vm.HasPendingSignatureField
            ? "Continue with the boxes you placed"
            : "Send this document for signature";
        _hintLabel.SetText(ToolHint(_vm.Tool));
        // Image insertion is also blocked while the viewmodel is busy; the tooltip explains only
        // the permission case.
        _imageCell.Sensitive = hasDoc && _vm.CanEditPictures && !_vm.IsBusy;
        _imageCell.TooltipText = !hasDoc || _vm.CanEditPictures
            ? "Insert an image (Ctrl+Shift+I)"
            : "This document doesn't allow editing.";
        SyncShapesCell();
        SyncInsertBlankPageItem();
        SyncDocumentTitle();
        SyncFitLabel();
    }

    /// <summary>The pen tip glyph for one width.</summary>
    internal static ToolbarGlyph PenGlyph(double weight) => InkWeights.Name(weight) switch
    {
        "fine" => ToolbarGlyph.PenFine,
        "bold" => ToolbarGlyph.PenBold,
        _ => ToolbarGlyph.PenMedium,
    };

    internal static string PenTooltip(double weight)
        => $"{InkWeights.Title(weight)} pen";

    /// <summary>The pen's width picker (DESIGN.md §5.7): one pen-tip glyph per width, shown while the
    /// pen is active. Each sets <see cref="PdfViewerViewModel.InkWeight"/>.</summary>
    private Gtk.Box BuildPenRow()
    {
        var card = GtkUi.Box(Gtk.Orientation.Horizontal, 2);
        card.Valign = Gtk.Align.Center;
        card.Visible = false;
        foreach (double weight in InkWeights.All)
        {
            // Copied per iteration so each button's handler keeps its own width.
            double w = weight;
            var button = IconButton(PenGlyph(w), PenTooltip(w),
                () =>
                {
                    _vm.InkWeight = w;
                    RefreshPenRow();
                },
                out var icon,
                18);
            button.AddCssClass("tb-cell-icon");
            // Pen buttons never take focus, so picking a width leaves the keyboard on the page
            // being drawn on.
            button.CanFocus = false;
            button.FocusOnClick = false;
            button.SetName("pen-" + InkWeights.Name(w));
            PlacedTextView.SetAccessibleLabel(button, PenTooltip(w));
            _penButtons.Add((button, icon, w));
            card.Append(button);
        }
        return card;
    }

    /// <summary>Shows the pen row while the pen is the active tool, and marks the pen button whose
    /// width the next ink takes, read back from <see cref="PdfViewerViewModel.InkWeight"/> rather
    /// than copied into the button, so the mark can never disagree with the pen.</summary>
    private void RefreshPenRow()
    {
        bool visible = _vm.Tool == ViewerTool.Freehand && _vm.HasDocument;
        _penRow.Visible = visible;
        // While the row is hidden, button marks are left as they are and are redrawn the next time
        // it shows.
        if (!visible) return;
        double current = _vm.InkWeight;
        foreach (var (button, icon, weight) in _penButtons)
        {
            // Width match allows 1e-9 of error, so a stored weight that went through double maths
            // still marks its button.
            bool selected = Math.Abs(weight - current) < 1e-9;
            if (selected)
                button.AddCssClass("tool-cell-active");
            else
                button.RemoveCssClass("tool-cell-active");
            icon.SetOnAccent(selected);
        }
    }

    private static readonly SKColor BrandYellow = new(255, 214, 10);
    private static readonly SKColor SystemRed = new(255, 59, 48);

    /// <summary>Image types Insert image accepts.</summary>
    private static readonly string[] ImageMimes =
        ["image/png", "image/jpeg", "image/gif", "image/webp", "image/bmp", "image/tiff", "image/heic", "image/heif", "image/x-bmp"];

    /// <summary>Text clipboard targets.</summary>
    private static readonly string[] TextMimes =
    [
        "text/plain;charset=utf-8", "text/plain", "UTF8_STRING", "STRING", "TEXT",
        "text/html", "text/rtf", "application/rtf",
    ];

    /// <summary>The text-selection blue at a third opacity, so it can sit behind black text.</summary>
    private static readonly SKColor TextSelectionColor = new(51, 140, 242, 85);
}
