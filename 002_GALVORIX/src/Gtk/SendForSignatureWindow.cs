/*
 * Builds a modal dialog that creates a signature request, then tracks it live from a
 * SendForSignatureViewModel until it is signed, cancelled or fails. ShowAsync creates every widget
 * up front and afterwards only toggles visibility, text and sensitivity. The local flag started
 * splits the dialog into two phases. Before it is set, RefreshSetup drives a mode picker and an
 * optional email field. After Activate sets it and calls vm.StartAsync, RefreshState copies
 * view-model properties onto the widgets on each PropertyChanged, posted to the UI thread. Closing
 * unsubscribes both handlers, disposes the view model and completes the returned task;
 * DecodeTexture turns QR bytes into a texture, or null.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gdk;
using GLib;
using Gtk;
using Button = Gtk.Button;
using Box = Gtk.Box;
using Entry = Gtk.Entry;
using GtkLabel = Gtk.Label;

namespace GALVORIX.Gtk;

/// <summary>
/// Send for signature as a modal Gtk.Window. Live states arrive from the view
/// model and are marshalled onto the UI thread through
/// BravelyAccountGtk.UiDispatcher; closing the window disposes the view model.
/// </summary>
internal static class SendForSignatureWindow
{
    /// <summary>
    /// The returned task does not complete when the dialog appears. It completes only after the
    /// window closes and the view model's DisposeAsync has finished.
    /// </summary>
    public static Task ShowAsync(global::Gtk.Window parent, SendForSignatureViewModel vm)
    {
        // Completed only from the close-request handler. Its bool result is always true and
        // carries no outcome.
        var tcs = new TaskCompletionSource<bool>();

        var dialog = GalvorixDialogs.NewModal(parent, "Send for signature");
        dialog.SetDefaultSize(480, 560);

        var body = GalvorixDialogs.ModalBox();
        var heading = new GtkLabel { Halign = Align.Start };
        heading.AddCssClass("h2");
        heading.SetText("Send for signature");
        body.Append(heading);

        var status = new GtkLabel { Halign = Align.Start, Wrap = true, MaxWidthChars = 52, Xalign = 0 };
        status.AddCssClass("muted");
        // Initial text only. Before Create the label is hidden, and after it RefreshState rewrites
        // the text from vm.StatusText on each refresh.
        status.SetText(vm.StatusText);
        body.Append(status);

        var error = new GtkLabel
        {
            Halign = Align.Start, Wrap = true, MaxWidthChars = 52, Xalign = 0, Visible = false,
        };
        error.AddCssClass("error-text");
        body.Append(error);

        // Only the state panel scrolls; heading, status, error and the
        // buttons stay pinned.
        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        var content = GtkUi.Box(Orientation.Vertical, 16);
        content.MarginTop = 10;
        scroller.SetChild(content);
        body.Append(scroller);

        // Shown only before the request is sent: how the signer gets the link.
        // Email requires a specific address (validated by the VM), so the
        // address field sits here and the request is created on Create, not
        // on mode switch.
        var setupBox = GtkUi.Box(Orientation.Vertical, 12);
        var setupTitle = new GtkLabel { Halign = Align.Start, Xalign = 0 };
        setupTitle.SetMarkup("<b>How should the signer get this?</b>");
        setupBox.Append(setupTitle);

        var qrChoice = ToggleButton.NewWithLabel("Show a QR code");
        var emailChoice = ToggleButton.NewWithLabel("Email a link");
        // Grouping makes the two toggles mutually exclusive. QR starts active, so RefreshSetup
        // first shows qrInfo and hides the email box.
        emailChoice.SetGroup(qrChoice);
        qrChoice.Active = true;
        var modeRow = GtkUi.Box(Orientation.Horizontal, 0);
        modeRow.AddCssClass("linked");
        modeRow.Halign = Align.Start;
        modeRow.Append(qrChoice);
        modeRow.Append(emailChoice);
        setupBox.Append(modeRow);

        var qrInfo = GalvorixDialogs.WrapLabel(
            "Anyone can scan with their phone camera, sign with a finger, and the signature lands here live. No app, no account.");
        setupBox.Append(qrInfo);

        var setupEmailBox = GtkUi.Box(Orientation.Vertical, 8);
        var setupEmailLabel = GtkUi.LeadLabel("Signer's email", true);
        setupEmailLabel.AddCssClass("muted");
        setupEmailBox.Append(setupEmailLabel);
        var setupEmail = new Entry { Hexpand = true, PlaceholderText = "name@example.com" };
        setupEmailBox.Append(setupEmail);
        setupEmailBox.Append(GalvorixDialogs.WrapLabel(
            "We email a secure link. You'll see live status here as they open and sign."));
        setupEmailBox.Visible = false;
        setupBox.Append(setupEmailBox);
        content.Append(setupBox);

        // The active element: phone camera scans this while we wait. In email
        // mode the QR is hidden.
        var shareBox = GtkUi.Box(Orientation.Vertical, 14);
        var qrImage = new Image { Halign = Align.Center };
        qrImage.SetPixelSize(220);
        shareBox.Append(qrImage);
        var qrHint = new GtkLabel { Halign = Align.Center, Wrap = true, MaxWidthChars = 46, Justify = Justification.Center };
        qrHint.AddCssClass("muted");
        qrHint.SetText("Scan with a phone camera to sign. No app, no account.");
        shareBox.Append(qrHint);
        // QR unavailable: point the signer at the secure link below instead.
        var qrFallback = GtkUi.Box(Orientation.Vertical, 6);
        qrFallback.AddCssClass("card");
        qrFallback.Halign = Align.Center;
        qrFallback.WidthRequest = 220;
        qrFallback.HeightRequest = 120;
        qrFallback.Visible = false;
        var fallbackLabel = new GtkLabel
        {
            Halign = Align.Center, Valign = Align.Center, Wrap = true, MaxWidthChars = 30,
            Justify = Justification.Center, Vexpand = true,
        };
        fallbackLabel.AddCssClass("muted");
        fallbackLabel.SetText(
            "The scan code isn't available right now. Share the secure link below instead — it opens the same signing page.");
        qrFallback.Append(fallbackLabel);
        shareBox.Append(qrFallback);

        var linkLabel = GtkUi.LeadLabel("Or share this secure link", true);
        linkLabel.AddCssClass("muted");
        shareBox.Append(linkLabel);
        var linkRow = GtkUi.Box(Orientation.Horizontal, 8);
        var linkEntry = new Entry { Hexpand = true };
        linkEntry.SetEditable(false);
        // Seeded from the view model and rewritten by each RefreshState, so the entry follows
        // SignUrl once the request exists.
        linkEntry.SetText(vm.SignUrl ?? string.Empty);
        linkRow.Append(linkEntry);
        var copyButton = GalvorixDialogs.ModalButton("Copy link", false, () => vm.CopyLinkCommand.Execute(null));
        linkRow.Append(copyButton);
        shareBox.Append(linkRow);

        var emailLabel = GtkUi.LeadLabel("Or email it to them", true);
        emailLabel.AddCssClass("muted");
        shareBox.Append(emailLabel);
        var emailRow = GtkUi.Box(Orientation.Horizontal, 8);
        var emailEntry = new Entry { Hexpand = true, PlaceholderText = "name@example.com" };
        emailEntry.SetText(vm.RecipientEmail);
        // Keep the VM field in sync so Send email uses what's typed.
        emailEntry.OnNotify += (_, args) =>
        {
            // OnNotify fires for every property change on the entry (cursor, focus and so on).
            // Only "text" changes are pushed into the view model.
            if (args.Pspec.GetName() == "text")
            {
                vm.RecipientEmail = emailEntry.GetText();
            }
        };
        // Pressing Enter in the field runs the same SendEmailCommand as the button.
        emailEntry.OnActivate += (_, _) => vm.SendEmailCommand.Execute(null);
        emailRow.Append(emailEntry);
        var emailButton = GalvorixDialogs.ModalButton("Send email", false, () => vm.SendEmailCommand.Execute(null));
        emailRow.Append(emailButton);
        shareBox.Append(emailRow);

        var emailNote = new GtkLabel
        {
            Halign = Align.Start, Wrap = true, MaxWidthChars = 52, Xalign = 0, Visible = false,
        };
        emailNote.AddCssClass("muted");
        shareBox.Append(emailNote);

        var mirrorPad = new SkiaCanvas { Hexpand = true, Vexpand = false, HeightRequest = 110 };
        // The draw callback reads vm.LiveStroke at render time. OnPropertyChanged queues a render
        // when LiveStroke changes, so the pad always shows the latest strokes.
        mirrorPad.RenderFrame = (canvas, w, h) => StrokeMirrorDrawing.Draw(canvas, w, h, vm.LiveStroke);
        var mirrorHint = new GtkLabel { Halign = Align.Center, Valign = Align.Center };
        mirrorHint.AddCssClass("sig-mirror-hint");
        mirrorHint.SetText("The signer's strokes appear here live");
        var mirror = Overlay.New();
        mirror.SetChild(mirrorPad);
        mirror.AddOverlay(mirrorHint);
        mirror.AddCssClass("sig-paper");
        // Stays hidden until RefreshState shows it according to vm.ShowStrokeMirror.
        mirror.Visible = false;
        shareBox.Append(mirror);
        content.Append(shareBox);

        var signedBox = GtkUi.Box(Orientation.Vertical, 14);
        signedBox.Halign = Align.Center;
        signedBox.Valign = Align.Center;
        var signedTitle = new GtkLabel { Halign = Align.Center };
        signedTitle.AddCssClass("h2");
        signedTitle.SetText("Signed");
        signedBox.Append(signedTitle);

        var signedBy = new GtkLabel { Halign = Align.Center, Visible = false };
        signedBy.AddCssClass("muted");
        signedBox.Append(signedBy);

        var verified = new GtkLabel { Halign = Align.Center, Visible = false };
        verified.AddCssClass("verified-pill");
        verified.SetText("Verified — tamper-evident");
        signedBox.Append(verified);

        var signedDetail = new GtkLabel { Halign = Align.Center, Wrap = true, MaxWidthChars = 46, Justify = Justification.Center };
        signedDetail.AddCssClass("muted");
        signedDetail.SetText("The completed document includes a Certificate of Completion and a full audit trail.");
        signedBox.Append(signedDetail);

        // If the download failed, "Try again" and "View in History" take the
        // place of the save button.
        var saveButton = GalvorixDialogs.ModalButton(
            "Save signed PDF", primary: true, onClick: () => vm.SaveSignedCommand.Execute(null));
        saveButton.Halign = Align.Center;
        signedBox.Append(saveButton);
        var retryButton = GalvorixDialogs.ModalButton(
            "Try again", primary: true, onClick: () => vm.RetryDownloadCommand.Execute(null));
        retryButton.Halign = Align.Center;
        retryButton.Visible = false;
        signedBox.Append(retryButton);
        var historyButton = GalvorixDialogs.ModalButton(
            "View in History", primary: false, onClick: vm.RequestViewHistory);
        historyButton.Halign = Align.Center;
        historyButton.Visible = false;
        signedBox.Append(historyButton);
        content.Append(signedBox);

        var terminalBox = GtkUi.Box(Orientation.Vertical, 8);
        terminalBox.Halign = Align.Center;
        terminalBox.Valign = Align.Center;
        var terminalLabel = new GtkLabel { Halign = Align.Center, Wrap = true, MaxWidthChars = 46, Justify = Justification.Center };
        terminalLabel.AddCssClass("muted");
        terminalLabel.SetText(vm.StatusText);
        terminalBox.Append(terminalLabel);
        content.Append(terminalBox);

        var buttonRow = GalvorixDialogs.ButtonRow();
        // Set once by Activate and never cleared. A window can therefore create only one request,
        // and every later RefreshState takes the live branch.
        var started = false;
        // Declared before assignment so the local functions below can capture them. The
        // null-forgiving uses inside those functions are sound only because every assignment below
        // runs before any of them is called.
        Button? setupCancel = null;
        Button? createButton = null;
        Button? cancelButton = null;
        Button? closeButton = null;
        // The setup-phase Cancel closes the window directly. That close still goes through
        // OnCloseRequest, so the view model is disposed.
        setupCancel = GalvorixDialogs.ModalButton("Cancel", false, () => dialog.Close());
        buttonRow.Append(setupCancel);
        // Activate is a local function declared further down. C# allows it to be passed here
        // before its declaration.
        createButton = GalvorixDialogs.ModalButton("Create link", true, Activate);
        buttonRow.Append(createButton);
        cancelButton = GalvorixDialogs.ModalButton("Cancel request", false, () => vm.CancelSessionCommand.Execute(null));
        buttonRow.Append(cancelButton);
        // After the request starts, Close goes through the view model's CloseCommand instead of
        // closing the window itself.
        closeButton = GalvorixDialogs.ModalButton("Close", false, () => vm.CloseCommand.Execute(null));
        buttonRow.Append(closeButton);
        body.Append(buttonRow);

        // In QR mode Create is always enabled. In email mode it is enabled only when IsValidEmail
        // accepts the typed text, so switching to email with an empty field disables Create until
        // a valid address is entered.
        void RefreshSetup()
        {
            bool email = emailChoice.Active;
            qrInfo.Visible = !email;
            setupEmailBox.Visible = email;
            createButton!.Sensitive = !email ||
                SendForSignatureViewModel.IsValidEmail(setupEmail.GetText());
        }
        qrChoice.OnToggled += (_, _) => RefreshSetup();
        emailChoice.OnToggled += (_, _) =>
        {
            RefreshSetup();
            if (emailChoice.Active)
            {
                // Moves focus to the address field only when email mode is switched on, not when
                // it is switched off.
                setupEmail.GrabFocus();
            }
        };
        setupEmail.OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() == "text")
            {
                RefreshSetup();
            }
        };
        setupEmail.OnActivate += (_, _) =>
        {
            // Enter in the setup field follows the same rule as the Create button. While the
            // address is invalid, pressing Enter does nothing.
            if (createButton!.Sensitive)
            {
                Activate();
            }
        };

        // The started guard keeps a double trigger, such as Enter followed by a click, from
        // calling StartAsync twice. The typed address is passed even in QR mode.
        void Activate()
        {
            if (started)
            {
                return;
            }
            started = true;
            string mode = emailChoice.Active ? "email" : "qr";
            string email = setupEmail.GetText();
            // Refreshing before StartAsync switches the window to the live layout at once. The
            // returned task is discarded, so all later progress reaches the UI only through
            // PropertyChanged.
            RefreshState();
            _ = vm.StartAsync(mode, email);
        }

        void RefreshState()
        {
            // Before Create only the setup panel and its two buttons show. After Create, Close
            // replaces both buttons and the status line appears.
            setupBox.Visible = !started;
            setupCancel!.Visible = !started;
            createButton!.Visible = !started;
            closeButton!.Visible = started;
            status.Visible = started;
            if (!started)
            {
                shareBox.Visible = false;
                signedBox.Visible = false;
                terminalBox.Visible = false;
                error.Visible = false;
                cancelButton!.Visible = false;
                return;
            }
            cancelButton!.Visible = true;
            status.SetText(vm.StatusText);
            string? errorText = vm.ErrorText;
            error.Visible = !string.IsNullOrEmpty(errorText);
            error.SetText(errorText ?? string.Empty);
            shareBox.Visible = vm.ShowShareSurface;
            bool emailMode = vm.IsEmailMode;
            // In QR mode the dialog shows either the image with its hint or the fallback card,
            // chosen by HasQr. In email mode it shows neither.
            qrImage.Visible = vm.HasQr && !emailMode;
            qrHint.Visible = vm.HasQr && !emailMode;
            qrFallback.Visible = !vm.HasQr && !emailMode;
            // In email mode the link has already been mailed, so the same row is relabelled as a
            // resend.
            emailLabel.SetText(emailMode ? "Send it again" : "Or email it to them");
            emailButton.Label = emailMode ? "Send email again" : "Send email";
            mirror.Visible = vm.ShowStrokeMirror;
            // The placeholder hint overlays the pad while LiveStroke holds zero or one entries. It
            // disappears once a second entry arrives.
            mirrorHint.Visible = vm.LiveStroke.Count <= 1;
            linkLabel.Visible = vm.HasSignUrl;
            linkRow.Visible = vm.HasSignUrl;
            linkEntry.SetText(vm.SignUrl ?? string.Empty);
            copyButton.Sensitive = vm.HasSignUrl;
            emailButton.Sensitive = vm.CanSendEmail;
            string? note = vm.EmailNote;
            emailNote.Visible = !string.IsNullOrEmpty(note);
            emailNote.SetText(note ?? string.Empty);
            signedBox.Visible = vm.IsSigned;
            signedBy.SetText(vm.SignedByLine ?? string.Empty);
            // The label is hidden only when SignedByLine is null. An empty string still leaves it
            // visible, showing nothing.
            signedBy.Visible = vm.SignedByLine != null;
            verified.Visible = vm.IsVerified;
            // When ShowRetryDownload is set, Try again and View in History appear and Save is
            // hidden. Save shows only for a signed request with no retry pending.
            retryButton.Visible = vm.ShowRetryDownload;
            historyButton.Visible = vm.ShowRetryDownload;
            saveButton.Visible = vm.IsSigned && !vm.ShowRetryDownload;
            terminalBox.Visible = vm.IsTerminalProblem;
            terminalLabel.SetText(vm.StatusText);
            cancelButton.Sensitive = vm.CanCancel;
        }

        void ApplyQr()
        {
            // When decoding yields null, the image keeps whatever paintable it had. Whether the
            // image or the fallback card is visible depends on vm.HasQr in RefreshState, not on
            // this decode result.
            var texture = DecodeTexture(vm.QrPng);
            if (texture != null)
            {
                qrImage.SetFromPaintable(texture);
            }
        }

        dialog.SetChild(body);

        // The view model asks for a save location through this callback. The file dialog is
        // parented to this window.
        vm.SaveFileProvider = suggested => GalvorixDialogs.SavePdfAsync(dialog, suggested);
        // Reports true after setting the clipboard text and false if doing so throws.
        vm.ClipboardProvider = text =>
        {
            try
            {
                Display.GetDefault()?.GetClipboard().SetText(text);
                return Task.FromResult(true);
            }
            catch
            {
                return Task.FromResult(false);
            }
        };

        // ViewModel changes may arrive off the Gtk thread; marshal them through
        // BravelyAccountGtk.UiDispatcher.
        void Post(Action action) => BravelyAccountGtk.UiDispatcher.Post(action);

        // Each notification is posted to the UI thread and ends with a full RefreshState, so no
        // property can leave the widgets stale.
        void OnPropertyChanged(object? sender, PropertyChangedEventArgs e) => Post(() =>
        {
            if (e.PropertyName == nameof(SendForSignatureViewModel.QrPng))
            {
                ApplyQr();
            }
            if (e.PropertyName == nameof(SendForSignatureViewModel.LiveStroke))
            {
                mirrorPad.QueueRender();
            }
            // The text comparison stops an echo: writing identical text back would fire the
            // entry's notify handler and reassign RecipientEmail again.
            if (e.PropertyName == nameof(SendForSignatureViewModel.RecipientEmail)
                && emailEntry.GetText() != vm.RecipientEmail)
            {
                emailEntry.SetText(vm.RecipientEmail);
            }
            RefreshState();
        });
        // A view-model close request is posted, so dialog.Close always runs on the UI thread,
        // whatever thread raised the event.
        void OnCloseRequested() => Post(() => dialog.Close());

        vm.PropertyChanged += OnPropertyChanged;
        vm.CloseRequested += OnCloseRequested;

        var closing = false;
        dialog.OnCloseRequest += (_, _) =>
        {
            // Only the first close request unsubscribes and starts disposal. Any later request
            // just lets the window close.
            if (closing)
            {
                return false;
            }
            closing = true;
            vm.PropertyChanged -= OnPropertyChanged;
            vm.CloseRequested -= OnCloseRequested;
            // ContinueWith runs whether DisposeAsync succeeds or faults, so a caller awaiting
            // ShowAsync resumes either way.
            _ = vm.DisposeAsync().AsTask().ContinueWith(_ => tcs.TrySetResult(true));
            // Returning false lets Gtk go on and close the window; disposal runs in the
            // background.
            return false;
        };

        // Initial fill. Because started is still false, the final RefreshState hides every live
        // panel and shows only the setup controls.
        ApplyQr();
        RefreshSetup();
        RefreshState();

        // Present returns at once, so the caller receives a task that is still pending.
        dialog.Present();
        return tcs.Task;
    }

    /// <summary>
    /// Decoded QR texture, or null when the bytes aren't a valid PNG: a
    /// missing or corrupt QR degrades to the share-link fallback rather than
    /// erroring out. Texture.NewFromBytes throws (it doesn't return null) on
    /// undecodable data.
    /// </summary>
    private static Texture? DecodeTexture(byte[]? png)
    {
        // A null or empty array skips decoding and yields null at once. The caller then keeps the
        // image as it was.
        if (png == null || png.Length <= 0)
        {
            return null;
        }
        try
        {
            return Texture.NewFromBytes(Bytes.New(png));
        }
        catch
        {
            return null;
        }
    }
}
