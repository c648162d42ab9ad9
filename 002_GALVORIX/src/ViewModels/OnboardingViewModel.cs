using System;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;
using BravelyAccount;
using BravelyAccount.Onboarding;

namespace GALVORIX.ViewModels;

/// <summary>
/// Backs the login screen. Drives the shared <see cref="OnboardingFlow"/> and, when signing in, the
/// shared <see cref="BravelyAccountService"/>, mapping each result to a friendly message and raising
/// <see cref="ViewModelBase.PropertyChanged"/> (the success path is marshalled onto the GTK UI thread
/// via <c>UiDispatcher</c>).
/// </summary>
public sealed class OnboardingViewModel : ViewModelBase
{
    private readonly BravelyAccountService? account;
    private readonly EntitlementService? entitlements;
    private readonly AnalyticsService? analytics;
    private readonly OnboardingFlow flow;

    private bool _isBusy;
    private string? _errorMessage;
    private CancellationTokenSource? _signInCts;

    // Paid-only: no offline mode — an absent account yields a no-op sign-in (guarded below).
    public OnboardingViewModel(BravelyAccountService? account, EntitlementService? entitlements, AnalyticsService? analytics, OnboardingFlow flow)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.analytics = analytics;
        this.flow = flow;
    }

    /// <summary>True when there's no account service and <c>SignInAsync</c> is a no-op.</summary>
    public bool IsOffline => account == null;

    /// <summary>The app name shown on the login card.</summary>
    public string AppName => "GALVORIX";

    /// <summary>GALVORIX's value line shown on the login card.</summary>
    public string ValueLine => "Sign anything. From any device. ASAP.";

    /// <summary>The signed-in email, or <c>null</c> when there's no account service / signed out.</summary>
    public string? SignedInEmail => account?.IsSignedInOrOffline == true ? account.SignedInEmail : null;

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetField(ref _isBusy, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    /// <summary>Raised after a <b>successful</b> sign-in.</summary>
    public event Action? SignedIn;

    /// <summary>Raised when the user chooses "Continue" towards the plans screen.</summary>
    public event Action? ContinueToPlansRequested;

    /// <summary>"Use a different account": sign out and return to the login card.</summary>
    public event Action? UseADifferentAccountRequested;

    /// <summary>Raised by <see cref="RequestRetry"/> — re-run the sign-in attempt.</summary>
    public event Action? RetryRequested;
    public void RequestRetry() => RetryRequested?.Invoke();

    /// <summary>The user chose "Continue".</summary>
    public void ContinueToPlans() => ContinueToPlansRequested?.Invoke();

    /// <summary>The user chose "Use a different account" — sign out and return to the login card.</summary>
    public void UseADifferentAccount() => UseADifferentAccountRequested?.Invoke();

    /// <summary>Reports that the login screen was shown. A no-op without a <see cref="flow"/>.</summary>
    public void OnViewed() => flow?.EmitLoginScreenShown();

    /// <summary>
    /// Runs the hosted <paramref name="provider"/> sign-in. On success, raises <see cref="SignedIn"/>;
    /// on failure, surfaces a friendly message.
    /// </summary>
    public async Task SignInAsync(AuthProvider provider)
    {
        // Both services are required: without either one the call returns at once, leaving IsBusy
        // false and ErrorMessage unchanged, and raises no event.
        if (account == null || entitlements == null) return;            // Free/test-only path: nothing to sign in.
        // Checked before IsBusy is set so a second call made while the first is awaiting returns
        // at once rather than starting a second browser sign-in.
        if (_isBusy) return;                                            // Guard against re-entry (e.g. a fast double click).

        IsBusy = true;
        ErrorMessage = null;

        // Kept in a field so CancelSignIn can reach it; the local copy is what gets disposed, so a
        // later attempt that replaces the field is never disposed by this one.
        var cts = new CancellationTokenSource();
        _signInCts = cts;
        try
        {
            var result = await account.SignInAsync(provider, cts.Token);

            if (result.WasCancelled)
            {
                // User closed the browser tab without finishing sign-in — return to the login card calmly.
                ErrorMessage = null;
                analytics?.Track("auth_browser_cancelled");
                return;
            }

            if (!result.Succeeded)
            {
                ErrorMessage = result.ErrorMessage ?? "Sign-in didn't complete. Please try again.";
                analytics?.Track("auth_failed");
                return;
            }

            // Success path: identify, link a pending hosted-page purchase to the account (before the
            // entitlement login, so that store reflects it), then log in and refresh the entitlements.
            analytics?.Identify(result.BravelyAccountId!);
            // Runs before the entitlement login so the linked purchase is already attached to the
            // account when the entitlements are read.
            await PayFirstCheckoutService.TryConsumeAsync(account, analytics);
            await entitlements.LogInAsync(result.BravelyAccountId!);
            // Durable read, then the entitlement refresh, so the subscription status shown
            // afterwards reflects the sign-in just completed.
            await account.RefreshIsProAsync(reason: BravelyEntitlementReadKind.Durable);
            await entitlements.RefreshAsync();

            // Listeners of SignedIn touch widgets, so the success notifications are raised on the
            // GTK UI thread.
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
            {
                ErrorMessage = null;
                OnPropertyChanged(nameof(SignedInEmail));
                SignedIn?.Invoke();
            });
        }
        finally
        {
            // Cleared before disposal so CancelSignIn cannot pick up a source that is about to be
            // disposed; IsBusy is reset on every exit path, including cancel and throw.
            _signInCts = null;
            cts.Dispose();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Cancels an in-flight sign-in (called when the user closes the sign-in window while the call
    /// is still running). Safe to call anytime.
    /// </summary>
    public void CancelSignIn()
    {
        // Cancel can race with the dispose in SignInAsync's finally block; the catch absorbs that
        // window.
        try { _signInCts?.Cancel(); }
        catch (ObjectDisposedException) { /* Already gone — nothing to cancel. */ }
    }
}
