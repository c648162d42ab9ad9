namespace GALVORIX.Gtk;

using Gdk = global::Gdk;

/// <summary>Routing every Document Window's own shortcuts through the active tab's view.</summary>
internal static class DocumentWindowKeys
{
    /// <summary>
    /// Returns true when the key was consumed; the active tab's own shortcuts take precedence over
    /// the window-level Ctrl+F.
    /// </summary>
    public static bool Handle(DocumentWorkspaceView? content, uint keyval, Gdk.ModifierType state)
    {
        var view = content?.ActiveView;
        if (view is null)
            return false;
        if (view.HandleAppShortcut(keyval, state))
            return true;
        if (!state.HasFlag(Gdk.ModifierType.ControlMask))
            return false;
        // Both cases, so Ctrl+F also works with Shift or Caps Lock held.
        if (keyval is not 'f' and not 'F')
            return false;
        // Ctrl+F is every window's own find, aimed at the tab on screen.
        content!.Workspace.Selected.Viewer.OpenFindCommand.Execute(null);
        return true;
    }
}
