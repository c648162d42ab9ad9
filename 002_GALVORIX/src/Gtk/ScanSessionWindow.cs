/*
 * Runs a modal dialog for a phone scan session driven by a ScanSessionViewModel, showing a QR
 * code, an optional target line, a copyable link, status and error text, and Cancel and Close
 * buttons. ShowAsync builds the widgets and installs a clipboard callback on the view model. It
 * then subscribes to the view model's PropertyChanged and CloseRequested events, syncs the widgets
 * once, presents the dialog and starts the session. SessionState holds the widgets and the view
 * model shared by all handlers, and view model events are posted through UiDispatcher before any
 * widget is touched. Closing unsubscribes and disposes the view model, and only then completes the
 * returned task.
 */
using Gtk;

using System;
using System.ComponentModel;
using System.Threading.Tasks;
using BravelyAccountGtk;
using GALVORIX.ViewModels;

namespace GALVORIX.Gtk;

internal static class ScanSessionWindow
{
    public static Task ShowAsync(Window parent, ScanSessionViewModel vm)
    {
        ScanSessionWindow.SessionState v = new ScanSessionWindow.SessionState();
        v.vm = vm;
        v.tcs = new TaskCompletionSource<bool>();
        v.dialog = GalvorixDialogs.NewModal(parent, "Scan from your phone");
        string targetLine = v.vm.TargetLine;
        // The height is 580 when a non-empty target line adds an extra label, and 520 when the
        // line is null or empty.
        v.dialog.SetDefaultSize(440, ((targetLine != null && targetLine.Length > 0) ? 580 : 520));
        Box box = GalvorixDialogs.ModalBox();
        Label label = new Label()
        {
            Halign = Align.Start
        };
        label.AddCssClass("h2");
        label.SetText("Scan from your phone");
        box.Append(label);
        Label introLabel = new Label()
        {
            Halign = Align.Start,
            Wrap = true,
            MaxWidthChars = 52,
            Xalign = 0f
        };
        introLabel.AddCssClass("muted");
        introLabel.SetText(
            "Point your phone's camera at the code, then take photos of your document. "
            + "We'll bring them straight into GALVORIX.");
        box.Append(introLabel);
        ScrolledWindow scrolledWindow = new ScrolledWindow()
        {
            Hexpand = true,
            Vexpand = true
        };
        Box qrColumn = GtkUi.Box(Orientation.Vertical, 16);
        qrColumn.MarginTop = 10;
        scrolledWindow.SetChild(qrColumn);
        box.Append(scrolledWindow);
        Image image = new Image()
        {
            Halign = Align.Center
        };
        image.SetPixelSize(240);
        v.qrImage = image;
        qrColumn.Append(v.qrImage);
        if (targetLine != null && targetLine.Length > 0)
        {
            Label targetLabel = new Label()
            {
                Halign = Align.Center,
                Wrap = true,
                MaxWidthChars = 46,
                Justify = Justification.Center
            };
            targetLabel.AddCssClass("scan-target");
            targetLabel.SetText(targetLine);
            qrColumn.Append(targetLabel);
        }
        Label qrHintLabel = new Label()
        {
            Halign = Align.Center,
            Wrap = true,
            MaxWidthChars = 46,
            Justify = Justification.Center
        };
        qrHintLabel.AddCssClass("muted");
        v.qrHint = qrHintLabel;
        v.qrHint.SetText("Scan the code with your phone, then take photos of your document.");
        qrColumn.Append(v.qrHint);
        Label linkLabel = GtkUi.LeadLabel("Or open this link on your phone", true);
        linkLabel.AddCssClass("muted");
        v.linkLabel = linkLabel;
        qrColumn.Append(v.linkLabel);
        Box linkRow = GtkUi.Box(Orientation.Horizontal, 8);
        v.linkRow = linkRow;
        v.linkEntry = new Entry()
        {
            Hexpand = true,
            Editable = false
        };
        v.linkEntry.SetText(v.vm.ScanUrl ?? string.Empty);
        v.linkRow.Append(v.linkEntry);
        Button button = GalvorixDialogs.ModalButton("Copy link", false, new Action(v.OnCopyLink));
        v.copyButton = button;
        v.linkRow.Append(v.copyButton);
        qrColumn.Append(v.linkRow);
        Label statusLabel = new Label()
        {
            Halign = Align.Start,
            Wrap = true,
            MaxWidthChars = 52,
            Xalign = 0f
        };
        statusLabel.AddCssClass("muted");
        v.status = statusLabel;
        v.status.SetText(v.vm.StatusText);
        box.Append(v.status);
        Label errorLabel = new Label()
        {
            Halign = Align.Start,
            Wrap = true,
            MaxWidthChars = 52,
            Xalign = 0f,
            Visible = false
        };
        errorLabel.AddCssClass("error-text");
        v.error = errorLabel;
        box.Append(v.error);
        Box buttonRow = GalvorixDialogs.ButtonRow();
        Button cancelButton = GalvorixDialogs.ModalButton("Cancel", false, new Action(v.OnCancel));
        v.cancelButton = cancelButton;
        buttonRow.Append(v.cancelButton);
        buttonRow.Append(GalvorixDialogs.ModalButton("Close", false, new Action(v.OnClose)));
        box.Append(buttonRow);
        v.dialog.SetChild(box);
        // Copy requests from the view model write to the default display's clipboard. An exception
        // reports false, while a missing display skips the write and still reports true.
        v.vm.ClipboardProvider = new Func<string?, Task<bool>>((string? text) =>
        {
            try
            {
                Gdk.Display display = Gdk.Display.GetDefault();
                display?.GetClipboard().SetText(text);
                return Task.FromResult(true);
            }
            catch
            {
                return Task.FromResult(false);
            }
        });
        v.vm.PropertyChanged += new PropertyChangedEventHandler(v.OnViewModelPropertyChanged);
        v.vm.CloseRequested += new Action(v.OnCloseRequested);
        v.closing = false;
        v.dialog.OnCloseRequest += new GObject.ReturningSignalHandler<Window, bool>(v.OnCloseRequest);
        // The widgets are synced before the dialog is shown, so the first frame already reflects
        // HasQr, ScanUrl and CanCancel.
        v.UpdateQr();
        v.UpdateState();
        v.dialog.Present();
        // The start task is not awaited; progress reaches the dialog only through PropertyChanged.
        v.vm.StartAsync();
        return v.tcs.Task;
    }

    /// <summary>
    /// Returns null for a null or empty array, or when GDK cannot decode the bytes.
    /// </summary>
    private static Gdk.Texture? DecodeTexture(byte[]? png)
    {
        if (png == null || png.Length <= 0)
        {
            return null;
        }
        try
        {
            return Gdk.Texture.NewFromBytes(GLib.Bytes.New(png));
        }
        catch
        {
            return null;
        }
    }

    private sealed class SessionState
    {
        public ScanSessionViewModel vm;
        public Label status;
        public Label error;
        public Image qrImage;
        public Label qrHint;
        public Label linkLabel;
        public Box linkRow;
        public Entry linkEntry;
        public Button copyButton;
        public Button cancelButton;
        public Window dialog;
        public bool closing;
        public TaskCompletionSource<bool> tcs;
        /// <summary>
        /// Holds the continuation delegate, which OnCloseRequest creates on first use and reuses
        /// afterwards.
        /// </summary>
        public Func<Task, bool> disposedContinuation;

        internal void OnCopyLink()
        {
            vm.CopyLinkCommand.Execute(null);
        }
        
        internal void OnCancel()
        {
            vm.CancelSessionCommand.Execute(null);
        }

        internal void OnClose()
        {
            vm.CloseCommand.Execute(null);
        }

        /// <summary>
        /// Every visibility and sensitivity is recomputed from the view model on each call, so the
        /// order of property notifications does not matter. For example, with ScanUrl null the link
        /// label and link row hide, the entry is cleared and Copy is disabled.
        /// </summary>
        internal void UpdateState()
        {
            status.SetText(vm.StatusText);
            string errorText = vm.ErrorText;
            error.SetVisible(vm.HasError);
            error.SetText(errorText ?? string.Empty);
            qrImage.SetVisible(vm.HasQr);
            qrHint.SetVisible(vm.HasQr);
            bool hasScanUrl = !string.IsNullOrEmpty(vm.ScanUrl);
            linkLabel.SetVisible(hasScanUrl);
            linkRow.SetVisible(hasScanUrl);
            linkEntry.SetText(vm.ScanUrl ?? string.Empty);
            this.copyButton.SetSensitive(hasScanUrl);
            cancelButton.SetSensitive(this.vm.CanCancel);
        }

        internal void UpdateQr()
        {
            // A null texture leaves the previously shown QR image in place instead of clearing it.
            Gdk.Texture? texture = ScanSessionWindow.DecodeTexture(vm.QrPng);
            if (texture != null)
            {
                this.qrImage.SetFromPaintable(texture);
            }
        }

        internal void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Widgets are touched only inside the posted callback. A QrPng change also re-decodes
            // the image, and every change refreshes the rest of the dialog.
            UiDispatcher.Post(
                delegate
                {
                    if (e.PropertyName == "QrPng")
                    {
                        this.UpdateQr();
                    }
                    this.UpdateState();
                });
        }

        internal void OnCloseRequested()
        {
            // Close goes through OnCloseRequest, so a close started by the view model also
            // unsubscribes and disposes.
            UiDispatcher.Post(delegate
            {
                this.dialog.Close();
            });
        }

        internal bool OnCloseRequest(Window a, EventArgs b)
        {
            // The closing flag makes teardown run only once; a repeated close request just lets
            // the window close.
            if (this.closing)
            {
                return false;
            }
            this.closing = true;
            // Unsubscribing stops later view model events from posting updates for a dialog that
            // is closing.
            vm.PropertyChanged -= new PropertyChangedEventHandler(this.OnViewModelPropertyChanged);
            vm.CloseRequested -= new Action(this.OnCloseRequested);
            // Returning false lets the window close at once, while the returned task waits until
            // DisposeAsync finishes.
            vm.DisposeAsync().AsTask().ContinueWith<bool>(disposedContinuation ?? (disposedContinuation = new Func<Task, bool>(OnDisposed)));
            return false;
        }

        internal bool OnDisposed(Task a)
        {
            // ContinueWith runs for any outcome, so ShowAsync's task completes with true even if
            // disposal faulted.
            return tcs.TrySetResult(true);
        }
    }
}
