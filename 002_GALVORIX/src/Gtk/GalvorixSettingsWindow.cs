using GALVORIX.Services;
using GALVORIX.ViewModels;

using Gtk;

namespace GALVORIX.Gtk;

/// <summary>
/// The Preferences-window equivalent: a separate titled modal window (not an <c>AlertDialog</c>)
/// holding <see cref="GalvorixSettingsView"/>.
/// </summary>
internal static class GalvorixSettingsWindow
{
    public static void Present(Window parent, SettingsViewModel vm)
    {
        var window = GalvorixDialogs.NewModal(parent, "GALVORIX Settings");
        window.SetDefaultSize(560, 640);
        window.SetChild(new GalvorixSettingsView(vm, () => window));

        // Set by SignedOut before the window closes, so the close-request handler can tell a
        // sign-out close from Esc or the close button and skip BackCommand.
        var didSignOut = false;
        vm.SignedOut += () =>
        {
            didSignOut = true;
            // Close can be reached after the window is already gone; failures are swallowed so the
            // view model's event raise is not interrupted.
            try { window.Close(); } catch { }
        };
        // Run the Back command only when the window is closed by some other dismiss path
        // (Esc, the window manager's close button) -- not after Sign Out closed it.
        window.OnCloseRequest += (_, _) => { if (!didSignOut) vm.BackCommand.Execute(null); return false; };

        // The "Upgrade" request closes Settings.
        vm.UpgradeRequested += () => { try { window.Close(); } catch { } };

        window.Present();
    }
}
