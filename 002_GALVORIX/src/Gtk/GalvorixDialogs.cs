/*
 * Wraps GTK4 file choosers and small custom modal windows so the rest of the app can await a
 * user's choice as a Task. The file pickers await GtkFileDialog calls, turn any thrown dismissal
 * into null or an empty list, and read the chosen files from disk. The confirm and result dialogs
 * each build a window with NewModal, ModalBox, ButtonRow, ModalButton and WrapLabel, then complete
 * a TaskCompletionSource from a button click or from the window's close request. NewModal feeds
 * the one static OpenModals tracker, so every dialog it makes is recorded while shown and dropped
 * when hidden, and IsModalOpenOver reads that shared state.
 */
using GALVORIX.Services.Pdf;

namespace GALVORIX.Gtk;

/// <summary>
/// GTK4 file pickers (<c>GtkFileDialog</c>, async). Each returns <c>null</c> when the user
/// cancels, so callers just <c>is not null</c> it.
/// </summary>
internal static class GalvorixDialogs
{
    /// <summary>Pick a single PDF to open.</summary>
    public static async Task<string?> OpenPdfAsync(global::Gtk.Window parent)
    {
        // A fresh dialog is built on every call, so no picker state carries over between calls.
        var dialog = global::Gtk.FileDialog.New();
        dialog.SetTitle("Open a PDF");
        dialog.SetDefaultFilter(PdfFilter());
        try
        {
            var file = await dialog.OpenAsync(parent);
            // GIO gives no local path for some locations, so GetPath can be null and the caller
            // then sees the same null as a cancel.
            return file?.GetPath();
        }
        catch { return null; }     // user cancelled
    }

    /// <summary>Save panel for a PDF — write the result wherever they choose.</summary>
    public static async Task<string?> SavePdfAsync(global::Gtk.Window parent, string suggested)
    {
        var dialog = global::Gtk.FileDialog.New();
        dialog.SetTitle("Save PDF");
        // Both an empty and an all-blank suggestion such as "   " fall back to "document.pdf".
        dialog.SetInitialName(string.IsNullOrWhiteSpace(suggested) ? "document.pdf" : suggested);
        dialog.SetDefaultFilter(PdfFilter());
        try
        {
            var file = await dialog.SaveAsync(parent);
            return file?.GetPath();
        }
        catch { return null; }     // user cancelled
    }

    /// <summary>Pick one or more PDFs whose pages get appended to this document.</summary>
    public static async Task<System.Collections.Generic.IReadOnlyList<byte[]>> PickPdfsAsync(global::Gtk.Window parent)
        => (await PickNamedPdfsAsync(parent).ConfigureAwait(true)).Select(p => p.Bytes).ToList();

    /// <summary>Pick one or more PDFs along with their file names.</summary>
    public static async Task<IReadOnlyList<(string Name, byte[] Bytes)>> PickNamedPdfsAsync(global::Gtk.Window parent)
    {
        // The same list is returned on cancel, on a null model and after the loop, so callers
        // always get a list and never null.
        var results = new System.Collections.Generic.List<(string, byte[])>();
        var dialog = global::Gtk.FileDialog.New();
        dialog.SetTitle("Choose PDFs to append to this document");
        // Only a failure here is swallowed; the dialog then keeps its default accept label and the
        // picker still opens.
        try { dialog.SetAcceptLabel("Merge"); } catch { /* older platform: keep "Open" */ }
        dialog.SetDefaultFilter(PdfFilter());

        Gio.ListModel model;
        try { model = await dialog.OpenMultipleAsync(parent); }
        catch { return results; }   // user cancelled

        // A null model is handled like a cancel: an empty list.
        if (model is null) return results;

        // GetNItems returns a uint, so the index is a uint too; with zero items the loop body
        // never runs.
        var count = model.GetNItems();
        for (uint i = 0; i < count; i++)
        {
            // Items that are not Gio.File are the only entries dropped, so every picked file
            // yields exactly one result.
            if (model.GetObject(i) is not Gio.File file) continue;
            // A file with no basename gets a 1-based placeholder: the third item, i = 2, is named
            // "PDF 3".
            var name = file.GetBasename() ?? $"PDF {i + 1}";
            try
            {
                var path = file.GetPath();
                // A missing path or file still adds an entry with an empty byte array, so the name
                // can be reported; PickPdfsAsync keeps these empty arrays in its byte list as
                // well.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                { results.Add((name, Array.Empty<byte>())); continue; }
                // Files are read one at a time, each awaited before the next, so results keep the
                // dialog's order and whole files are held in memory.
                results.Add((name, await File.ReadAllBytesAsync(path)));
            }
            catch { results.Add((name, Array.Empty<byte>())); }
        }
        return results;
    }

    /// <summary>Pick one or more images to become pages (in selection order).</summary>
    public static async Task<IReadOnlyList<ImagesToPdfService.ImageInput>> PickImagesAsync(global::Gtk.Window parent)
    {
        // Unlike the PDF picker, this list holds only images that were read successfully; failed
        // files leave no entry.
        var inputs = new System.Collections.Generic.List<ImagesToPdfService.ImageInput>();
        var dialog = global::Gtk.FileDialog.New();
        dialog.SetTitle("Import Images");
        dialog.SetDefaultFilter(ImageFilter());

        Gio.ListModel model;
        try { model = await dialog.OpenMultipleAsync(parent); }
        catch { return inputs; }   // user cancelled

        if (model is null) return inputs;

        var count = model.GetNItems();
        for (uint i = 0; i < count; i++)
        {
            var obj = model.GetObject(i);
            if (obj is not Gio.File file) continue;
            try
            {
                var path = file.GetPath();
                // A missing path or file is skipped here rather than kept as an empty entry.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                var bytes = await File.ReadAllBytesAsync(path);
                // The GIO basename is preferred; the file name taken from the path is the
                // fallback.
                var name = file.GetBasename() ?? Path.GetFileName(path);
                // A zero-length file is dropped, so ImageInput never gets empty bytes from here.
                if (bytes.Length > 0) inputs.Add(new ImagesToPdfService.ImageInput(bytes, name));
            }
            catch { /* skip unreadable file */ }
        }
        return inputs;
    }

    /// <summary>Pick images to place on the current page (a "picture"); returns their file paths.</summary>
    public static async Task<IReadOnlyList<string>> PickPicturesAsync(global::Gtk.Window parent)
    {
        // Only paths are collected and nothing is read, so the caller opens the files later.
        var paths = new System.Collections.Generic.List<string>();
        var dialog = global::Gtk.FileDialog.New();
        dialog.SetTitle("Choose an image to place on the page");
        dialog.SetAcceptLabel("Insert");
        dialog.SetDefaultFilter(ImageFilter());

        Gio.ListModel model;
        try { model = await dialog.OpenMultipleAsync(parent); }
        catch { return paths; }   // user cancelled

        if (model is null) return paths;
        var count = model.GetNItems();
        for (uint i = 0; i < count; i++)
        {
            if (model.GetObject(i) is not Gio.File file) continue;
            try
            {
                var path = file.GetPath();
                // Existence is checked only at pick time; a file may change or vanish before the
                // caller uses the path.
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) paths.Add(path);
            }
            catch { /* skip */ }
        }
        return paths;
    }

    /// <summary>
    /// Ask whether to overwrite a document that already carries a digital signature. Saving the
    /// changes creates a new version on which the original signature can no longer be verified.
    /// Returns Cancel / Continue / SaveACopy; a window close counts as Cancel.
    /// </summary>
    public static Task<GALVORIX.ViewModels.SignedSaveChoice> ConfirmOverwriteSignatureAsync(global::Gtk.Window parent)
    {
        // The Task returned below finishes only when a button or the window's close request sets
        // this source.
        var tcs = new TaskCompletionSource<GALVORIX.ViewModels.SignedSaveChoice>();
        var dialog = NewModal(parent, "Document is signed");

        var box = ModalBox();
        var body = WrapLabel("This PDF already has a digital signature. Saving your changes will create a new version, and the original signature can no longer be verified on it. Continue?");
        box.Append(body);

        var row = ButtonRow();
        // Buttons go left to right as Cancel, Continue, Save a copy; only the last is styled as
        // primary.
        row.Append(ModalButton("Cancel", primary: false, () => Finish(GALVORIX.ViewModels.SignedSaveChoice.Cancel)));
        row.Append(ModalButton("Continue", primary: false, () => Finish(GALVORIX.ViewModels.SignedSaveChoice.Continue)));
        row.Append(ModalButton("Save a copy", primary: true, () => Finish(GALVORIX.ViewModels.SignedSaveChoice.SaveACopy)));
        box.Append(row);

        dialog.SetChild(box);
        // Returning false lets GTK go on closing the window; closing from the title bar thus
        // resolves to Cancel.
        dialog.OnCloseRequest += (_, _) => { tcs.TrySetResult(GALVORIX.ViewModels.SignedSaveChoice.Cancel); return false; };
        dialog.Present();
        return tcs.Task;

        // TrySetResult is used because Close raises the close request too, whose handler then
        // tries to set Cancel; with TrySetResult that second call is ignored and the clicked
        // choice stands.
        void Finish(GALVORIX.ViewModels.SignedSaveChoice c) { tcs.TrySetResult(c); dialog.Close(); }
    }

    /// <summary>Ask whether to recover or discard an offered autosave draft. A window close counts
    /// as OpenOriginal. Returns Recover / OpenOriginal / Discard so the caller can recover, drop, or defer.</summary>
    public static Task<GALVORIX.ViewModels.PdfViewerViewModel.DraftRecoveryChoice> ConfirmRecoverDraftAsync(global::Gtk.Window parent, string displayName)
    {
        var tcs = new TaskCompletionSource<GALVORIX.ViewModels.PdfViewerViewModel.DraftRecoveryChoice>();
        // The same text serves as the window title and, below, as the in-box heading.
        var dialog = NewModal(parent, "Recover unsaved changes?");

        var box = ModalBox();
        var title = new global::Gtk.Label { Halign = global::Gtk.Align.Start };
        title.AddCssClass("h2");
        title.SetText("Recover unsaved changes?");
        box.Append(title);
        box.Append(WrapLabel($"GALVORIX found edits to “{displayName}” that weren’t saved. Recover them, or discard and open the original."));

        var row = ButtonRow();
        row.Append(ModalButton("Discard", primary: false, () => Finish(GALVORIX.ViewModels.PdfViewerViewModel.DraftRecoveryChoice.Discard)));
        row.Append(ModalButton("Open Original", primary: false, () => Finish(GALVORIX.ViewModels.PdfViewerViewModel.DraftRecoveryChoice.OpenOriginal)));
        row.Append(ModalButton("Recover", primary: true, () => Finish(GALVORIX.ViewModels.PdfViewerViewModel.DraftRecoveryChoice.Recover)));
        box.Append(row);

        dialog.SetChild(box);
        // Closing the window counts as OpenOriginal, not Discard, so a dismissed prompt drops
        // nothing.
        dialog.OnCloseRequest += (_, _) => { tcs.TrySetResult(GALVORIX.ViewModels.PdfViewerViewModel.DraftRecoveryChoice.OpenOriginal); return false; };
        dialog.Present();
        return tcs.Task;

        // Sets the result before closing, so the close handler's OpenOriginal does not replace the
        // clicked choice.
        void Finish(GALVORIX.ViewModels.PdfViewerViewModel.DraftRecoveryChoice c) { tcs.TrySetResult(c); dialog.Close(); }
    }

    /// <summary>
    /// Ask whether to close an unsaved document before leaving it: Save / Don't Save / Cancel.
    /// A window close counts as Cancel.
    /// </summary>
    public static Task<GALVORIX.ViewModels.CloseUnsavedChoice> ConfirmCloseUnsavedAsync(global::Gtk.Window parent)
    {
        var tcs = new TaskCompletionSource<GALVORIX.ViewModels.CloseUnsavedChoice>();
        var dialog = NewModal(parent, "Unsaved changes");

        var box = ModalBox();
        var title = new global::Gtk.Label { Halign = global::Gtk.Align.Start };
        title.AddCssClass("h2");
        title.SetText("Save your changes?");
        box.Append(title);
        // The body text promises a recovery copy after Don't Save; this method only returns the
        // choice.
        box.Append(WrapLabel("This document has changes that aren't saved yet. If you close without saving, GALVORIX keeps a recovery copy you can restore next time."));

        var row = ButtonRow();
        row.Append(ModalButton("Cancel", primary: false, () => Finish(GALVORIX.ViewModels.CloseUnsavedChoice.Cancel)));
        row.Append(ModalButton("Don't Save", primary: false, () => Finish(GALVORIX.ViewModels.CloseUnsavedChoice.DontSave)));
        row.Append(ModalButton("Save", primary: true, () => Finish(GALVORIX.ViewModels.CloseUnsavedChoice.Save)));
        box.Append(row);

        dialog.SetChild(box);
        // A window close counts as Cancel, the same as the Cancel button.
        dialog.OnCloseRequest += (_, _) => { tcs.TrySetResult(GALVORIX.ViewModels.CloseUnsavedChoice.Cancel); return false; };
        dialog.Present();
        return tcs.Task;

        void Finish(GALVORIX.ViewModels.CloseUnsavedChoice c) { tcs.TrySetResult(c); dialog.Close(); }
    }

    /// <summary>Quit dialog: Save / Don't Save / Cancel for unsaved changes.</summary>
    public static Task<GALVORIX.ViewModels.CloseUnsavedChoice> ConfirmQuitUnsavedAsync(global::Gtk.Window parent)
    {
        // Builds the same three-button layout and choice type as ConfirmCloseUnsavedAsync; only
        // the title and body text differ.
        var tcs = new TaskCompletionSource<GALVORIX.ViewModels.CloseUnsavedChoice>();
        var dialog = NewModal(parent, "Unsaved changes");

        var box = ModalBox();
        var title = new global::Gtk.Label { Halign = global::Gtk.Align.Start };
        title.AddCssClass("h2");
        title.SetText("Save changes before quitting?");
        box.Append(title);
        box.Append(WrapLabel("You have unsaved changes. Save them, or quit without saving (your edits stay recoverable)."));

        var row = ButtonRow();
        row.Append(ModalButton("Cancel", primary: false, () => Finish(GALVORIX.ViewModels.CloseUnsavedChoice.Cancel)));
        row.Append(ModalButton("Don't Save", primary: false, () => Finish(GALVORIX.ViewModels.CloseUnsavedChoice.DontSave)));
        row.Append(ModalButton("Save", primary: true, () => Finish(GALVORIX.ViewModels.CloseUnsavedChoice.Save)));
        box.Append(row);

        dialog.SetChild(box);
        // Closing the quit prompt counts as Cancel, so quitting needs an explicit Save or Don't
        // Save.
        dialog.OnCloseRequest += (_, _) => { tcs.TrySetResult(GALVORIX.ViewModels.CloseUnsavedChoice.Cancel); return false; };
        dialog.Present();
        return tcs.Task;

        void Finish(GALVORIX.ViewModels.CloseUnsavedChoice c) { tcs.TrySetResult(c); dialog.Close(); }
    }

    /// <summary>
    /// Show a "no results" message for Find/Search. When <paramref name="offerMakeSearchable"/>
    /// is true a "Make Searchable" button is offered as well.
    /// Returns true when the user chose "Make Searchable".
    /// </summary>
    public static Task<bool> ShowFindNoResultsAsync(global::Gtk.Window parent, string title, string message, bool offerMakeSearchable)
    {
        // Resolves to false in every path except the Make Searchable button.
        var tcs = new TaskCompletionSource<bool>();
        var dialog = NewModal(parent, "No results");

        var box = ModalBox();
        var heading = new global::Gtk.Label
        {
            Halign = global::Gtk.Align.Start,
            Wrap = true, MaxWidthChars = 48, Xalign = 0
        };
        heading.AddCssClass("h2");
        heading.SetText(title);
        box.Append(heading);
        box.Append(WrapLabel(message));

        var row = ButtonRow();
        // OK is primary only when it is the sole button; with Make Searchable offered, that button
        // takes the primary style instead.
        row.Append(ModalButton("OK", primary: !offerMakeSearchable,
            () => Finish(false)));
        if (offerMakeSearchable)
            row.Append(ModalButton("Make Searchable", primary: true,
                () => Finish(true)));
        box.Append(row);

        // Escape is handled by a key controller on the window and resolves like OK.
        var keys = global::Gtk.EventControllerKey.New();
        keys.OnKeyPressed += (_, args) =>
        {
            // Any other key returns false so it keeps propagating to the focused widget.
            if (args.Keyval != Gdk.Constants.KEY_Escape) return false;
            Finish(false);
            // Returning true marks Escape as handled after Finish has set false and closed the
            // window.
            return true;
        };
        dialog.AddController(keys);

        dialog.SetChild(box);
        dialog.OnCloseRequest += (_, _) => { tcs.TrySetResult(false); return false; };
        dialog.Present();
        return tcs.Task;

        void Finish(bool make) { tcs.TrySetResult(make); dialog.Close(); }
    }

    /// <summary>Result panel for Make Searchable. Returns true when the user chose to search the document.</summary>
    public static Task<bool> ShowMakeSearchableResultAsync(
        global::Gtk.Window parent,
        GALVORIX.ViewModels.PdfViewerViewModel.MakeSearchableOutcome outcome,
        int recognizedPages)
    {
        var tcs = new TaskCompletionSource<bool>();
        // Only NowSearchable and AlreadySearchable count as success; every other outcome gets a
        // single OK button.
        bool success = outcome is
            GALVORIX.ViewModels.PdfViewerViewModel.MakeSearchableOutcome.NowSearchable
            or GALVORIX.ViewModels.PdfViewerViewModel.MakeSearchableOutcome.AlreadySearchable;

        string title;
        string message;
        switch (outcome)
        {
            case GALVORIX.ViewModels.PdfViewerViewModel.MakeSearchableOutcome.NowSearchable:
                title = "Document is now searchable";
                // Singular wording is used only for exactly 1; for 3 the text reads "Recognized
                // text on 3 pages."; 0 would read "0 pages".
                message = recognizedPages == 1
                    ? "Recognized text on 1 page. You can search this document now — save to keep the recognized text."
                    : $"Recognized text on {recognizedPages} pages. You can search this document now — save to keep the recognized text.";
                break;
            case GALVORIX.ViewModels.PdfViewerViewModel.MakeSearchableOutcome.AlreadySearchable:
                title = "This document is already searchable";
                message = "This PDF already has selectable text, so there was nothing to recognize. You can search it right now.";
                break;
            case GALVORIX.ViewModels.PdfViewerViewModel.MakeSearchableOutcome.Unavailable:
                title = "Text recognition isn't available";
                message = "GALVORIX couldn't start text recognition on this device, so scanned pages can't be made searchable right now. Please make sure you're on the latest version of GALVORIX and try again.";
                break;
            case GALVORIX.ViewModels.PdfViewerViewModel.MakeSearchableOutcome.Restricted:
                title = "This document can't be changed";
                message = "This PDF doesn't allow changes, so a searchable text layer can't be added to it.";
                break;
            // Any outcome not named above, including values added to the enum later, gets this
            // generic failure text.
            default:
                title = "Couldn't make it searchable";
                message = "GALVORIX couldn't recognize text on this document. If it's a scan, try a clearer copy and make sure the pages aren't blank.";
                break;
        }

        // The outcome title is used for both the window title and the heading.
        var dialog = NewModal(parent, title);
        var box = ModalBox();
        var heading = new global::Gtk.Label { Halign = global::Gtk.Align.Start };
        heading.AddCssClass("h2");
        heading.SetText(title);
        box.Append(heading);
        box.Append(WrapLabel(message));

        var row = ButtonRow();
        // On success, Done returns false and Search document returns true, letting the caller
        // start a search.
        if (success)
        {
            row.Append(ModalButton("Done", primary: false, () => Finish(false)));
            row.Append(ModalButton("Search document", primary: true, () => Finish(true)));
        }
        else
        {
            row.Append(ModalButton("OK", primary: true, () => Finish(false)));
        }
        box.Append(row);

        dialog.SetChild(box);
        // Closing the window returns false, the same as Done or OK.
        dialog.OnCloseRequest += (_, _) => { tcs.TrySetResult(false); return false; };
        dialog.Present();
        return tcs.Task;

        void Finish(bool search) { tcs.TrySetResult(search); dialog.Close(); }
    }

    // ---- shared modal plumbing ----

    // Tracks which of this app's dialogs are open and over which window.
    private static readonly ModalStack<global::Gtk.Window> OpenModals =
        new(window => window.GetVisible());

    /// <summary>True if one of this app's dialogs is currently open over <paramref name="window"/>.</summary>
    public static bool IsModalOpenOver(global::Gtk.Window window) => OpenModals.AnyOpenOver(window);

    /// <summary>A plain GTK modal window styled with the app's root class.</summary>
    public static global::Gtk.Window NewModal(global::Gtk.Window parent, string title)
    {
        var dialog = global::Gtk.Window.New();
        dialog.Title = title;
        // Each window made here is modal; the parent is what gets recorded in OpenModals, while
        // the transient owner comes from OwnerFor.
        dialog.SetModal(true);
        // Keep the dialog above the window that owns it.
        if (OpenModals.OwnerFor(parent) is { } owner)
            dialog.SetTransientFor(owner);
        // The root CSS class lets the app stylesheet reach content inside this separate top-level
        // window.
        dialog.AddCssClass("galvorix-root");
        // Bookkeeping for the open-modal tracking.
        dialog.OnShow += (_, _) => OpenModals.Opened(dialog, parent);
        // Paired with the show handler above: hiding the window removes it from OpenModals, so
        // IsModalOpenOver tracks visibility rather than object lifetime.
        dialog.OnHide += (_, _) => OpenModals.Closed(dialog);
        return dialog;
    }

    /// <summary>The standard box inset inside a modal.</summary>
    public static global::Gtk.Box ModalBox()
    {
        // The shared helper builds the vertical box; the 22 margins below then inset the content
        // evenly on all four sides.
        var box = BravelyAccountGtk.GtkUi.Box(global::Gtk.Orientation.Vertical, 14);
        box.MarginStart = 22; box.MarginEnd = 22; box.MarginTop = 22; box.MarginBottom = 22;
        return box;
    }

    /// <summary>
    /// Builds the bottom button strip used by every dialog in this file.
    /// </summary>
    public static global::Gtk.Box ButtonRow()
    {
        var row = BravelyAccountGtk.GtkUi.Box(global::Gtk.Orientation.Horizontal, 8);
        // End alignment pushes the buttons right, so the last one appended, the primary, sits at
        // the far right.
        row.Halign = global::Gtk.Align.End; row.MarginTop = 8;
        return row;
    }

    /// <summary>
    /// Styles and wires one dialog button; callers pass their local Finish as the click action.
    /// </summary>
    public static global::Gtk.Button ModalButton(string label, bool primary, Action onClick)
    {
        var button = global::Gtk.Button.NewWithLabel(label);
        // Primary buttons get the "cta-loud" class; all others get "flat".
        button.AddCssClass(primary ? "cta-loud" : "flat");
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Builds the muted body text used under each dialog heading.
    /// </summary>
    public static global::Gtk.Label WrapLabel(string text)
    {
        // Wrapping with a 48-character max width and start alignment keeps long messages in a
        // narrow, left-aligned column.
        var label = new global::Gtk.Label
        {
            Halign = global::Gtk.Align.Start,
            Wrap = true, MaxWidthChars = 48, Xalign = 0f
        };
        label.AddCssClass("muted");
        label.SetText(text);
        return label;
    }

    private static global::Gtk.FileFilter PdfFilter()
    {
        // A new filter object is built on each call rather than shared between dialogs.
        var f = global::Gtk.FileFilter.New();
        f.SetName("PDF document");
        f.AddPattern("*.pdf");
        // Matches by both the ".pdf" pattern and the PDF MIME type, so a file can pass on either.
        f.AddMimeType("application/pdf");
        return f;
    }

    private static global::Gtk.FileFilter ImageFilter()
    {
        // The image filter matches only by file-name pattern and adds no MIME types, unlike the
        // PDF filter.
        var f = global::Gtk.FileFilter.New();
        f.SetName("Images");
        foreach (var p in new[] { "*.jpg", "*.jpeg", "*.png", "*.heic", "*.heif", "*.webp", "*.bmp", "*.gif", "*.tiff" })
            f.AddPattern(p);
        return f;
    }
}
