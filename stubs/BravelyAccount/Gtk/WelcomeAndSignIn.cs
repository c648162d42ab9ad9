// Stands in for the maker GTK library's welcome and sign-in screens (BravelyWelcomeScreen,
// BravelySignInScreen, BravelyProviderButtonStyle): plain GTK boxes that show the app's texts and
// buttons and raise the events the program listens to.
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>The first card: the app, its promise and a Get Started button.</summary>
public sealed class BravelyWelcomeScreen : Box
{
    private readonly Image _icon;
    private readonly Label _appName;
    private readonly Label _promise;

    public BravelyWelcomeScreen(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 16);
        AddCssClass("account-surface");
        Valign = Align.Center;

        _icon = Image.New();
        _icon.Visible = false;
        Append(_icon);
        _appName = Chrome.Text(string.Empty, "account-title");
        Append(_appName);
        _promise = Chrome.Text(string.Empty, "account-subtitle");
        Append(_promise);

        var start = Chrome.Button("Get Started", "account-cta", () => GetStartedRequested?.Invoke(this, EventArgs.Empty));
        start.Halign = Align.Center;
        start.MarginTop = 12;
        Append(start);

        Append(LegalRow(() => PrivacyUri, () => TermsUri));
    }

    public string AppName { get => _appName.GetText(); init => _appName.SetText(value ?? string.Empty); }
    public string Promise { get => _promise.GetText(); init => _promise.SetText(value ?? string.Empty); }
    public Gdk.Texture? AppIcon { init => Chrome.SetIcon(_icon, value, 96); }
    public string? PrivacyUri { get; init; }
    public string? TermsUri { get; init; }
    public BravelyJourney? Journey { get; init; }

    public event EventHandler? GetStartedRequested;

    internal static Widget LegalRow(Func<string?> privacy, Func<string?> terms)
    {
        var row = GtkUi.Box(Orientation.Horizontal, 4);
        row.Halign = Align.Center;
        row.Append(Chrome.Link("Privacy", privacy));
        row.Append(Chrome.Link("Terms", terms));
        return row;
    }
}

/// <summary>How the sign-in provider buttons are drawn.</summary>
public sealed record BravelyProviderButtonStyle(bool IsDark, string AccentHex)
{
    public static BravelyProviderButtonStyle Dark(string accentHex) => new(true, accentHex);
}

/// <summary>
/// The sign-in card: one button per provider; while signing in a busy line with Cancel; after an error
/// the message with Retry; once signed in the account with "Continue to plans" and "Use a different account".
/// </summary>
public sealed class BravelySignInScreen : Box
{
    private readonly Image _icon;
    private readonly Label _appName;
    private readonly Label _valueLine;
    private readonly Box _providers;
    private readonly Box _busy;
    private readonly Box _error;
    private readonly Label _errorText;
    private readonly Box _signedIn;
    private readonly Label _signedInText;
    private bool _isBusy;
    private string? _errorMessage;
    private bool _isOffline;
    private string? _signedInEmail;

    public BravelySignInScreen(BravelyProviderButtonStyle style) : base(GtkUi.NoArgs)
    {
        Style = style;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 14);
        AddCssClass("account-surface");
        Valign = Align.Center;

        _icon = Image.New();
        _icon.Visible = false;
        Append(_icon);
        _appName = Chrome.Text(string.Empty, "account-title");
        Append(_appName);
        _valueLine = Chrome.Text(string.Empty, "account-subtitle");
        Append(_valueLine);

        _providers = GtkUi.Box(Orientation.Vertical, 8);
        _providers.Halign = Align.Center;
        foreach (var (hint, label) in new[]
                 {
                     (OAuthClient.ProviderHint.Apple, "Continue with Apple"),
                     (OAuthClient.ProviderHint.Google, "Continue with Google"),
                     (OAuthClient.ProviderHint.Email, "Continue with Email"),
                 })
        {
            var chosen = hint;
            _providers.Append(Chrome.Button(label, hint == OAuthClient.ProviderHint.Email ? "account-secondary" : "account-cta",
                () => { if (!_isBusy) ProviderTapped?.Invoke(this, chosen); }));
        }
        Append(_providers);

        _busy = GtkUi.Box(Orientation.Vertical, 8);
        _busy.Halign = Align.Center;
        _busy.Append(Chrome.Text("Signing in…", "account-muted"));
        _busy.Append(Chrome.Button("Cancel", "account-link", () => CancelRequested?.Invoke(this, EventArgs.Empty)));
        Append(_busy);

        _error = GtkUi.Box(Orientation.Vertical, 8);
        _error.Halign = Align.Center;
        _errorText = Chrome.Text(string.Empty, "account-error");
        _error.Append(_errorText);
        _error.Append(Chrome.Button("Retry", "account-secondary", () => RetryRequested?.Invoke(this, EventArgs.Empty)));
        Append(_error);

        _signedIn = GtkUi.Box(Orientation.Vertical, 8);
        _signedIn.Halign = Align.Center;
        _signedInText = Chrome.Text(string.Empty, "account-muted");
        _signedIn.Append(_signedInText);
        _signedIn.Append(Chrome.Button("Continue to plans", "account-cta", () => ContinueToPlansRequested?.Invoke(this, EventArgs.Empty)));
        _signedIn.Append(Chrome.Button("Use a different account", "account-link", () => UseDifferentAccountRequested?.Invoke(this, EventArgs.Empty)));
        Append(_signedIn);

        Append(BravelyWelcomeScreen.LegalRow(() => PrivacyUri, () => TermsUri));
        Sync();
    }

    public BravelyProviderButtonStyle Style { get; }

    public string AppName { get => _appName.GetText(); init => _appName.SetText(value ?? string.Empty); }
    public string ValueLine { get => _valueLine.GetText(); init => _valueLine.SetText(value ?? string.Empty); }
    public Gdk.Texture? AppIcon { init => Chrome.SetIcon(_icon, value, 72); }
    public string? PrivacyUri { get; init; }
    public string? TermsUri { get; init; }

    public bool IsBusy { get => _isBusy; set { _isBusy = value; Sync(); } }
    public string? ErrorMessage { get => _errorMessage; set { _errorMessage = value; Sync(); } }
    public bool IsOffline { get => _isOffline; set { _isOffline = value; Sync(); } }
    public string? SignedInEmail { get => _signedInEmail; set { _signedInEmail = value; Sync(); } }

    public event EventHandler<OAuthClient.ProviderHint>? ProviderTapped;
    public event EventHandler? RetryRequested;
    public event EventHandler? ContinueToPlansRequested;
    public event EventHandler? UseDifferentAccountRequested;
    public event EventHandler? CancelRequested;

    private void Sync()
    {
        bool signedIn = !string.IsNullOrEmpty(_signedInEmail);
        string? problem = _isOffline ? "You're offline. Check your connection and try again." : _errorMessage;
        _busy.Visible = _isBusy;
        _signedIn.Visible = !_isBusy && signedIn;
        _signedInText.SetText(signedIn ? $"Signed in as {_signedInEmail}" : string.Empty);
        _error.Visible = !_isBusy && !signedIn && !string.IsNullOrEmpty(problem);
        _errorText.SetText(problem ?? string.Empty);
        _providers.Visible = !_isBusy && !signedIn && !_isOffline;
    }
}
