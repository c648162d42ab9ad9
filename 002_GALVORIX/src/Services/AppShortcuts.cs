using System.Collections.Generic;
using Gdk;

namespace GALVORIX.Services;

/// <summary>
/// The keyboard shortcuts and the command each one runs.
/// </summary>
public static class AppShortcuts
{
    /// <summary>The command a key with these modifiers runs; <see cref="AppCommand.None"/> otherwise.</summary>
    /// <remarks>
    /// <c>+</c> is <c>=</c> because on a keyboard it is the same key unshifted —
    /// the keypad <c>+</c> is matched too. <c>-</c> zooms out but a shifted
    /// <c>-</c> is a different, unbound mark. <c>?</c> is <c>/</c> shifted.
    /// </remarks>
    public static AppCommand For(uint keyval, bool ctrl, bool shift, bool alt)
    {
        // Any Alt chord is unbound, whatever else is held.
        if (alt)
        {
            return AppCommand.None;
        }

        // F1 with Shift is unbound.
        if (!ctrl)
        {
            // F1 is the only shortcut without Ctrl.
            return keyval == (uint)Key.F1 && !shift ? AppCommand.Help : AppCommand.None;
        }

        switch (keyval)
        {
            // Zoom In ignores Shift. Ctrl+Shift+= produces plus on most layouts, and that still
            // zooms.
            case (uint)Key.plus:
            case (uint)Key.equal:
            case (uint)Key.KP_Add:
                return AppCommand.ZoomIn;
            case (uint)Key.minus:
            case (uint)Key.KP_Subtract:
                return shift ? AppCommand.None : AppCommand.ZoomOut;
            // Both cases are listed because Shift can report an upper-case keyval. Only the
            // shifted form toggles appearance.
            case (uint)Key.l:
            case (uint)Key.L:
                return shift ? AppCommand.ToggleAppearance : AppCommand.None;
            // Question mark already implies Shift, so it matches with Shift held or not.
            case (uint)Key.question:
                return AppCommand.ShortcutList;
            case (uint)Key.slash:
                return shift ? AppCommand.ShortcutList : AppCommand.None;
            // Shift turns Ctrl+Tab into the previous tab. Many layouts deliver Shift+Tab as
            // ISO_Left_Tab, which is handled below.
            case (uint)Key.Tab:
            case (uint)Key.KP_Tab:
                return shift ? AppCommand.PreviousTab : AppCommand.NextTab;
            case (uint)Key.ISO_Left_Tab:
                return AppCommand.PreviousTab;
            case (uint)Key.Page_Down:
            case (uint)Key.KP_Page_Down:
                return shift ? AppCommand.None : AppCommand.NextTab;
            case (uint)Key.Page_Up:
            case (uint)Key.KP_Page_Up:
                return shift ? AppCommand.None : AppCommand.PreviousTab;
        }

        // Every remaining binding is unshifted. Ctrl+Shift+T, P, W and similar chords return None
        // here instead of reaching the switch below.
        if (shift)
        {
            return AppCommand.None;
        }

        // Letters match in both cases so that Caps Lock does not stop them. Digits match on the
        // main row and the keypad.
        return keyval switch
        {
            (uint)Key.t or (uint)Key.T => AppCommand.NewTab,
            (uint)Key.p or (uint)Key.P => AppCommand.Print,
            (uint)Key.w or (uint)Key.W => AppCommand.CloseDocument,
            (uint)Key.comma => AppCommand.Settings,
            (uint)Key._0 or (uint)Key.KP_0 => AppCommand.ActualSize,
            (uint)Key._9 or (uint)Key.KP_9 => AppCommand.FitWidth,
            (uint)Key._8 or (uint)Key.KP_8 => AppCommand.FitPage,
            _ => AppCommand.None
        };
    }

    /// <summary>True when the command acts on an open document and does nothing on an empty tab.</summary>
    public static bool NeedsDocument(AppCommand command) =>
        command is AppCommand.Print
            or AppCommand.ZoomIn or AppCommand.ZoomOut or AppCommand.ActualSize
            or AppCommand.FitWidth or AppCommand.FitPage;

    /// <summary>One row of the keyboard shortcut list: what a key does and the key itself.</summary>
    /// <param name="Group">The heading the row sits under.</param>
    /// <param name="Action">What the shortcut does, in the words the rest of the app uses.</param>
    /// <param name="Keys">The shortcut, in the words of the keyboard.</param>
    public sealed record Entry(string Group, string Action, string Keys);

    /// <summary>Every shortcut, in the order the shortcut list shows them.</summary>
    public static IReadOnlyList<Entry> List { get; } =
    [
        new("Documents", "New Document", "Ctrl+N"),
        new("Documents", "Open…", "Ctrl+O"),
        new("Documents", "Save", "Ctrl+S"),
        new("Documents", "Save As…", "Ctrl+Shift+S"),
        new("Documents", "Print…", "Ctrl+P"),
        new("Documents", "Close Document", "Ctrl+W"),
        new("Documents", "Find", "Ctrl+F"),

        new("Tabs", "New Tab", "Ctrl+T"),
        new("Tabs", "Close Tab", "Ctrl+W"),
        new("Tabs", "Next Tab", "Ctrl+Tab or Ctrl+Page Down"),
        new("Tabs", "Previous Tab", "Ctrl+Shift+Tab or Ctrl+Page Up"),

        new("Editing", "Undo", "Ctrl+Z"),
        new("Editing", "Redo", "Ctrl+Shift+Z or Ctrl+Y"),
        new("Editing", "Copy / Paste a text box or picture", "Ctrl+C / Ctrl+V"),
        new("Editing", "Delete what is selected", "Delete"),
        new("Editing", "Move what is selected by 1 pt", "Arrow keys"),
        new("Editing", "Move what is selected by 10 pt", "Shift+arrow keys"),
        new("Editing", "Insert Image…", "Ctrl+Shift+I"),
        new("Editing", "Insert Blank Page", "Ctrl+Shift+N"),
        new("Editing", "Move freely (no alignment guides) while dragging", "hold Ctrl"),

        new("Text boxes", "Finish the text box", "Enter"),
        new("Text boxes", "New line", "Shift+Enter"),
        new("Text boxes", "Align Left / Center / Right", "Ctrl+L / Ctrl+E / Ctrl+R"),

        new("Edit text", "Select a block of text", "drag across it"),
        new("Edit text", "Extend the selection to a block", "Shift+click"),
        new("Edit text", "Delete the selected word, line or block", "Delete or Backspace"),
        new("Edit text", "Let go of the selected text", "Esc"),

        new("Pages", "Move a page in the pages sidebar or Organize", "drag it"),
        new("Pages", "Cancel a page drag", "Esc"),

        new("View", "Zoom In", "Ctrl+Plus"),
        new("View", "Zoom Out", "Ctrl+Minus"),
        new("View", "Actual Size", "Ctrl+0"),
        new("View", "Fit Width", "Ctrl+9"),
        new("View", "Fit Page", "Ctrl+8"),
        new("View", "Zoom with the mouse wheel or touchpad", "Ctrl+scroll, or pinch"),
        new("View", "Show or hide the pages sidebar", "F9"),
        new("View", "Light Mode", "Ctrl+Shift+L"),

        new("GALVORIX", "Settings", "Ctrl+,"),
        new("GALVORIX", "GALVORIX Help", "F1"),
        new("GALVORIX", "Keyboard Shortcuts", "Ctrl+?"),
    ];
}
