using GALVORIX.Services;
using GALVORIX.ViewModels;

using BravelyAccountGtk;

using Gtk;

namespace GALVORIX.Gtk;

/// <summary>
/// The onboarding's sign-in step -- delegates all rendering to the shared
/// <see cref="BravelySignInScreen"/> and only adapts GALVORIX's own <see cref="OnboardingViewModel"/> onto it.
/// </summary>
internal sealed class GalvorixSignInView : Box
{
    private readonly OnboardingViewModel _vm;
    /// <summary>
    /// Subscribed to the view model's PropertyChanged for this view's lifetime; no unsubscribe is
    /// shown.
    /// </summary>
    private readonly BravelySignInScreen _screen;

    public GalvorixSignInView(OnboardingViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _vm = vm;
        Hexpand = true; Vexpand = true;
        // Yellow accent for the provider buttons.
        _screen = new BravelySignInScreen(BravelyProviderButtonStyle.Dark("#FFD60A"))
        {
            Hexpand = true,
            Vexpand = true,
            AppName = _vm.AppName,
            ValueLine = _vm.ValueLine,
            AppIcon = GalvorixUi.LoadAppIcon(),
            PrivacyUri = "https://vendor.example/privacy/galvorix",
            TermsUri = "https://vendor.example/terms/galvorix",
        };
        // IsBusy guards against starting a second sign-in while one is in flight; the returned
        // task is discarded deliberately.
        _screen.ProviderTapped += (_, hint) => { if (!_vm.IsBusy) _ = _vm.SignInAsync(ToAuthProvider(hint)); };
        _screen.RetryRequested += (_, _) => _vm.RequestRetry();
        _screen.ContinueToPlansRequested += (_, _) => { if (!_vm.IsBusy) _vm.ContinueToPlans(); };
        _screen.UseDifferentAccountRequested += (_, _) => { if (!_vm.IsBusy) _vm.UseADifferentAccount(); };
        // Cancel has no busy guard because it must work while a sign-in is running.
        _screen.CancelRequested += (_, _) => _vm.CancelSignIn();
        Append(_screen);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // Seeds the screen with current state, since PropertyChanged only reports later changes.
        CopyState();
        // Tell the view model the step is showing.
        _vm.OnViewed();
    }

    /// <summary>The library's provider hint → GALVORIX's <see cref="GALVORIX.Services.AuthProvider"/>;
    /// anything other than Apple or Google maps to Email.</summary>
    private static GALVORIX.Services.AuthProvider ToAuthProvider(BravelyAccount.OAuthClient.ProviderHint hint) => hint switch
    {
        BravelyAccount.OAuthClient.ProviderHint.Apple => GALVORIX.Services.AuthProvider.Apple,
        BravelyAccount.OAuthClient.ProviderHint.Google => GALVORIX.Services.AuthProvider.Google,
        _ => GALVORIX.Services.AuthProvider.Email,
    };

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Property changes may arrive off the GTK thread (SignInAsync runs async), so copying is
        // posted to the UI dispatcher rather than touching widgets here.
        UiDispatcher.Post(CopyState);
    }

    private void CopyState()
    {
        _screen.IsBusy = _vm.IsBusy;
        _screen.ErrorMessage = _vm.ErrorMessage;
        _screen.IsOffline = _vm.IsOffline;
        _screen.SignedInEmail = _vm.SignedInEmail;
    }

}
