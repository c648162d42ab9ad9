/*
 * Shows a modal, read-only list of the shortcuts in AppShortcuts.List. Each group gets a heading
 * and a two-column grid of action and keys. The dialog closes from its Close button or the Escape
 * key.
 */
using System.Linq;
using BravelyAccountGtk;
using Gtk;

namespace GALVORIX.Gtk;

/// <summary>The Help → Keyboard Shortcuts dialog: a read-only list grouped by area, reading the
/// table in <see cref="GALVORIX.Services.AppShortcuts"/>.</summary>
internal static class KeyboardShortcutsWindow
{
    /// <summary>
    /// Compared against each pressed key's keyval in the key controller set up below.
    /// </summary>
    private const uint EscapeKeyval = 0xFF1B;

    public static void Present(Window parent)
    {
        var dialog = GalvorixDialogs.NewModal(parent, "Keyboard Shortcuts");
        dialog.SetDefaultSize(520, 600);

        var outer = GalvorixDialogs.ModalBox();
        var heading = Label.New("Keyboard Shortcuts");
        heading.Halign = Align.Start;
        heading.AddCssClass("h2");
        outer.Append(heading);

        var scroll = new ScrolledWindow { Hexpand = true, Vexpand = true };
        // Horizontal scrolling is turned off, so long action text wraps within the dialog's width
        // instead of widening it.
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        var content = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 6);
        // GroupBy keeps groups in the order of their first entry, and entries keep their list
        // order within each group.
        foreach (var group in GALVORIX.Services.AppShortcuts.List.GroupBy(e => e.Group))
        {
            var header = Label.New(group.Key);
            header.Halign = Align.Start;
            header.MarginTop = 10;
            header.AddCssClass("home-section-title");
            content.Append(header);

            var grid = Grid.New();
            grid.ColumnSpacing = 24;
            grid.RowSpacing = 4;
            // Each group has its own grid, so the row counter restarts at zero for every group.
            var row = 0;
            foreach (var entry in group)
            {
                var action = Label.New(entry.Action);
                action.Halign = Align.Start;
                action.Xalign = 0;
                // Hexpand lets the action column take the spare width, which pushes the keys
                // column to the right edge.
                action.Hexpand = true;
                action.Wrap = true;
                var keys = Label.New(entry.Keys);
                keys.Halign = Align.End;
                keys.Xalign = 1;
                keys.AddCssClass("muted");
                grid.Attach(action, 0, row, 1, 1);
                grid.Attach(keys, 1, row, 1, 1);
                row++;
            }
            content.Append(grid);
        }
        scroll.SetChild(content);
        outer.Append(scroll);

        var buttons = GalvorixDialogs.ButtonRow();
        buttons.Append(GalvorixDialogs.ModalButton("Close", primary: true, () => dialog.Close()));
        outer.Append(buttons);

        var esc = EventControllerKey.New();
        // Returning true marks Escape as handled. Any other key returns false and keeps
        // propagating.
        esc.OnKeyPressed += (_, args) =>
        {
            if (args.Keyval != EscapeKeyval)
                return false;
            dialog.Close();
            return true;
        };
        dialog.AddController(esc);

        dialog.SetChild(outer);
        dialog.Present();
    }
}
