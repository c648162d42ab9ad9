using GALVORIX.Onboarding;
using GALVORIX.Services;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace GALVORIX.ViewModels;

/// <summary>
/// Drives the paywall surface: the money screens, the offer cards, the purchase action,
/// purchase sync and the no-card trial lanes.
/// </summary>
public sealed class PaywallViewModel : ViewModelBase
{
    private readonly BravelyAccountService account;
    private readonly EntitlementService entitlements;
    private readonly AnalyticsService analytics;

    private OfferSetup? _servedSetup;
    private string? _statusMessage;
    private string? _errorMessage;
    private bool _isBusy;
    private bool _activating;
    private OfferSlot? _busySlot;
    private AccessState _access = AccessState.Unknown;
    private readonly OfferCardLedger _cardLedger = new OfferCardLedger();

    public PaywallViewModel(
        BravelyAccountService account,
        EntitlementService entitlements,
        AnalyticsService analytics,
        BravelyJourney journey)
    {
        this.account = account;
        this.entitlements = entitlements;
        this.analytics = analytics;
        Journey = journey;

        // The constructor fills the screens and cards synchronously, so Cards and Slots are never
        // empty before the first async resolution lands. The same cards go into the ledger, so
        // BuySlotAsync can resolve them.
        _offerScreens = account.OfferScreensNow();
        _offerCards = OfferCards.Build(_offerScreens);
        _cardLedger.Record(_offerCards);
        Theme = OfferTheme.For("galvorix");

        SyncPurchasesCommand = new RelayCommand(
            () => SyncPurchasesAsync(), () => !IsBusy);

        _servedSetup = account.Manager.OfferSetup.Latest;
    }

    /// <summary>The trial timeline, computed by the shared package; the app stores no clock.</summary>
    public BravelyJourney Journey { get; }

    private MoneyScreen _screen = MoneyScreen.Chooser;

    /// <summary>Which screen of the full-window commerce surface is showing right now.</summary>
    public MoneyScreen Screen
    {
        get => _screen;
        private set => SetField(ref _screen, value);
    }

    private OffersOrigin _offersOrigin = OffersOrigin.SeeOffers;

    /// <summary>How the customer reached the offer cards, so going back returns to the right screen.</summary>
    public OffersOrigin OffersOrigin
    {
        get => _offersOrigin;
        private set => SetField(ref _offersOrigin, value);
    }

    // The resolved commerce copy, kept beside the cards built from the same resolution.
    private ResolvedOfferScreens _offerScreens;
    private OfferCardSet _offerCards;

    /// <summary>The resolved screen copy — the banner and the states screen read the fields they need.</summary>
    public ResolvedOfferScreens Screens => _offerScreens;

    /// <summary>The offer cards built from the resolved screens.</summary>
    public OfferCardSet Cards => _offerCards;

    public IReadOnlyList<OfferSlotCopy> Slots => OfferCardSet.Copies(_offerCards.Offers);

    /// <summary>The offer theme, looked up by the app's slug.</summary>
    public OfferTheme Theme { get; }

    /// <summary>The product name in the chooser and states screens ("GALVORIX").</summary>
    public string AppName => "GALVORIX";

    /// <summary>The email of the signed-in account.</summary>
    public string SignedInEmail => account.SignedInEmail;

    /// <summary>Whether the free-hours lane is open for the current access and served setup.
    /// </summary>
    public bool TryNowAvailable =>
        NoCardLane.TryNowAvailable(_access, _servedSetup);

    /// <summary>Whether the extension offer is open for the current access and served setup.
    /// </summary>
    public bool ExtensionAvailable =>
        NoCardLane.ExtensionAvailable(_access, _servedSetup);

    /// <summary>The time left on the trial, read from the committed access.
    /// </summary>
    public TimeSpan TrialRemaining => _access.Remaining(DateTimeOffset.UtcNow);

    /// <summary>How long ago the trial began, for the expiry screen's nudge copy. Zero when no trial
    /// start is recorded.
    /// </summary>
    public TimeSpan TrialAge =>
        account.Manager.Trial?.StartedAt is { } started
            ? DateTimeOffset.UtcNow - started
            : TimeSpan.Zero;

    public RelayCommand SyncPurchasesCommand { get; }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The command's CanExecute is raised only when the value actually changes, which keeps
            // the sync button in step with IsBusy.
            if (SetField(ref _isBusy, value))
                SyncPurchasesCommand.RaiseCanExecuteChanged();
        }
    }

    public OfferSlot? BusySlot
    {
        get => _busySlot;
        private set => SetField(ref _busySlot, value);
    }

    public bool Activating
    {
        get => _activating;
        private set => SetField(ref _activating, value);
    }

    public event Action<AccessState>? AccessChanged;
    public event Action? AccessIsNowRealRequested;
    public event Action? SignOutRequested;
    public event Action? QuitRequested;

    /// <summary>Takes in the access the package last committed, then re-evaluates both lane gates.
    /// </summary>
    public void ApplyAccess(AccessState access)
    {
        _access = access;
        OnPropertyChanged(nameof(TryNowAvailable));
        OnPropertyChanged(nameof(ExtensionAvailable));
        OnPropertyChanged(nameof(TrialRemaining));
        OnPropertyChanged(nameof(SignedInEmail));
    }

    /// <summary>Takes in a served offer setup, then re-evaluates both lane gates.
    /// </summary>
    public void ApplyServedSetup(OfferSetup? served)
    {
        _servedSetup = served;
        OnPropertyChanged(nameof(TryNowAvailable));
        OnPropertyChanged(nameof(ExtensionAvailable));
    }

    private async Task ResolveOfferScreensAsync()
    {
        var screens = await account.OfferScreensAsync().ConfigureAwait(false);

        await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
        {
            // A resolution from the same source is ignored. This keeps the current card set, and
            // the copies already handed out, as they are.
            if (screens.Source == _offerScreens.Source)
                return;
            UseOfferScreens(screens);
        });
    }

    /// <summary>Swaps the resolved screens in and re-vends what they feed.
    /// </summary>
    internal void UseOfferScreens(ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);

        // The new cards enter the ledger before the fields swap. That way any copy read from the
        // new Slots already resolves to a card and a plan.
        var cards = OfferCards.Build(screens);
        _cardLedger.Record(cards);
        _offerScreens = screens;
        _offerCards = cards;
        OnPropertyChanged(nameof(Screens));
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(Slots));
    }

    private async Task RefreshServedSetupAsync()
    {
        OfferSetup? served;
        try
        {
            await account.Manager.OfferSetup
                .RefreshAsync(OfferSetupStore.Trigger.Paywall)
                .ConfigureAwait(false);
            served = account.Manager.OfferSetup.Latest;
        }
        catch (Exception ex)
        {
            // On failure the served setup is applied as null, so both lane gates are re-evaluated
            // against no setup.
            DiagnosticLogBuffer.Shared.Warn("commerce", "Reading the offer setup failed; the no-card doors stay closed", ex);
            served = null;
        }

        await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ApplyServedSetup(served));
    }

    /// <summary>Whether the account's confirmed access should close a money screen. A confirmed trial
    /// closes anything; a confirmed purchase does too, except on the nudge and on an offers screen
    /// opened from a sheet origin.
    /// </summary>
    public static bool ConfirmedAccessClosesScreen(
        MoneyScreen screen, OffersOrigin origin, AccessStateKind kind)
    {
        // For example, a confirmed purchase on the Offers screen opened from Pullback stays open,
        // but the same purchase reached from SeeOffers closes it. A confirmed no-card trial closes
        // every screen, and any other kind closes none.
        if (kind == AccessStateKind.NoCardTrialActive)
            return true;
        if (kind == AccessStateKind.EntitledPurchase &&
            screen == MoneyScreen.Nudge)
            return false;
        if (kind == AccessStateKind.EntitledPurchase &&
            screen == MoneyScreen.Offers && IsSheetOrigin(origin))
            return false;
        return kind == AccessStateKind.EntitledPurchase;
    }

    /// <summary>The two origins whose offers screen is the sheet answering itself — the pullback and the
    /// mid-trial read.
    /// </summary>
    public static bool IsSheetOrigin(OffersOrigin origin)
        => origin is OffersOrigin.Pullback or OffersOrigin.PremiumMidTrial;

    /// <summary>Re-confirms access when the app resumes.</summary>
    public void ConfirmOnResume()
    {
        ConfirmOnOpenAsync();
    }

    private async Task ConfirmOnOpenAsync()
    {
        // The screen and origin are captured before the await, so the answer can be matched
        // against what was showing when the read began.
        var openedScreen = Screen;
        var openedOrigin = OffersOrigin;
        try
        {
            var access = await account.Manager
                .GetAccessStateAsync(BravelyEntitlementReadKind.PaywallOpen).ConfigureAwait(false);

            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
            {
                // The customer moved on while the read was in flight; its answer belongs to another screen.
                if (Screen != openedScreen || OffersOrigin != openedOrigin)
                    return;
                ApplyAccess(access);
                AccessChanged?.Invoke(access);
                if (ConfirmedAccessClosesScreen(openedScreen, openedOrigin, access.Kind))
                    AccessIsNowRealRequested?.Invoke();
            });
        }
        catch
        {
        }
    }

    /// <summary>Shows the offer screen from the first card, remembering where the customer came from.</summary>
    public void ShowOffers(OffersOrigin origin)
    {
        OffersOrigin = origin;
        Show(MoneyScreen.Offers);
    }

    /// <summary>The first card's "See offers": the plans the cards describe.</summary>
    public void ChooseSeeOffers() => ShowOffers(OffersOrigin.SeeOffers);

    /// <summary>Expiry's "See offers", reached from the post-trial screen.
    /// </summary>
    public void ChooseExpirySeeOffers() => ShowOffers(OffersOrigin.ExpirySeeOffers);

    /// <summary>The nudge's "See plans": records the nudge as where the offer cards were reached from.
    /// </summary>
    public void ChooseNudgePlans() => OffersOrigin = OffersOrigin.NudgePlans;

    /// <summary>Returns to whichever screen the offer cards were reached from.</summary>
    public void OffersBack()
    {
        switch (OffersOrigin)
        {
            case OffersOrigin.ExpirySeeOffers:
                Show(MoneyScreen.Expiry);
                break;
            case OffersOrigin.NudgePlans:
                Show(MoneyScreen.Nudge);
                break;
            // The pullback and the mid-trial read: back dismisses the sheet.
            case OffersOrigin.Pullback:
            case OffersOrigin.PremiumMidTrial:
                AccessIsNowRealRequested?.Invoke();
                break;
            // The final wall's "See offers".
            case OffersOrigin.ExhaustedSeeOffers:
                Show(MoneyScreen.FinalWall);
                break;
            default:
                Show(MoneyScreen.Chooser);
                break;
        }
    }

    // ── State-screen commands ──────────────────────────────────────────────

    public void KeepTryingForFree()
    {
        AccessIsNowRealRequested?.Invoke();
    }

    public void Quit()
    {
        QuitRequested?.Invoke();
    }

    public void SignOut()
    {
        SignOutRequested?.Invoke();
    }

    // ── Chooser commands ───────────────────────────────────────────────────

    /// <summary>Shows a money screen, then re-confirms access and refreshes the served setup and the
    /// resolved screens, so no open shows a stale door.
    /// </summary>
    public void Show(MoneyScreen screen)
    {
        ErrorMessage = null;
        StatusMessage = null;
        // Setting the screen first lets ConfirmOnOpenAsync capture the new screen and origin as
        // its baseline.
        Screen = screen;
        ConfirmOnOpenAsync();
        RefreshServedSetupAsync();
        ResolveOfferScreensAsync();
    }

    // ── Trial commands ─────────────────────────────────────────────────────

    /// <summary>Starts the no-card trial, gated on the served setup opening that lane.</summary>
    public void StartNoCardTrial()
    {
        StartNoCardTrialAsync();
    }

    private async Task StartNoCardTrialAsync()
    {
        // The gate is read again at the moment of the call, because the served setup or access may
        // have changed since the button was shown.
        if (_isBusy || !TryNowAvailable) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            TrialGrantResult result;
            AccessState access;
            try
            {
                result = await account.Manager
                    .StartTrialAsync(BravelyTrialKind.NoCard, Guid.NewGuid().ToString(), null, account.InstallId)
                    .ConfigureAwait(false);
                access = await account.Manager
                    .GetAccessStateAsync(BravelyEntitlementReadKind.TrialStart).ConfigureAwait(false);
                await entitlements.RefreshAsync().ConfigureAwait(false);

                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    ApplyAccess(access);
                    AccessChanged?.Invoke(access);

                    // Both access kinds close the surface; either means the customer can use the
                    // app now.
                    if (access.Kind is AccessStateKind.NoCardTrialActive
                        or AccessStateKind.EntitledPurchase)
                    {
                        AccessIsNowRealRequested?.Invoke();
                        return;
                    }

                    // If the grant reports the account was already entitled, the surface closes
                    // without an error even though the access read did not confirm it.
                    ErrorMessage = result.AlreadyEntitled ? null : "We couldn't start that just now. Please try again.";
                    if (result.AlreadyEntitled)
                        AccessIsNowRealRequested?.Invoke();
                });
            }
            catch (Exception workEx)
            {
                DiagnosticLogBuffer.Shared.Warn("commerce", "Starting the 24-hour no-card trial failed", workEx);
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ErrorMessage = "We couldn't start that just now. Please try again.");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── Final-wall commands ────────────────────────────────────────────────

    /// <summary>Starts the extension offer, gated on the served setup, asserted again at this door in
    /// case the setup moved.
    /// </summary>
    public void ExtendTrial()
    {
        ExtendTrialAsync();
    }

    private async Task ExtendTrialAsync()
    {
        // The extension gate is checked again here for the same reason as the trial start.
        if (_isBusy || !ExtensionAvailable) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            TrialExtensionResult result;
            AccessState access;
            try
            {
                result = await account.Manager.ExtendTrialAsync(Guid.NewGuid().ToString()).ConfigureAwait(false);
                access = await account.Manager
                    .GetAccessStateAsync(BravelyEntitlementReadKind.SheetGate).ConfigureAwait(false);
                await entitlements.RefreshAsync().ConfigureAwait(false);

                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    ApplyAccess(access);
                    AccessChanged?.Invoke(access);

                    if (access.Kind is AccessStateKind.NoCardTrialActive
                        or AccessStateKind.EntitledPurchase)
                        AccessIsNowRealRequested?.Invoke();
                    // A declined extension with nothing left to offer lands on the wall.
                    else if (!result.Extended &&
                             access.Kind is AccessStateKind.Expired &&
                             !access.ExtensionAvailable)
                        Show(MoneyScreen.FinalWall);
                    else
                        ErrorMessage = "We couldn't add those hours just now. Please try again.";
                });
            }
            catch (Exception workEx)
            {
                DiagnosticLogBuffer.Shared.Warn("commerce", "Extending the 24-hour no-card trial failed", workEx);
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => ErrorMessage = "We couldn't add those hours just now. Please try again.");
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── Purchase commands ──────────────────────────────────────────────────

    /// <summary>Buys the plan behind the card a slot copy names.</summary>
    public async Task BuySlotAsync(OfferSlotCopy copy)
    {
        // A copy the ledger cannot match to a card ends the purchase silently, with no busy state
        // and no message.
        var card = _cardLedger.CardFor(copy);
        if (card is null)
            return;
        await BuyAsync(card);
    }

    /// <summary>The plan the card ledger holds for a slot copy.
    /// </summary>
    internal string PlanFor(OfferSlotCopy copy) => _cardLedger.PlanFor(copy);

    private async Task SyncPurchasesAsync()
    {
        if (_isBusy) return;
        // The sign-in check comes before IsBusy is set, so an unsigned customer gets the message
        // without the command being disabled.
        if (!account.IsSignedIn)
        {
            StatusMessage = "Please sign in first.";
            return;
        }

        IsBusy = true;
        StatusMessage = "Syncing your purchases…";

        try
        {
            // A pending pay-first checkout is consumed before the refreshes, so the access read
            // below can reflect it.
            await PayFirstCheckoutService.TryConsumeAsync(account, analytics);
            await account.RefreshIsProAsync(reason: BravelyEntitlementReadKind.PurchaseReturn);
            await entitlements.RefreshAsync();
            var access = await account.Manager
                .GetAccessStateAsync(BravelyEntitlementReadKind.PurchaseReturn).ConfigureAwait(false);

            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
            {
                ApplyAccess(access);
                AccessChanged?.Invoke(access);
                if (access.Kind is AccessStateKind.NoCardTrialActive
                    or AccessStateKind.EntitledPurchase)
                {
                    analytics.Track("subscription_restored");
                    StatusMessage = null;
                    AccessIsNowRealRequested?.Invoke();
                }
                else
                {
                    StatusMessage = "No active purchase found on this account.";
                }
            });
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task BuyAsync(ResolvedOfferCard card)
    {
        if (_isBusy) return;

        var slot = card.Slot;
        var slotWire = slot.WireValue();

        // The plan travels with the card from the resolution that built it; a purchase resolves
        // through the card, never a parallel lookup that two screens could fill differently.
        var plan = _cardLedger.PlanFor(card.Copy);
        // This return comes before any busy flag or generation bump, so a card without a plan
        // leaves the paywall untouched.
        if (plan is null)
            return;

        // A run the customer steps away from must not, when it finally returns, clear the
        // busy state a run they started since then is using.
        var generation = ++_checkoutGeneration;

        IsBusy = true;
        BusySlot = slot;
        StatusMessage = null;

        try
        {
            analytics.Track("checkout_started", new Dictionary<string, object?>
            {
                ["slot"] = slotWire,
                ["offer_slot"] = slotWire,
                ["app_slug"] = "galvorix",
                ["plan"] = plan,
                ["offer_card"] = card.Id,
            });
            DiagnosticLogBuffer.Shared.Add("info", "checkout",
                $"Checkout started: plan={plan} card={card.Id}");

            var result = await account.StartCheckoutAsync(plan);

            // A cancelled checkout clears the status and tracks no failure event.
            if (result.WasCancelled)
            {
                StatusMessage = null;
                return;
            }

            // The checkout did not open. The service's own message is preferred, and a generic
            // line is used only when it gives none.
            if (!result.DidOpen)
            {
                StatusMessage = result.ErrorMessage ?? "Checkout is unavailable right now. Please try again.";
                analytics.Track("checkout_failed", new Dictionary<string, object?>
                {
                    ["slot"] = slotWire,
                    ["plan"] = plan,
                });
                return;
            }

            StatusMessage = "Complete your purchase in your browser. We'll activate your subscription automatically.";
            Activating = true;

            // The slot decides which entitlement the wait looks for. The cheap monthly plan maps
            // to galvorix_pro; best value and premium map to bravely_premium.
            var expectedEntitlement = ExpectedEntitlement(slot);
            var activated = await account.WaitForCheckoutActivationAsync(expectedEntitlement);

            if (activated)
            {
                await entitlements.RefreshAsync();

                var access = await account.Manager
                    .GetAccessStateAsync(BravelyEntitlementReadKind.PurchaseReturn).ConfigureAwait(false);

                analytics.Track("subscription_activated", new Dictionary<string, object?>
                {
                    ["slot"] = slotWire,
                    ["offer_slot"] = slotWire,
                    ["plan"] = plan,
                });

                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    ApplyAccess(access);
                    AccessChanged?.Invoke(access);
                    AccessIsNowRealRequested?.Invoke();
                });
            }
            else
            {
                // The activation did not arrive within the wait. The purchase may still complete
                // later, and RearmActivationPollIfPending or Sync purchases can pick it up then.
                StatusMessage =
                    "Still finishing up. Once your purchase completes, your subscription activates automatically. You can also use Sync purchases in Settings.";
                analytics.Track("checkout_activation_delayed", new Dictionary<string, object?>
                {
                    ["slot"] = slotWire,
                    ["plan"] = plan,
                });
            }
        }
        finally
        {
            // Only the newest run, and only if no hand-off to the background happened, clears
            // Activating, BusySlot and IsBusy. For example, run 3 is abandoned, which bumps the
            // counter to 4. Run 5 then starts. When run 3 finally returns, it sees 3 != 5 and
            // leaves run 5's busy state untouched.
            if (generation == _checkoutGeneration)
            {
                Activating = false;
                BusySlot = null;
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Hands an in-flight activation to the background when the customer leaves the purchase
    /// surface: clears the cards' busy state so the paywall is usable again, and bumps the
    /// generation so the abandoned run's own <c>finally</c> won't also clear it.
    /// </summary>
    public void ContinueActivationInBackground()
    {
        // Activating is true only after the browser checkout has opened. Leaving earlier, while
        // the checkout is still starting or was cancelled, changes nothing here.
        if (!_activating) return;

        // The bump must happen before the flags clear, so the abandoned run's finally block fails
        // its generation check. Without it, that block could later clear a newer run's busy state.
        _checkoutGeneration++;
        Activating = false;
        BusySlot = null;
        IsBusy = false;
    }

    private int _checkoutGeneration;

    private CancellationTokenSource? _focusActivationCts;
    private static readonly TimeSpan RearmMinInterval = TimeSpan.FromSeconds(45);
    private DateTimeOffset _lastRearmUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Focus-gain re-arm: when the customer comes back to the app with an order still pending,
    /// confirm it in the background, rate-limited to once per <see cref="RearmMinInterval"/>.
    /// </summary>
    public void RearmActivationPollIfPending()
    {
        // No poll runs without a pending checkout, or once purchased access is already present.
        if (!account.CheckoutPending) return;
        if (account.HasPurchasedAccess) return;

        var now = DateTimeOffset.UtcNow;
        // The first call always passes, because the last re-arm starts at DateTimeOffset.MinValue.
        // After that, with a 45-second interval, a focus gain 30 seconds after a re-arm is skipped
        // and one at 50 seconds re-arms.
        if (now - _lastRearmUtc < RearmMinInterval) return;
        _lastRearmUtc = now;

        // Any earlier focus poll is cancelled first, so at most one background wait is tied to the
        // current token.
        _focusActivationCts?.Cancel();
        _focusActivationCts?.Dispose();
        _focusActivationCts = new CancellationTokenSource();
        var token = _focusActivationCts.Token;

        _ = Task.Run(async () =>
        {
            // A null expected entitlement is passed, so any activation counts. Cancellation is
            // checked again after the wait, so a poll cancelled while waiting never touches the
            // access state.
            if (!await account.WaitForCheckoutActivationAsync(null, token).ConfigureAwait(false)
                || token.IsCancellationRequested)
                return;
            await entitlements.RefreshAsync(token).ConfigureAwait(false);
            var verified = await account.Manager
                .GetAccessStateAsync(BravelyEntitlementReadKind.PurchaseReturn, token).ConfigureAwait(false);
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
            {
                ApplyAccess(verified);
                AccessChanged?.Invoke(verified);
                AccessIsNowRealRequested?.Invoke();
            });
        });
    }

    public void CancelActivationPoll()
    {
        _focusActivationCts?.Cancel();
        _focusActivationCts?.Dispose();
        _focusActivationCts = null;
    }

    /// <summary>
    /// Any slot not listed falls back to galvorix_pro.
    /// </summary>
    private static string ExpectedEntitlement(OfferSlot slot) => slot switch
    {
        OfferSlot.CheapMonthly => "galvorix_pro",
        OfferSlot.BestValue or OfferSlot.Premium => "bravely_premium",
        _ => "galvorix_pro",
    };
}
