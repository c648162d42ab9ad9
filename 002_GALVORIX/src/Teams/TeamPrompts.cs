/*
 * Three modal prompts: text input, yes-or-no confirmation and a one-button notice. Each returns a
 * task that completes when the user answers. Each builds a heading, its text and a button row
 * inside a modal box. Both its buttons and the window's close request complete one
 * TaskCompletionSource. Because TrySetResult keeps only the first result, either path may fire,
 * and later calls are ignored.
 */
using System.Diagnostics.CodeAnalysis;
using GALVORIX.Gtk;
using Gtk;

namespace GALVORIX.Teams;

/// <summary>
/// The prompts of the teams surface: single-line input, two-way confirmation and a notice,
/// all as modals in the app's own shape.
/// </summary>
internal static class TeamPrompts
{
    /// <param name="parent">The window the prompt is modal over.</param>
    public static Task<string?> TextAsync(Window parent, string title, string explanation,
        string? initial, string confirmLabel, string placeholder = "Name")
    {
        // Confirming calls Answer, which sets the result and then closes the dialog. The close
        // request that follows tries to set null, but that is ignored, so the confirmed text
        // stands.
        var tcs = new TaskCompletionSource<string?>();
        var dialog = GalvorixDialogs.NewModal(parent, title);
        var box = GalvorixDialogs.ModalBox();

        var heading = new Label { Halign = Align.Start };
        heading.AddCssClass("h2");
        heading.SetText(title);
        box.Append(heading);
        if (!string.IsNullOrWhiteSpace(explanation)) box.Append(GalvorixDialogs.WrapLabel(explanation));

        var entry = new Entry { Hexpand = true, PlaceholderText = placeholder };
        entry.SetText(initial ?? string.Empty);
        box.Append(entry);

        void Answer(string? value)
        {
            tcs.TrySetResult(value);
            dialog.Close();
        }
        void Confirm()
        {
            // Input is trimmed, and an empty result is answered as null. For example, "   "
            // becomes "" and then null, which looks the same as Cancel to the caller.
            string text = entry.GetText()?.Trim() ?? string.Empty;
            Answer(text.Length == 0 ? null : text);
        }

        var row = GalvorixDialogs.ButtonRow();
        row.Append(GalvorixDialogs.ModalButton("Cancel", false, () => Answer(null)));
        row.Append(GalvorixDialogs.ModalButton(confirmLabel, true, Confirm));
        box.Append(row);
        // Pressing Enter in the entry runs the same Confirm as the confirm button.
        entry.OnActivate += (_, _) => Confirm();

        dialog.SetChild(box);
        // Closing the window any other way answers null. Returning false lets the close go ahead.
        dialog.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult(null);
            return false;
        };
        dialog.Present();
        // Focus is moved to the entry after Present, so the user can type at once.
        entry.GrabFocus();
        return tcs.Task;
    }

    public static Task<bool> ConfirmAsync(Window parent, string title, string message,
        string confirmLabel, string cancelLabel = "Cancel")
    {
        var tcs = new TaskCompletionSource<bool>();
        var dialog = GalvorixDialogs.NewModal(parent, title);
        var box = GalvorixDialogs.ModalBox();

        var heading = new Label { Halign = Align.Start };
        heading.AddCssClass("h2");
        heading.SetText(title);
        box.Append(heading);
        box.Append(GalvorixDialogs.WrapLabel(message));

        // Only the confirm button gives true. Cancel and any other close give false.
        void Answer(bool value)
        {
            tcs.TrySetResult(value);
            dialog.Close();
        }

        var row = GalvorixDialogs.ButtonRow();
        row.Append(GalvorixDialogs.ModalButton(cancelLabel, false, () => Answer(false)));
        row.Append(GalvorixDialogs.ModalButton(confirmLabel, true, () => Answer(true)));
        box.Append(row);

        dialog.SetChild(box);
        dialog.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult(false);
            return false;
        };
        dialog.Present();
        return tcs.Task;
    }

    /// <summary>Shows the team's oversight disclosure and completes once it is dismissed.</summary>
    public static async Task ShowOversightNoticeAsync(Window parent, Team team)
    {
        // A result-less TaskCompletionSource is used, so awaiting it only signals dismissal. "Got
        // it" and closing the window both complete it.
        var tcs = new TaskCompletionSource();
        var dialog = GalvorixDialogs.NewModal(parent, "About your team library");
        var box = GalvorixDialogs.ModalBox();

        var heading = new Label { Halign = Align.Start };
        heading.AddCssClass("h2");
        heading.SetText("About your team library");
        box.Append(heading);
        // The notice text comes from TeamsStore.OversightDisclosure, built from the team's name
        // and its AdminsHaveOversight flag.
        box.Append(GalvorixDialogs.WrapLabel(
            TeamsStore.OversightDisclosure(team.Name, team.AdminsHaveOversight)));

        var row = GalvorixDialogs.ButtonRow();
        row.Append(GalvorixDialogs.ModalButton("Got it", true, () => { tcs.TrySetResult(); dialog.Close(); }));
        box.Append(row);

        dialog.SetChild(box);
        dialog.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult();
            return false;
        };
        dialog.Present();
        await tcs.Task;
    }
}
