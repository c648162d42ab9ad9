// GalvorixPdfView — the document viewer, GTK4.
//
// This part wires the view model's dialog providers, the Detect Fields button and the
// field-review bar, the find bar (scan strip, next/previous navigation, the no-results dialog),
// and the form-widget press routing with its option picker and type-in popover.

using Galvorix.Core.Guides;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Pango;

namespace GALVORIX.Gtk;

internal sealed partial class GalvorixPdfView : global::Gtk.Box
{
    private void WireProviders()
    {
        _vm.OpenFileProvider = () => GalvorixDialogs.OpenPdfAsync(Win());
        _vm.SaveFileProvider = suggested => GalvorixDialogs.SavePdfAsync(Win(), suggested);
        _vm.PickImagesProvider = () => GalvorixDialogs.PickImagesAsync(Win());
        _vm.PickPdfsProvider = () => GalvorixDialogs.PickPdfsAsync(Win());
        _vm.PickPicturesProvider = () => GalvorixDialogs.PickPicturesAsync(Win());
        // The centred page's visible part, read off the continuous view.
        _vm.VisiblePageProvider = () => _continuousView.CentredPageVisiblePart();
        // The system alert sound through the GDK display.
        _vm.BeepRequested += () =>
        {
            // Beep can throw when no sound backend is present; a missing display gives null and
            // nothing happens.
            try { Display.GetDefault()?.Beep(); } catch { /* no sound backend: stay silent */ }
        };
        _vm.PickNamedPdfsProvider = () => GalvorixDialogs.PickNamedPdfsAsync(Win());
        _vm.MergePasswordProvider = (name, retry) =>
            PasswordDialog.ShowAsync(Win(), "Password required", Galvorix.Core.Pages.PdfMerge.PasswordMessage(name, retry), null, "Merge");
        _vm.CaptureSignatureProvider = () => SignatureCaptureWindow.CaptureAsync(Win());
        _vm.TextNoteProvider = initial => TextNoteWindow.PromptAsync(Win(), initial, TextBoxKind.Note);
        _vm.TextItemProvider = initial => TextNoteWindow.PromptAsync(Win(), initial, TextBoxKind.Text);
        _vm.PasswordProvider = showError => PasswordDialog.ShowAsync(Win(), showError);
        _vm.ProtectPasswordProvider = () => ProtectPasswordDialog.ShowAsync(Win());
        _vm.FillFormProvider = (fields, existing) => FormFillWindow.ShowAsync(Win(), fields, existing);
        _vm.MakeSearchableResultProvider = (outcome, pages) => GalvorixDialogs.ShowMakeSearchableResultAsync(Win(), outcome, pages);
        _vm.ConfirmSaveOverSignatureProvider = () => GalvorixDialogs.ConfirmOverwriteSignatureAsync(Win());
        _vm.RecoverDraftProvider = name => GalvorixDialogs.ConfirmRecoverDraftAsync(Win(), name);
        _vm.ConfirmCloseUnsavedProvider = () => GalvorixDialogs.ConfirmCloseUnsavedAsync(Win());
        _vm.ConfirmQuitUnsavedProvider = () => GalvorixDialogs.ConfirmQuitUnsavedAsync(Win());
        _vm.PrintProvider = request => GalvorixPrint.ShowAsync(Win(), request);
        _vm.SendForSignatureProvider = sendVm => SendForSignatureWindow.ShowAsync(Win(), sendVm);
        _vm.SignHistoryProvider = client => SignHistoryWindow.ShowAsync(Win(), client, _vm.TrackProductEvent);
        _vm.OrganizePagesProvider = organizeVm => OrganizePagesWindow.ShowAsync(Win(), organizeVm);
        _vm.ScanSessionProvider = scanVm => ScanSessionWindow.ShowAsync(Win(), scanVm);
    }

    private Button BuildDetectFieldsButton()
    {
        _detectFieldsButton = IconButton(ToolbarGlyph.DetectFields, DetectFieldsTooltip,
            () =>
            {
                // The same button stops detection while it is running and starts it otherwise.
                if (_vm.IsDetectingFields) _vm.StopDetectingFields();
                else _vm.DetectFieldsCommand.Execute(null);
            }, out _detectFieldsIcon, 18);
        return _detectFieldsButton;
    }

    private string DetectFieldsTooltip
    {
        get
        {
            if (_vm.IsDetectingFields) return "Stop looking for blank lines";
            if (_vm.HasDocument && !_vm.Permissions.CanModify)
                return "Detect Fields: this document doesn't allow editing.";
            return "Detect Fields: find the blank lines in this document and make them fields you can type in";
        }
    }

    /// <summary>Edit Fields puts Detect Fields' fields into the document to move, resize or
    /// remove, and offers Done to finish.</summary>
    private void AddEditFieldsItem(Func<string, Action, string, Button> add, Popover pop)
    {
        _editFieldsItem = add("Edit Fields", () => _vm.EditFieldsCommand.Execute(null),
            "Move, resize or remove the fields Detect Fields added");
        // Edit Fields' availability is refreshed each time the menu opens.
        pop.OnShow += (_, _) => SyncFieldChrome();
    }

    /// <summary>The bar shown while Edit Fields is on, with the finish button beside the
    /// explanation of what is still possible.</summary>
    private Widget BuildFieldReviewBar()
    {
        var bar = GtkUi.Box(Orientation.Horizontal, 10);
        bar.AddCssClass("field-review-bar");
        bar.MarginStart = 14; bar.MarginEnd = 14; bar.MarginTop = 6; bar.MarginBottom = 6;
        bar.Visible = false;

        var icon = Icon(ToolbarGlyph.DetectFields, 16).Image;
        icon.CanFocus = false;
        bar.Append(icon);

        _fieldReviewMessage = new Label { Xalign = 0, Hexpand = true, Ellipsize = EllipsizeMode.End, CanFocus = false };
        _fieldReviewMessage.TooltipText = "Only the fields Detect Fields added can be moved or removed. Press Done to type in them.";
        bar.Append(_fieldReviewMessage);

        _fieldReviewDone = Button.NewWithLabel("Done");
        _fieldReviewDone.AddCssClass("suggested-action");
        _fieldReviewDone.TooltipText = "Finish reviewing the fields and type in them";
        _fieldReviewDone.CanFocus = false;
        _fieldReviewDone.FocusOnClick = false;
        _fieldReviewDone.Valign = Align.Center;
        _fieldReviewDone.OnClicked += (_, _) => _vm.EndFieldReview();
        bar.Append(_fieldReviewDone);

        _fieldReviewBar = bar;
        return bar;
    }

    /// <summary>Wires the no-blanks-found answer, keeps the field chrome in step with the view
    /// model and its two commands, and draws the field chrome once.</summary>
    private void WireFieldChrome()
    {
        _vm.DetectFieldsNothingFoundProvider = already => ShowNothingFoundAsync(Win(), already);
        _vm.PropertyChanged += OnFieldPropertyChanged;

        // CanExecute changes can arrive off the UI thread, so the re-sync always goes through
        // the dispatcher.
        _vm.DetectFieldsCommand.CanExecuteChanged += (_, _) => UiDispatcher.Post(SyncFieldChrome);
        _vm.EditFieldsCommand.CanExecuteChanged += (_, _) => UiDispatcher.Post(SyncFieldChrome);
        // The first sync draws the chrome without waiting for the first change event.
        SyncFieldChrome();
    }

    private void OnFieldPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(PdfViewerViewModel.IsDetectingFields):
            case nameof(PdfViewerViewModel.IsReviewingFields):
            case nameof(PdfViewerViewModel.CanDetectFields):
            case nameof(PdfViewerViewModel.FieldReviewMessage):
            case nameof(PdfViewerViewModel.HasDocument):
            case nameof(PdfViewerViewModel.IsBusy):
            case nameof(PdfViewerViewModel.IsOcrRunning):
            case nameof(PdfViewerViewModel.Tool):
            case nameof(PdfViewerViewModel.IsFindOpen):
                UiDispatcher.Post(SyncFieldChrome);
                break;
        }
    }

    /// <summary>One sync for the three things that flip together: the Detect Fields button
    /// (stop / detect / nothing open), Edit Fields' availability, and the review bar, which
    /// stays hidden while the find bar is open.</summary>
    private void SyncFieldChrome()
    {
        // Before the button is built, a sync that arrives early does nothing.
        if (_detectFieldsButton is null) return;
        _detectFieldsIcon.Set(_vm.IsDetectingFields ? ToolbarGlyph.Stop : ToolbarGlyph.DetectFields);
        _detectFieldsButton.TooltipText = DetectFieldsTooltip;
        // While detection runs the button stays enabled so it can act as Stop, even when the
        // document is busy.
        _detectFieldsButton.Sensitive = _vm.IsDetectingFields || (_vm.CanDetectFields && !_vm.IsBusy);
        if (_editFieldsItem is not null) _editFieldsItem.Sensitive = _vm.EditFieldsCommand.CanExecute(null);
        if (_fieldReviewBar is not null)
        {
            // The review bar and the find bar never show together, so opening find hides the bar
            // without ending the review.
            var show = _vm.IsReviewingFields && _vm.HasDocument && !_vm.IsFindOpen;
            _fieldReviewBar.Visible = show;
            // The message is refreshed only while the bar is visible.
            if (show) _fieldReviewMessage.SetText(_vm.FieldReviewMessage);
        }
    }

    /// <summary>The "no blanks found" dialog: a sentence long enough to explain why nothing
    /// happened and to say what to do instead, one default button, and Edit Fields when the
    /// document already has its fields.</summary>
    private static Task<bool> ShowNothingFoundAsync(Window parent, bool alreadyHasFields)
    {
        var tcs = new TaskCompletionSource<bool>();
        string title = alreadyHasFields ? "No new blank lines found" : "No blank lines found";
        var dialog = GalvorixDialogs.NewModal(parent, title);
        var box = GalvorixDialogs.ModalBox();
        var heading = new Label { Halign = Align.Start };
        heading.AddCssClass("h2");
        heading.SetText(title);
        box.Append(heading);
        box.Append(GalvorixDialogs.WrapLabel(alreadyHasFields
            ? "Every blank line in this document already has a field. Choose Edit Fields to move, resize or remove them."
            : "GALVORIX looked at every page and didn't find a blank line to turn into a field. You can still type anywhere: choose Add text and click where an answer goes."));
        var row = GalvorixDialogs.ButtonRow();
        // Edit Fields is offered only when the document already has fields, and choosing it
        // resolves the task to true.
        if (alreadyHasFields) row.Append(GalvorixDialogs.ModalButton("Edit Fields", false, () =>
        {
            tcs.TrySetResult(true);
            dialog.Close();
        }));
        row.Append(GalvorixDialogs.ModalButton("OK", true, () =>
        {
            tcs.TrySetResult(false);
            dialog.Close();
        }));
        box.Append(row);
        dialog.SetChild(box);
        // Closing with the window control counts as OK (false). TrySetResult lets a button click
        // and the close that follows it both complete the task without throwing. Returning false
        // lets the window close.
        dialog.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult(false);
            return false;
        };
        dialog.Present();
        return tcs.Task;
    }

    private (Box Bar, Entry Entry, Label Count) BuildFindBar()
    {
        var bar = GtkUi.Box(Orientation.Horizontal, 8);
        bar.MarginStart = 10; bar.MarginEnd = 10; bar.MarginTop = 4; bar.MarginBottom = 4;
        bar.Visible = false;

        var entry = new Entry { Hexpand = true, PlaceholderText = "Find in document" };
        // Live search: every edit of the text goes to the view model.
        entry.OnNotify += (_, args) =>
        {
            // OnNotify fires for every property, so only changes to "text" are passed on.
            if (args.Pspec.GetName() != "text") return;
            _vm.FindText = entry.GetText();
            SyncFindControls();       // clear-✕ visibility tracks the text live
        };
        entry.OnActivate += (_, _) => _vm.SubmitFind();
        // Escape closes the bar; Shift with any Enter key steps back to the previous match.
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, args) =>
        {
            if (args.Keyval == Gdk.Constants.KEY_Escape)
            {
                _vm.CloseFind();
                return true;
            }
            // Shift with any of the three Enter keyvals steps back. A plain Enter goes on to
            // OnActivate and steps forward.
            if ((args.Keyval == Gdk.Constants.KEY_Return
                 || args.Keyval == Gdk.Constants.KEY_KP_Enter
                 || args.Keyval == Gdk.Constants.KEY_ISO_Enter)
                && args.State.HasFlag(ModifierType.ShiftMask))
            {
                _vm.SubmitFind(reverse: true);
                return true;
            }
            // Other keys are not consumed, so ordinary typing reaches the entry.
            return false;
        };
        entry.AddController(keys);
        bar.Append(entry);

        // Clear (✕) — wipe the search entry and return focus to it.
        _findClearButton = IconButton(ToolbarGlyph.ClearText, "Clear", () =>
        {
            entry.SetText(string.Empty);
            FocusFindEntry();
        }, 14);
        _findClearButton.Visible = false;
        bar.Append(_findClearButton);

        var countLabel = new Label();
        countLabel.AddCssClass("muted");
        bar.Append(countLabel);

        _findPrevButton = ToolbarButton("Prev", () => _vm.FindPrev());
        _findPrevButton.TooltipText = "Previous match (Shift+Enter)";
        bar.Append(_findPrevButton);
        _findNextButton = ToolbarButton("Next", () => _vm.FindNext());
        _findNextButton.TooltipText = "Next match (Enter)";
        bar.Append(_findNextButton);

        bar.Append(Separator.New(Orientation.Vertical));
        _findCaseToggle = FindToggle("Aa", "Match case", on => _vm.FindCaseSensitive = on);
        bar.Append(_findCaseToggle);
        _findWordToggle = FindToggle("W", "Whole word", on => _vm.FindWholeWord = on);
        bar.Append(_findWordToggle);

        bar.Append(ToolbarButton("Done", () => _vm.CloseFind()));

        return (bar, entry, countLabel);
    }

    private ToggleButton FindToggle(string label, string tooltip, Action<bool> set)
    {
        var toggle = ToggleButton.NewWithLabel(label);
        toggle.TooltipText = tooltip;
        toggle.AddCssClass("find-toggle");
        // Neither focus nor clicks take focus from the entry, so typing continues after a toggle
        // is flipped.
        toggle.CanFocus = false;        // keep typing focus in the entry
        toggle.FocusOnClick = false;
        toggle.OnToggled += (_, _) =>
        {
            // A change made by SyncFindControls is ignored here; only a user click reaches the
            // view model.
            if (_syncingFindControls) return;
            set(toggle.Active);
            FocusFindEntry();
        };
        return toggle;
    }

    /// <summary>The strip under the find bar that shows when the open document has no text layer:
    /// why it isn't searching and a one-click route to making it searchable, or progress + Stop
    /// while recognising.</summary>
    private Widget BuildFindScanStrip()
    {
        var strip = GtkUi.Box(Orientation.Horizontal, 8);
        strip.MarginStart = 14; strip.MarginEnd = 14;
        strip.MarginTop = 2; strip.MarginBottom = 6;
        strip.AddCssClass("find-scan-strip");
        strip.Visible = false;

        _findScanLabel = new Label { Xalign = 0f, Hexpand = true, Wrap = true };
        _findScanLabel.AddCssClass("muted");
        strip.Append(_findScanLabel);

        _findScanProgress = new ProgressBar { Valign = Align.Center, WidthRequest = 80 };
        strip.Append(_findScanProgress);

        _findScanStop = ToolbarButton("Stop", () => _vm.CancelMakeSearchableCommand.Execute(null));
        _findScanStop.TooltipText = "Stop recognizing text (pages done so far stay searchable)";
        strip.Append(_findScanStop);

        _findScanMake = Button.NewWithLabel("Make Searchable");
        _findScanMake.AddCssClass("cta-loud");
        _findScanMake.TooltipText = "Recognize the text in this scanned document, then search it";
        _findScanMake.OnClicked += (_, _) => _vm.MakeSearchableFromFindCommand.Execute(null);
        strip.Append(_findScanMake);

        _findScanStrip = strip;
        return strip;
    }

    /// <summary>Pushes view-model state onto the bar's controls (clear-✕, the case and word
    /// toggles, Prev/Next, the scan strip), guarded so the toggles don't echo the change back.</summary>
    private void SyncFindControls()
    {
        // Before the find bar and scan strip are built there is nothing to sync.
        if (_findClearButton is null || _findScanStrip is null) return;
        // This flag makes FindToggle's OnToggled return early, so that setting Active here does
        // not write the same value back into the view model or pull focus to the entry.
        _syncingFindControls = true;
        try
        {
            _findClearButton.Visible = _vm.IsFindOpen && !string.IsNullOrEmpty(_findEntry.GetText());
            _findCaseToggle.Active = _vm.FindCaseSensitive;
            _findWordToggle.Active = _vm.FindWholeWord;
            // Prev/Next dim at zero matches — there is nothing to step through.
            bool hasMatches = _vm.SearchTotalCount > 0;
            _findPrevButton.Sensitive = hasMatches;
            _findNextButton.Sensitive = hasMatches;
            bool scan = _vm.IsFindOpen && _vm.FindNoTextLayer;
            _findScanStrip.Visible = scan;
            if (scan)
            {
                bool busy = _vm.IsOcrRunning;
                _findScanLabel.SetText(busy
                    ? "Recognizing text…"
                    : "This document has no searchable text. It may be a scanned image.");
                _findScanProgress.Visible = busy;
                _findScanProgress.Fraction = _vm.OcrProgress;
                _findScanStop.Visible = busy;
                _findScanMake.Visible = !busy;
                _findScanMake.Sensitive = _vm.MakeSearchableFromFindCommand.CanExecute(null);
            }
        }
        finally { _syncingFindControls = false; }
    }

    /// <summary>Shows the session's no-results notice once, when the view model signals it.
    /// The title/message come from the view model.</summary>
    private async void ShowFindNoResultsNotice()
    {
        var notice = _vm.FindNoResultsNotice;
        // Each notice is shown once, keyed by its Id, because this runs again on every signal from
        // the view model while the same notice is still pending.
        if (notice is null || notice.Id == _shownNoticeId) return;
        _shownNoticeId = notice.Id;
        // Offer Make Searchable only for a document without a text layer, while recognition
        // isn't already running and the command can run.
        bool offer = notice.NoTextLayer && !_vm.IsOcrRunning
                                        && _vm.MakeSearchableFromFindCommand.CanExecute(null);
        bool wantsOcr;
        try
        {
            wantsOcr = await GalvorixDialogs.ShowFindNoResultsAsync(
                Win(), notice.Title, notice.Message, offer).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failed dialog still dismisses the notice, and the failure is logged.
            DiagnosticLogBuffer.Shared.Warn("find",
                "no_results_notice_failed exception=" + ex.GetType().FullName, ex);
            wantsOcr = false;
        }
        // The notice is dismissed whatever the answer, including when the dialog fails, so it does
        // not come back. Recognition starts only after the dismissal.
        _vm.DismissFindNoResultsNotice();
        if (wantsOcr) _vm.MakeSearchableFromFindCommand.Execute(null);
    }

    /// <summary>Clicking a lit-up field or box puts its widget into the document: it flips, picks
    /// or opens a type-in box right there, with no switch away from the hand.</summary>
    private bool PageWidgetPress(int pageIndex, double x, double y, double w, double h)
    {
        // Pressing a form widget is handled only in the hand tool with the find bar closed, and
        // only with a positive page size, since x and y are divided by w and h to get fractions of
        // the page. Returning false lets the press fall through to the normal page handling.
        if (_vm.Tool != ViewerTool.None || _vm.IsFindOpen || w <= 0 || h <= 0) return false;
        var spot = _vm.PageWidgetAt(pageIndex, x / w, y / h);
        if (spot is null) return false;
        // Any selected overlay and any page text selection are cleared before the widget acts, so
        // that only the form edit is in play.
        _vm.SelectOverlay(null);
        _vm.ClearPageTextSelection();
        // A widget the view model refuses still counts as handled, so the press does not also
        // start a text selection or overlay pick underneath it.
        if (!_vm.CanUseWidget(spot)) return true;   // answered, nothing more
        switch (spot.Kind)
        {
            case FormFieldKind.CheckBox: _vm.ToggleCheckBox(spot); break;
            case FormFieldKind.Radio: _vm.ChooseRadio(spot); break;
            case FormFieldKind.Combo:
            case FormFieldKind.List: ShowOptionsMenu(pageIndex, spot); break;
            case FormFieldKind.Text: ShowFieldEditor(pageIndex, spot); break;
        }
        return true;
    }

    /// <summary>A child popover for one widget, parented to that page's drawing area and
    /// pointed at the widget's own rectangle, so it reads as an editor on the field.</summary>
    private Popover? WidgetPopover(int pageIndex, FormWidgetSpot spot)
    {
        var page = _continuousView.PageWidget(pageIndex);
        var (pageW, pageH) = PageSizeFor(pageIndex);
        // No popover is made while the page's drawing area is absent or has no size yet, and
        // callers then show nothing.
        if (page is null || pageW <= 0 || pageH <= 0) return null;
        var box = _vm.WidgetBox(spot);
        var pop = Popover.New();
        pop.SetParent(page);
        pop.SetHasArrow(false);
        // The widget box is in page fractions, so it is scaled by the page size in pixels. For
        // example, a box at 0.1 on a 600-wide page points at x = 60. Width and height are held to
        // at least 1 so a zero-size field still gives GTK a rectangle to point at.
        pop.SetPointingTo(new Gdk.Rectangle
        {
            X = (int)(box.X * pageW),
            Y = (int)(box.Y * pageH),
            Width = Math.Max(1, (int)(box.Width * pageW)),
            Height = Math.Max(1, (int)(box.Height * pageH)),
        });
        pop.SetPosition(PositionType.Bottom);
        // Unparent on a later turn of the loop, once the popover has finished closing.
        pop.OnClosed += (_, _) => UiDispatcher.Post(() => { try { pop.Unparent(); } catch { } });
        return pop;
    }

    /// <summary>A little menu of a choice field's options: the chosen one carries the mark.</summary>
    private void ShowOptionsMenu(int pageIndex, FormWidgetSpot spot)
    {
        var options = _vm.OptionsOf(spot.FieldName);
        // A choice field with no options opens no menu at all.
        if (options.Count == 0) return;                   // a combo with no options fills nothing
        var pop = WidgetPopover(pageIndex, spot);
        if (pop is null) return;
        string current = _vm.CurrentExport(spot.FieldName);
        var list = GtkUi.Box(Orientation.Vertical, 2);
        list.MarginStart = list.MarginEnd = list.MarginTop = list.MarginBottom = 6;
        foreach (var option in options)
        {
            // The click handler below captures this per-row copy.
            var o = option;
            // The chosen option is matched by export value, not by its label. Unchosen rows are
            // padded so their labels line up with the ✓ column.
            var row = Button.NewWithLabel((o.Export == current ? "✓ " : "    ") + o.Label);
            row.AddCssClass("flat");
            row.SetHalign(Align.Fill);
            if (row.GetChild() is Label l) l.Xalign = 0;  // left-aligned ✓-or-indent column
            // The popover is closed before the option is chosen.
            row.OnClicked += (_, _) => { pop.Popdown(); _vm.ChooseOption(spot, o.Export); };
            list.Append(row);
        }
        // A tall option list scrolls inside the popover rather than the popover growing with it.
        var scroller = ScrolledWindow.New();
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The list grows to its natural height up to 320 pixels and scrolls beyond that.
        scroller.SetMaxContentHeight(320);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(list);
        pop.SetChild(scroller);
        pop.Popup();
    }

    /// <summary>The type-in box: a text entry over the field's own rectangle, Return (or Done)
    /// setting the field's text and closing it.</summary>
    private void ShowFieldEditor(int pageIndex, FormWidgetSpot spot)
    {
        var pop = WidgetPopover(pageIndex, spot);
        if (pop is null) return;
        var row = GtkUi.Box(Orientation.Horizontal, 6);
        row.MarginStart = row.MarginEnd = row.MarginTop = row.MarginBottom = 8;
        var entry = Entry.New();
        // The field's own maximum length is applied, so the entry cannot take more characters than
        // the field allows.
        if (spot.MaxLength is { } max) entry.SetMaxLength(max);
        entry.SetText(_vm.CurrentText(spot.FieldName));
        // A password field hides what is typed.
        entry.Visibility = !spot.IsPassword;
        entry.WidthChars = 24;
        // Return and Done both commit the text. Closing the popover any other way drops the edit.
        entry.OnActivate += (_, _) => { _vm.SetTextValue(spot, entry.GetText()); pop.Popdown(); };
        row.Append(entry);
        var done = Button.NewWithLabel("Done");
        done.AddCssClass("cta-loud");
        done.OnClicked += (_, _) => { _vm.SetTextValue(spot, entry.GetText()); pop.Popdown(); };
        row.Append(done);
        pop.SetChild(row);
        // Focus once the popover is on screen.
        pop.OnMap += (_, _) => { if (spot.Kind == FormFieldKind.Text) _ = entry.GrabFocus(); };
        pop.Popup();
    }

    /// <summary>Maps the platform's modifier mask onto GALVORIX.Core's enum.</summary>
    internal static GuideModifiers GuideMods(Gdk.ModifierType state)
    {
        var m = GuideModifiers.None;
        if ((state & Gdk.ModifierType.ShiftMask) != 0) m |= GuideModifiers.Shift;
        if ((state & Gdk.ModifierType.ControlMask) != 0) m |= GuideModifiers.Control;
        if ((state & Gdk.ModifierType.AltMask) != 0) m |= GuideModifiers.Alt;
        if ((state & Gdk.ModifierType.SuperMask) != 0) m |= GuideModifiers.Super;
        return m;
    }
}
