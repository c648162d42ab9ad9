/*
 * Shows a modal dialog that asks for a new PDF password twice and returns the accepted password
 * through a task. ShowAsync builds the widgets and wires every signal to one DialogState instance.
 * That instance owns the shared widget references and the TaskCompletionSource, and ShowAsync
 * returns the task before the user acts. Edits re-enable Protect and hide stale errors, and
 * submitting runs PdfProtectionService.Validate. Cancel, Escape and closing the window resolve the
 * task with null, while a valid submit resolves it with the password.
 */
using Gtk;

using System;
using System.Threading.Tasks;
using GALVORIX.Services.Pdf;

namespace GALVORIX.Gtk;

internal static class ProtectPasswordDialog
{
    /// <summary>
    /// The returned task completes with the password on a valid submit, or with null on Cancel,
    /// Escape or a window close.
    /// </summary>
    public static Task<string?> ShowAsync(Window parent)
    {
        ProtectPasswordDialog.DialogState v = new ProtectPasswordDialog.DialogState();
        v.tcs = new TaskCompletionSource<string?>();
        v.dialog = GalvorixDialogs.NewModal(parent, "Protect with password");
        v.dialog.SetDefaultSize(420, -1);
        Box box = GalvorixDialogs.ModalBox();
        Label label = new Label()
        {
            Halign = Align.Start
        };
        label.AddCssClass("h2");
        label.SetText("Protect with password");
        box.Append(label);
        box.Append(GalvorixDialogs.WrapLabel(
            "Anyone who opens this PDF will have to type this password. Store it "
            + "somewhere safe, because it can't be recovered."));
        Label passwordLabel = new Label()
        {
            Halign = Align.Start
        };
        passwordLabel.SetText("Password");
        box.Append(passwordLabel);
        PasswordEntry passwordEntry = new PasswordEntry()
        {
            Hexpand = true,
            ShowPeekIcon = true
        };
        passwordEntry.PlaceholderText = "Password";
        v.password = passwordEntry;
        box.Append(v.password);
        Label confirmLabel = new Label()
        {
            Halign = Align.Start
        };
        confirmLabel.SetText("Confirm password");
        box.Append(confirmLabel);
        PasswordEntry confirmEntry = new PasswordEntry()
        {
            Hexpand = true,
            ShowPeekIcon = true
        };
        confirmEntry.PlaceholderText = "Confirm password";
        v.confirm = confirmEntry;
        box.Append(v.confirm);
        Label errorLabel = new Label()
        {
            Halign = Align.Start,
            Wrap = true,
            Xalign = 0f
        };
        errorLabel.AddCssClass("error-text");
        errorLabel.SetVisible(false);
        v.error = errorLabel;
        box.Append(v.error);
        Box buttonRow = GalvorixDialogs.ButtonRow();
        buttonRow.Append(GalvorixDialogs.ModalButton("Cancel", false, new Action(v.OnCancel)));
        Button button = GalvorixDialogs.ModalButton("Protect", true, new Action(v.OnProtect));
        // Protect starts disabled because both entries start empty; UpdateState re-enables it once
        // both hold text.
        button.SetSensitive(false);
        v.protectButton = button;
        buttonRow.Append(v.protectButton);
        box.Append(buttonRow);
        // Pressing Enter in either entry submits without going through the button, which is why
        // TrySubmit repeats the empty-field check.
        v.password.OnActivate += new GObject.SignalHandler<PasswordEntry>(v.OnPasswordActivate);
        v.confirm.OnActivate += new GObject.SignalHandler<PasswordEntry>(v.OnConfirmActivate);
        // Notify fires for every property change on the entry, so the handlers react only when the
        // "text" property changes.
        v.password.OnNotify += new GObject.SignalHandler<GObject.Object, GObject.Object.NotifySignalArgs>(v.OnPasswordNotify);
        v.confirm.OnNotify += new GObject.SignalHandler<GObject.Object, GObject.Object.NotifySignalArgs>(v.OnConfirmNotify);
        EventControllerKey eventControllerKey = EventControllerKey.New();
        // The capture phase lets the dialog see Escape before the focused entry handles the key.
        eventControllerKey.SetPropagationPhase(PropagationPhase.Capture);
        eventControllerKey.OnKeyPressed += new GObject.ReturningSignalHandler<EventControllerKey, EventControllerKey.KeyPressedSignalArgs, bool>(v.OnKeyPressed);
        v.dialog.AddController(eventControllerKey);
        v.dialog.SetChild(box);
        v.dialog.OnCloseRequest += new GObject.ReturningSignalHandler<Window, bool>(v.OnCloseRequest);
        v.dialog.Present();
        v.password.GrabFocus();
        return v.tcs.Task;
    }

    private sealed class DialogState
    {
        public TaskCompletionSource<string?> tcs;
        public Button protectButton;
        public PasswordEntry password;
        public PasswordEntry confirm;
        public Label error;
        public Window dialog;

        internal void OnCancel()
        {
            this.Finish(null);
        }

        internal void OnProtect()
        {
            this.TrySubmit();
        }

        internal void OnPasswordActivate(PasswordEntry a, EventArgs b)
        {
            this.TrySubmit();
        }

        internal void OnConfirmActivate(PasswordEntry a, EventArgs b)
        {
            this.TrySubmit();
        }

        internal void OnPasswordNotify(GObject.Object a, GObject.Object.NotifySignalArgs args)
        {
            if (args.Pspec.GetName() == "text")
            {
                this.UpdateState();
            }
        }

        internal void OnConfirmNotify(GObject.Object a, GObject.Object.NotifySignalArgs args)
        {
            if (args.Pspec.GetName() == "text")
            {
                this.UpdateState();
            }
        }

        internal bool OnKeyPressed(EventControllerKey a, EventControllerKey.KeyPressedSignalArgs args)
        {
            if (args.Keyval != Gdk.Constants.KEY_Escape)
            {
                return false;
            }
            this.Finish(null);
            return true;
        }

        /// <summary>
        /// Returning false lets GTK go on closing. If Finish already set a result, this
        /// TrySetResult has no effect, so Cancel or Protect keep their result; a close from the
        /// window manager yields null.
        /// </summary>
        internal bool OnCloseRequest(Window a, EventArgs b)
        {
            this.tcs.TrySetResult(null);
            return false;
        }

        internal void UpdateState()
        {
            this.protectButton.SetSensitive(
                !string.IsNullOrEmpty(this.password.GetText())
                && !string.IsNullOrEmpty(this.confirm.GetText()));
            // Any edit hides an earlier validation error so it does not linger after the input
            // changes.
            if (this.error.GetVisible())
            {
                this.error.SetVisible(false);
            }
        }

        internal void TrySubmit()
        {
            // Both values fall back to empty when GetText returns null, so the length checks below
            // cannot throw.
            string password = this.password.GetText() ?? string.Empty;
            string confirmation = this.confirm.GetText() ?? string.Empty;
            if (password.Length == 0 || confirmation.Length == 0)
            {
                return;
            }
            string? validationError = PdfProtectionService.Validate(password, confirmation);
            if (validationError != null)
            {
                this.error.SetText(validationError);
                this.error.SetVisible(true);
                // Focus moves to the confirmation entry only when the message equals this exact
                // text; any other validation message sends focus back to the first entry.
                if (validationError == "Those passwords don't match.")
                {
                    this.confirm.GrabFocus();
                    return;
                }
                this.password.GrabFocus();
                return;
            }
            this.Finish(password);
        }

        /// <summary>
        /// The result is set before Close because Close raises OnCloseRequest, which must find the
        /// task already completed.
        /// </summary>
        internal void Finish(string? pw)
        {
            this.tcs.TrySetResult(pw);
            this.dialog.Close();
        }
    }
}
