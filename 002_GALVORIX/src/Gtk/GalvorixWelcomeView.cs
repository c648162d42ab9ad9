using GALVORIX.ViewModels;

namespace GALVORIX.Gtk;

/// <summary>
/// The Gtk welcome screen — just the screen, nothing else. The shared
/// <see cref="WelcomeViewModel"/> supplies the app name, promise, journey and the Get-started action.
/// </summary>
internal sealed class GalvorixWelcomeView : global::Gtk.Box
{
    public GalvorixWelcomeView(WelcomeViewModel vm) : base(BravelyAccountGtk.GtkUi.NoArgs)
    {
        // Configured as a zero-spacing vertical box that expands both ways, so the single welcome
        // screen child fills the window.
        BravelyAccountGtk.GtkUi.ConfigureBox(this, global::Gtk.Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        var screen = new BravelyAccountGtk.BravelyWelcomeScreen(BravelyAccount.Offer.OfferTheme.For("galvorix"))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = vm.AppName,
            Promise = vm.Promise,
            AppIcon = GalvorixUi.LoadAppIcon(),
            PrivacyUri = "https://vendor.example/privacy/galvorix",
            TermsUri = "https://vendor.example/terms/galvorix",
            Journey = vm.Journey,
        };

        // The Get Started button → enter the app.
        screen.GetStartedRequested += (_, _) => vm.GetStarted?.Invoke();

        Append(screen);
    }
}
