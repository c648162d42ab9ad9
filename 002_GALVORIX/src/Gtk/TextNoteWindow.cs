using System.Threading.Tasks;
using Gtk;

namespace GALVORIX.Gtk;

// The centred in-app dialog that collects a note's or text box's body: a title, a text area, and
// Cancel / Add-Save. Shown modal to its parent.
internal static class TextNoteWindow
{
    // Resolves to the typed text, or null when cancelled or left blank. `initialText` pre-fills it
    // (editing): null/empty for a new note or text box.
    public static Task<string?> PromptAsync(Window parent, string? initialText = null, TextBoxKind kind = TextBoxKind.Note)
    {
        // Whitespace-only initial text still counts as editing, so it is shown and the "Save"
        // wording is used.
        var editing = !string.IsNullOrEmpty(initialText);
        var (heading, confirm) = Copy(kind, editing);
        // Every way out (Cancel, confirm, or closing the window) settles this exactly once.
        // TrySetResult makes any later attempt a no-op.
        var tcs = new TaskCompletionSource<string?>();

        var dialog = GalvorixDialogs.NewModal(parent, heading);
        dialog.SetDefaultSize(420, -1);

        var page = GalvorixDialogs.ModalBox();
        var title = new Label { Halign = Align.Start };
        title.AddCssClass("h2");
        title.SetText(heading);
        page.Append(title);

        var scroller = new ScrolledWindow { HeightRequest = 120, Hexpand = true };
        var textView = TextView.New();
        textView.WrapMode = WrapMode.Word;
        textView.Hexpand = true;
        textView.Vexpand = true;
        // The bang is safe because editing already ruled out null.
        if (editing) textView.GetBuffer().Text = initialText!;
        scroller.SetChild(textView);
        page.Append(scroller);

        var buttons = GalvorixDialogs.ButtonRow();
        buttons.Append(GalvorixDialogs.ModalButton("Cancel", primary: false, () => Finish(null)));
        buttons.Append(GalvorixDialogs.ModalButton(confirm, primary: true, () =>
        {
            var buffer = textView.GetBuffer();
            var text = buffer.Text;
            // Whitespace-only input resolves to null, the same as Cancel. The text is otherwise
            // returned untrimmed.
            Finish(string.IsNullOrWhiteSpace(text) ? null : text);
        }));
        page.Append(buttons);

        dialog.SetChild(page);
        // Finish sets the result before Close, and Close raises this handler too. TrySetResult
        // then keeps the first result. Returning false lets the close go ahead.
        dialog.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult(null);
            return false;
        };
        dialog.Present();
        // Focus is taken after Present so typing can start at once.
        textView.GrabFocus();
        return tcs.Task;

        void Finish(string? text)
        {
            tcs.TrySetResult(text);
            dialog.Close();
        }
    }

    // The heading and the confirm button's text for a kind of box, new or being edited.
    internal static (string Heading, string Confirm) Copy(TextBoxKind kind, bool editing) =>
        kind == TextBoxKind.Text
            ? editing ? ("Text", "Save") : ("Add text", "Add text")
            : editing ? ("Edit note", "Save note") : ("Add a note", "Add note");
}
