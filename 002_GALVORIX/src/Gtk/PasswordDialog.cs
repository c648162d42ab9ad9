/*
 * Builds a modal GTK password prompt and returns its outcome as a task that completes once.
 * Cancel, confirm, pressing Enter in the entry and closing the window all feed one
 * TaskCompletionSource, and the first result wins. An empty entry is reported as null, the same as
 * cancelling.
 */
using Gtk;

namespace GALVORIX.Gtk;

// Shared "this PDF is password-protected" prompt. Returns the entered password or
// null on cancel / dismiss.
internal static class PasswordDialog
{
    public static Task<string?> ShowAsync(Window parent, bool showError) =>
        ShowAsync(parent, "This PDF is password-protected",
            "Enter the password to open this document.",
            showError ? "That password didn't work. Please try again." : null,
            "Open");

    public static Task<string?> ShowAsync(Window parent, string heading, string message, string? error, string confirm)
    {
        var tcs = new TaskCompletionSource<string?>();
        var dialog = GalvorixDialogs.NewModal(parent, "Password required");
        // A height of -1 lets the dialog take its natural height from its content.
        dialog.SetDefaultSize(400, -1);

        var body = GalvorixDialogs.ModalBox();
        var title = new Label { Halign = Align.Start };
        title.AddCssClass("h2");
        title.SetText(heading);
        body.Append(title);
        body.Append(GalvorixDialogs.WrapLabel(message));

        var entry = new PasswordEntry { Hexpand = true, ShowPeekIcon = true };
        body.Append(entry);

        if (!string.IsNullOrEmpty(error))
        {
            var errorLabel = new Label { Halign = Align.Start };
            errorLabel.AddCssClass("error-text");
            errorLabel.SetText(error);
            body.Append(errorLabel);
        }

        void Finish(string? pw)
        {
            // TrySetResult is needed because the dialog.Close call below raises OnCloseRequest,
            // which tries to set null; the second attempt is ignored, so the entered password is
            // kept.
            tcs.TrySetResult(pw);
            dialog.Close();
        }
        void Submit()
        {
            string pw = entry.GetText();
            Finish(string.IsNullOrEmpty(pw) ? null : pw);
        }

        var row = GalvorixDialogs.ButtonRow();
        row.Append(GalvorixDialogs.ModalButton("Cancel", false, () => Finish(null)));
        row.Append(GalvorixDialogs.ModalButton(confirm, true, Submit));
        body.Append(row);

        entry.OnActivate += (_, _) => Submit();

        dialog.SetChild(body);
        // Returning false lets the window close; this path covers dismissing the window without
        // using a button.
        dialog.OnCloseRequest += (_, _) => { tcs.TrySetResult(null); return false; };
        dialog.Present();
        entry.GrabFocus();

        return tcs.Task;
    }
}
