/*
 * Shows the purchase offer grid, starts a checkout in the default browser for the chosen slot, and
 * waits for the resulting entitlement while an activation overlay is shown. A slot click goes
 * through BeginCheckout, which creates a checkout session, opens its URL, then awaits
 * WaitForActivationAsync under _activationCts. The overlay's continue-in-background action cancels
 * that token. Once a checkout has been opened, focus returning to the window may start a second,
 * throttled background wait under _focusActivationCts. Either wait closes the window with
 * DialogResult true on success, and closing the window cancels both tokens.
 */
using System.Diagnostics;
using System.Windows;
using GALVORIX.Services;
using BravelyAccount.Offer;
using BravelyAccountWpf;

namespace GALVORIX.Views;

/// <summary>
/// Paywall window: the shared three-slot offer grid plus the activation overlay.
/// </summary>
public partial class PaywallWindow : Window
{
    private const string Eyebrow  = "GALVORIX · PDF Editor & Signing";
    private const string Headline = "Edit, sign, and send any PDF. ASAP.";
    private const string Subhead  = "A fast, native PDF editor for Mac, Windows, iPhone, iPad, and the web. Send a document and watch the signature land in real time.";

    /// <summary>
    /// Caller-supplied tag passed to the shown and dismissed analytics events.
    /// </summary>
    private readonly string _source;
    /// <summary>
    /// Set only after a checkout URL was opened; until then the Activated handler does nothing.
    /// </summary>
    private bool _checkoutOpened;
    private CancellationTokenSource? _focusActivationCts;
    /// <summary>
    /// Zero or one, changed only with Interlocked, so at most one focus-triggered wait runs at a
    /// time.
    /// </summary>
    private int _activationInFlight;
    // Debounce the Activated handler: users often Alt+Tab back and forth, and
    // each alt-tab fires Activated.
    private DateTime _lastFocusRearmUtc = DateTime.MinValue;
    /// <summary>
    /// Example: an arm at 0 s blocks re-arms at 30 s; the next Activated event at 46 s can arm
    /// again.
    /// </summary>
    private static readonly TimeSpan FocusRefreshMinInterval = TimeSpan.FromSeconds(45);
    private CancellationTokenSource? _activationCts;

    public PaywallWindow(string source = "unknown")
    {
        InitializeComponent();
        this.Activated += PaywallWindow_Activated;
        // Cancelling both tokens on close stops any pending activation wait from acting on a
        // closed window.
        this.Closed += (_, _) =>
        {
            _focusActivationCts?.Cancel();
            _focusActivationCts?.Dispose();
            _activationCts?.Cancel();
            _activationCts?.Dispose();
        };
        ActivationOverlay.Theme = OfferTheme.For("galvorix");
        ActivationOverlay.SurfaceTheme = GalvorixWpfTheme.Coal;

        // Size is derived from the screen work area; the minimums below still bound any manual
        // resize.
        var size = BravelyOfferWindowSizer.Preferred(SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        Width = size.Width; Height = size.Height;
        MinWidth = 640; MinHeight = 480;
        _source = source;
        AnalyticsService.Instance.TrackPaywallShown(_source);

        OfferGrid.Theme = OfferTheme.For("galvorix");
        OfferGrid.SurfaceTheme = GalvorixWpfTheme.Coal;
        // The ShowOfferInUM flag is always true.
        OfferGrid.Slots = BravelyOffer.Slots("GALVORIX", "galvorix", default, true, null);
        OfferGrid.Eyebrow = Eyebrow;
        OfferGrid.Headline = Headline;
        OfferGrid.Subhead = Subhead;

        this.Loaded += (_, _) =>
        {
            // Each of the three slots is reported as viewed each time the window is loaded.
            AnalyticsService.Instance.TrackSlotViewed("GSO");
            AnalyticsService.Instance.TrackSlotViewed("FRONT_LTV");
            AnalyticsService.Instance.TrackSlotViewed("HOOK");
        };
    }

    /// <summary>
    /// Fire-and-forget; BeginCheckout reports its own errors through the status line.
    /// </summary>
    private void OfferGrid_SlotPurchaseRequested(object? sender, OfferSlotEventArgs e) =>
        _ = BeginCheckout(e.Slot);

    /// <summary>
    /// Any slot other than GSO or FRONT_LTV, HOOK included, falls back to the monthly plan.
    /// </summary>
    private static string PlanTokenForSlot(OfferSlot slot) => slot switch
    {
        OfferSlot.GSO => "premium_annual",
        OfferSlot.FRONT_LTV => "premium_lifetime",
        _ => "monthly",
    };

    private async Task BeginCheckout(OfferSlot slot)
    {
        string plan = PlanTokenForSlot(slot);
        // Variant = slot key (GSO/FRONT_LTV/HOOK).
        string variant = slot switch
        {
            OfferSlot.GSO => "GSO",
            OfferSlot.FRONT_LTV => "FRONT_LTV",
            _ => "HOOK",
        };
        AnalyticsService.Instance.TrackSlotSelected(variant);
        AnalyticsService.Instance.TrackPricingCtaClicked(plan, "paywall_win");
        // Marks the clicked slot busy in the grid until ClearBusy resets it.
        SetBusy(slot, "Opening secure checkout in your browser…");

        try
        {
            ActivationResult result = await ActivationService.Instance.CreateCheckoutSessionAsync(plan);
            // A reported success without a usable URL is handled the same as a failure.
            if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.CheckoutUrl))
            {
                ShowStatus(result.Message ?? "Couldn't start checkout. Try again in a minute.");
                ClearBusy();
                return;
            }

            OpenUrl(result.CheckoutUrl);
            // Set after the browser is launched so later focus returns can re-check activation.
            _checkoutOpened = true;
            DiagnosticLogBuffer.Shared.Info("activation", $"checkout opened, polling for entitlement (plan={plan})");
            ClearBusy();

            ActivationOverlay.Detail = "Finish your purchase in your browser. We'll verify it and unlock GALVORIX automatically.";
            ActivationOverlay.Show();

            // A wait from an earlier checkout is cancelled before the new token replaces it.
            _activationCts?.Cancel();
            _activationCts?.Dispose();
            _activationCts = new CancellationTokenSource();

            bool activated;
            try
            {
                activated = await ActivationService.Instance.WaitForActivationAsync(_activationCts.Token);
            }
            catch (OperationCanceledException)
            {
                // User picked "Continue in background" mid-wait.
                return;
            }

            ActivationOverlay.Hide();
            if (activated)
            {
                DiagnosticFailureLog.LogActivation("activated", state: "active");
                AnalyticsService.Instance.TrackSubscriptionActivated(plan);
                ShowStatus("Pro is active. Thanks for the support!");
                // The short pause keeps the success message visible before the window closes.
                await System.Threading.Tasks.Task.Delay(900);
                DialogResult = true;
                Close();
            }
            else
            {
                // The purchase may still land later.
                DiagnosticFailureLog.LogActivation(
                    "poll_gave_up",
                    state: ActivationService.Instance.IsPro ? "active" : "not_yet_entitled");
                ShowStatus("Your purchase is being processed. Your subscription will activate automatically — you can keep using GALVORIX in the meantime.");
            }
        }
        catch (Exception ex)
        {
            // Catches failures from session creation and from the wait; cancellation is handled
            // separately above.
            ActivationOverlay.Hide();
            DiagnosticFailureLog.LogCheckoutFailure("open_url", exception: ex.GetType().FullName);
            ShowStatus("Couldn't start checkout. Check your connection and try again.");
            ClearBusy();
        }
    }

    private void ActivationOverlay_ContinueInBackgroundRequested(object? sender, EventArgs e)
    {
        AnalyticsService.Instance.TrackPaywallDismissed(_source);
        DiagnosticLogBuffer.Shared.Info("activation", "Activation overlay dismissed by user (continue in background); shared wait cancelled.");
        // Cancelling makes BeginCheckout return from its cancellation catch, which leaves the
        // overlay up, so it is hidden here.
        _activationCts?.Cancel();
        ActivationOverlay.Hide();
        ShowStatus("No problem — finish checkout in your browser anytime. GALVORIX unlocks automatically once your purchase lands.");
    }

    // On return from an external purchase flow, wait for activation on a
    // background thread and re-check — never block the UI thread on the
    // Activated event.
    private void PaywallWindow_Activated(object? sender, EventArgs e)
    {
        // Nothing to re-check until a checkout was opened, or once the user is already Pro.
        if (!_checkoutOpened || ActivationService.Instance.IsPro) return;

        // Drop redundant re-arms within FocusRefreshMinInterval.
        var now = DateTime.UtcNow;
        if (now - _lastFocusRearmUtc < FocusRefreshMinInterval) return;
        // The timestamp is updated before the in-flight check, so an event dropped for an active
        // wait still restarts the interval.
        _lastFocusRearmUtc = now;

        if (Interlocked.CompareExchange(ref _activationInFlight, 1, 0) != 0) return; // in flight
        // Only reached when no focus wait is running, so the previous token belongs to a finished
        // wait.
        _focusActivationCts?.Cancel();
        _focusActivationCts = new CancellationTokenSource();
        var token = _focusActivationCts.Token;
        _ = Task.Run(async () =>
        {
            bool active;
            try
            {
                active = await ActivationService.Instance.WaitForActivationAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Focus changed before activation resolved; next Activated event will retry.
                return;
            }
            finally
            {
                // Cleared in finally so a cancelled or failed wait does not block future re-arms.
                Interlocked.Exchange(ref _activationInFlight, 0);
            }

            // The token is checked again because a window close may have cancelled it after the
            // wait returned.
            if (active && !token.IsCancellationRequested)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    // The window may already have been closed by the checkout path, so it is
                    // closed only while still loaded and visible.
                    if (IsLoaded && IsVisible)
                    {
                        ShowStatus("Pro is active. Thanks for the support!");
                        DialogResult = true;
                        Close();
                    }
                });
            }
        });
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        AnalyticsService.Instance.TrackPaywallDismissed(_source);
        DialogResult = false;
        Close();
    }

    private void Terms_Click(object sender, RoutedEventArgs e) =>
        OpenUrl("https://vendor.example/terms/galvorix");

    private void Privacy_Click(object sender, RoutedEventArgs e) =>
        OpenUrl("https://vendor.example/privacy/galvorix");

    private void SetBusy(OfferSlot slot, string message)
    {
        OfferGrid.BusySlot = slot;
        ShowStatus(message);
    }

    private void ClearBusy() => OfferGrid.BusySlot = null;

    private void ShowStatus(string message)
    {
        // Invoke lets this run from background threads; the caller blocks until the UI thread has
        // updated the text.
        Dispatcher.Invoke(() =>
        {
            StatusMessage.Text = message;
            StatusMessage.Visibility = Visibility.Visible;
        });
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute is needed so the operating system hands the URL to the default
            // browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are only logged; callers go on as if the page opened.
            DiagnosticLogBuffer.Shared.Warn("checkout", "OpenUrl failed on commerce path", ex);
        }
    }
}
