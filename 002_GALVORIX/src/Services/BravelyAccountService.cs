using System;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using BravelyAccount;
using BravelyAccount.Gtk;
using Bravely.RevenueCat;

namespace GALVORIX.Services;

/// <summary>
/// The customer account surface for the app, backed by the Bravely account library.
/// </summary>
public sealed class BravelyAccountService : IAsyncDisposable
{
    private const string AppSlug = "galvorix";

    /// <summary>
    /// The version of the Bravely account library this build is compiled against.
    /// </summary>
    internal const string BravelyAccountLibVersion = "0.11.0";

    private readonly BravelyAccountManager manager;
    // Keep a reference to the storage so the session token can be read directly.
    private readonly IBravelyStorage storage;
    private const string BasStorageKey = "bas.v1";
    private DateTimeOffset? lastValidatedUtc;

    private Task<bool>? activationLadder;
    private readonly object validationLock = new();
    private readonly object activationLock = new();
    /// <summary>True after a checkout opened in the browser, until purchased access shows up or the customer signs out.</summary>
    public bool CheckoutPending { get; private set; }

    private BravelyAccountService(BravelyAccountManager manager, IBravelyStorage storage)
    {
        this.manager = manager;
        this.storage = storage;
        manager.EntitlementsChanged += OnManagerEntitlementsChanged;
    }

    private void OnManagerEntitlementsChanged(object? sender, EntitlementsChangedEventArgs e)
    {
        // This runs on every entitlement change. It clears the pending flag only once purchased
        // access shows, never on a loss of access.
        if (this.HasPurchasedAccess) this.CheckoutPending = false;
    }

    /// <summary>
    /// Build the account service against the production configuration, restore any
    /// saved session and warm the offer setup in the background.
    /// </summary>
    public static async Task<BravelyAccountService> CreateAsync(CancellationToken ct = default)
    {
        var storage = new LinuxFileStorage(AppSlug);
        var config = BravelyConfig.Production(AppSlug, Constants.Version, BravelyAccountLibVersion);
        var manager = await BravelyAccountManager.CreateAsync(config, storage, ct: ct).ConfigureAwait(false);
        // This is enabled before the service exists, so the warm-up and OfferScreensNow see an
        // enabled store.
        manager.OfferSetup.Enabled = true;
        // Mint the install id up front; a failure is logged and never blocks the launch.
        try { await manager.EnsureInstallIdAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("boot", $"ensure_install_id_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}"); }
        var service = new BravelyAccountService(manager, storage);
        // Restore is awaited before CreateAsync returns. Callers then see a restored sign-in
        // state. A failed restore is logged, and the service is returned anyway.
        await service.RestoreAsync(ct).ConfigureAwait(false);
        // Warm the offer setup without waiting for it.
        _ = WarmOfferSetupAsync(manager);
        return service;
    }

    /// <summary>The offer screens, resolved right now.</summary>
    public global::BravelyAccount.Offer.ResolvedOfferScreens OfferScreensNow() =>
        GALVORIX.Onboarding.GalvorixOffers.Now(() =>
        {
            var store = manager.OfferSetup;
            // When the store is not pinned and has no fetched setup yet, the built-in screens are
            // shown instead of asking the store.
            return !store.IsPinned && store.Latest is null
                ? GALVORIX.Onboarding.GalvorixOffers.BuiltinScreens()
                : store.ScreensNow(GALVORIX.Onboarding.GalvorixOffers.Builtin);
        });

    /// <summary>
    /// The same resolution as <see cref="OfferScreensNow"/>, but waiting for the offer setup.
    /// </summary>
    public Task<global::BravelyAccount.Offer.ResolvedOfferScreens> OfferScreensAsync() =>
        GALVORIX.Onboarding.GalvorixOffers.ResolveAsync(() =>
            manager.OfferSetup.ScreensAsync(GALVORIX.Onboarding.GalvorixOffers.Builtin));

    // The launch read of the offer setup. A failure here changes nothing the customer sees.
    private static async Task WarmOfferSetupAsync(BravelyAccountManager manager)
    {
        try { await manager.OfferSetup.RefreshAsync().ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("boot", "The launch read of the offer setup failed", ex); }
    }

    /// <summary>The underlying library manager, for the settings dialog and entitlement reads.</summary>
    public BravelyAccountManager Manager => manager;

    /// <summary>The storage the Bravely token is kept in.</summary>
    public IBravelyStorage SecretStore => storage;

    /// <summary>True when a Bravely account is signed in locally.</summary>
    public bool IsSignedIn =>
        manager.CurrentState == BravelyAccountManager.State.SignedIn && manager.Account is not null;

    /// <summary>
    /// True when the library considers the account signed in or usable offline.
    /// </summary>
    public bool IsSignedInOrOffline => manager.IsSignedInOrOffline;

    /// <summary>True while this install has purchased access, without subscribing to manager events.</summary>
    public bool HasPurchasedAccess =>
        manager.AccessState.Kind == global::BravelyAccount.Onboarding.AccessStateKind.PurchasedStock;

    /// <summary>The signed-in account's email; null when signed out.</summary>
    public string? SignedInEmail => manager.Account?.Email;

    /// <summary>The Bravely account id; the authority the backend links identities to.</summary>
    public string? BravelyAccountId => manager.Account?.BravelyAccountId;

    /// <summary>The stable Bravely install id, for identifying this install to the backend.</summary>
    public string InstallId => manager.InstallId;

    /// <summary>The signed-in Bravely web session token; null when signed out.</summary>
    public async Task<string?> GetSessionTokenAsync(CancellationToken ct = default)
    {
        // Being signed out returns null without touching storage. A failed read is logged and also
        // returns null, so callers cannot tell the two apart.
        if (!IsSignedIn) return null;
        try
        {
            var raw = await storage.GetSecretAsync(BasStorageKey, ct).ConfigureAwait(false);
            if (raw is null) return null;
            var token = Encoding.UTF8.GetString(raw);
            // A blank or whitespace token counts as no session.
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("session", $"get_session_token_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}");
            return null;
        }
    }

    /// <summary>Maps GALVORIX's provider hint to the library's enum; <c>null</c> for none.</summary>
    public static OAuthClient.ProviderHint? MapProvider(AuthProvider provider) => provider switch
    {
        AuthProvider.Apple => OAuthClient.ProviderHint.Apple,
        AuthProvider.Google => OAuthClient.ProviderHint.Google,
        AuthProvider.Email => OAuthClient.ProviderHint.Email,
        _ => null,
    };

    /// <summary>Sign in through the browser-based account flow.</summary>
    public async Task<AuthResult> SignInAsync(AuthProvider? provider, CancellationToken ct = default)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var providerHint = provider?.ToString().ToLowerInvariant() ?? "none";
        try
        {
            var account = await manager.SignInAsync(ct, provider is { } p ? MapProvider(p) : null).ConfigureAwait(false);
            return AuthResult.Success(account.BravelyAccountId, account.Email);
        }
        catch (BravelyApiException ex)
        {
            // 408 here is the loopback timeout — name it precisely.
            DiagnosticFailureLog.LogAuthFailure(ex.StatusCode == 408 ? "loopback_timeout" : "api_exception",
                ex.StatusCode, ex.ServerError, ex.Message, ex.GetType().FullName, "sign_in", providerHint, Elapsed(startedAt));
            return AuthResult.Fail(ToCustomerSafeMessage(ex.StatusCode));
        }
        catch (OperationCanceledException ex)
        {
            DiagnosticFailureLog.LogAuthFailure("cancelled", exceptionType: ex.GetType().FullName,
                source: "sign_in", providerHint: providerHint, durationMs: Elapsed(startedAt));
            return AuthResult.Cancelled();
        }
        catch (Exception ex)
        {
            DiagnosticFailureLog.LogAuthFailure("exception", exceptionType: ex.GetType().FullName, errorDescription: ex.Message,
                source: "sign_in", providerHint: providerHint, durationMs: Elapsed(startedAt));
            return AuthResult.Fail("Sign-in didn't complete. Please try again.");
        }
    }

    /// <summary>
    /// Raised with the ID of the signed-in account when the customer signs out,
    /// before the sign-out itself runs.
    /// </summary>
    public event Action<string>? SignedOutAccount;

    /// <summary>
    /// Customer-initiated sign-out. A failure is logged, not thrown.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // Signing out or in again makes any pending checkout stale.
        CheckoutPending = false;
        // Read before manager.SignOutAsync, which would clear the account id. Handlers run
        // synchronously before the sign-out starts.
        var endedAccount = BravelyAccountId;

        // The id is read before sign-out clears it; a session without an account id is not reported.
        if (!string.IsNullOrEmpty(endedAccount)) SignedOutAccount?.Invoke(endedAccount);

        try { await manager.SignOutAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("session", $"sign_out_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}"); }
    }

    /// <summary>
    /// Refresh the entitlements from the server. True if they show an active GALVORIX
    /// entitlement; a signed-out answer is false, and a failed or unresolved refresh
    /// answers from the library's last known entitlements.
    /// </summary>
    public async Task<bool> RefreshIsProAsync(CancellationToken ct = default,
        BravelyEntitlementReadKind reason = BravelyEntitlementReadKind.StartupCheck)
    {
        if (!IsSignedIn) return false;
        try
        {
            var entitlements = await manager.GetEntitlementsAsync(forceRefresh: true, ct: ct, readReason: reason)
                .ConfigureAwait(false);
            // An unresolved read falls back to the account's last known entitlements
            // and does not count as a validation.
            if (!manager.LastEntitlementReadResolved) return HasPro(manager.Entitlements);
            lock (validationLock) lastValidatedUtc = DateTimeOffset.UtcNow;
            return HasPro(entitlements);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("entitlement", $"refresh_entitlements_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}");
            return HasPro(manager.Entitlements);
        }
    }

    /// <summary>
    /// One cross-device activation poll. A successful read is itself the
    /// validation evidence and stamps <see cref="LastValidatedUtc"/>.
    /// </summary>
    public async Task<ActivationPollRead> PollActivationOnceAsync(CancellationToken ct = default)
    {
        if (!IsSignedIn) return ActivationPollRead.Unavailable();
        var read = await manager.ReadForActivationPollAsync(ct).ConfigureAwait(false);
        if (read.Outcome == ActivationPollOutcome.Fresh)
        {
            lock (validationLock) lastValidatedUtc = DateTimeOffset.UtcNow;
        }
        return read;
    }

    /// <summary>True when any GALVORIX-relevant (active) plan is cached.</summary>
    public bool IsProCached => HasPro(manager.Entitlements);

    /// <summary>Active entitlement lookup keys cached for diagnostics; empty when signed out or none cached.</summary>
    public IReadOnlyList<string> ActiveEntitlements =>
        manager.Entitlements is { } all
            ? all.Where(e => e.Active && !string.IsNullOrWhiteSpace(e.LookupKey))
                .Select(e => e.LookupKey!).ToList()
            : Array.Empty<string>();

    /// <summary>When access was last verified against the server; null when never.</summary>
    public DateTimeOffset? LastValidatedUtc
    {
        get { lock (validationLock) return lastValidatedUtc; }
    }

    /// <summary>
    /// True if any active entitlement has one of the two Pro keys. An empty or null list is false.
    /// </summary>
    private static bool HasPro(IReadOnlyList<Entitlement>? entitlements)
    {
        if (entitlements is null) return false;
        foreach (var e in entitlements)
        {
            if (e.Active && IsProKey(e.LookupKey))
                return true;
        }
        return false;
    }

    // Bravely Premium includes the GALVORIX Pro key.
    private static bool IsProKey(string? lookupKey) =>
        string.Equals(lookupKey, "galvorix_pro", StringComparison.Ordinal)
        || string.Equals(lookupKey, "bravely_premium", StringComparison.Ordinal);

    /// <summary>Open a checkout for the plan in the default browser and report whether it opened.</summary>
    public async Task<CheckoutResult> StartCheckoutAsync(string plan, CancellationToken ct = default)
    {
        if (!IsSignedIn) return CheckoutResult.Fail("Please sign in first.");
        try
        {
            var request = new PaddlePlan
            {
                Plan = plan,
                PriceId = null,
                ReturnUrl = new Uri("https://vendor.example/galvorix"),
            };
            var url = await manager.OpenCheckoutAsync(request, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(url))
            {
                // The pending flag is set only when the browser actually opened. A returned URL
                // that cannot be launched leaves it false.
                if (PlatformLauncher.OpenUrl(url!)) { CheckoutPending = true; return CheckoutResult.Opened(); }
                DiagnosticFailureLog.LogCheckoutFailure("open_url", endpoint: "https://identity.vendor.example/api/checkout/sessions");
                return CheckoutResult.Fail("Couldn't open your browser. Please try again.");
            }
            DiagnosticFailureLog.LogCheckoutFailure("session_create", endpoint: "https://identity.vendor.example/api/checkout/sessions");
            return CheckoutResult.Fail("Checkout is unavailable right now. Please try again.");
        }
        catch (OperationCanceledException)
        {
            return CheckoutResult.Cancelled();
        }
        catch (BravelyApiException ex)
        {
            DiagnosticFailureLog.LogCheckoutFailure("session_create", ex.StatusCode, ex.ServerError,
                ex.GetType().FullName, "https://identity.vendor.example/api/checkout/sessions");
            return CheckoutResult.Fail(ToCustomerSafeMessage(ex.StatusCode));
        }
        catch (Exception ex)
        {
            DiagnosticFailureLog.LogCheckoutFailure("session_create", exceptionType: ex.GetType().FullName,
                endpoint: "https://identity.vendor.example/api/checkout/sessions");
            return CheckoutResult.Fail("Checkout is unavailable right now. Please try again.");
        }
    }

    /// <summary>
    /// Activation ladder after checkout: polls with backoff until purchased access shows
    /// up, the attempts or throttle budget run out, or the wait is cancelled.
    /// Hard ceiling: 120 s.
    /// </summary>
    public Task<bool> WaitForCheckoutActivationAsync(string? expectedEntitlement = null, CancellationToken ct = default)
    {
        // A subscriber who already bought is activated: nothing to wait for, and
        // no poll to start.
        if (HasPurchasedAccess) return Task.FromResult(true);
        // One ladder is shared, so concurrent callers do not start concurrent ladders.
        // A running ladder is reused.
        lock (activationLock)
        {
            // Returns the running ladder even when a different expectedEntitlement or token was
            // passed. The first caller's key and cancellation token govern it.
            if (activationLadder is { IsCompleted: false } running) return running;
            // The default key "galvorix_pro" is used only in the diagnostic log lines. The success
            // test is HasPurchasedAccess, not this key.
            var started = RunActivationLadderAsync(expectedEntitlement ?? "galvorix_pro", ct);
            activationLadder = started;
            return started;
        }
    }

    /// <summary>
    /// Ends on the first fresh read that shows purchased access. Otherwise it ends at 120 s, after
    /// 80 backoff attempts or after more than 160 throttle and storage ticks, whichever comes
    /// first. Cancellation returns the current access state and never throws.
    /// </summary>
    private async Task<bool> RunActivationLadderAsync(string expected, CancellationToken ct)
    {
        try
        {
            // Backoff in ms; the last step repeats.
            int[] backoffMs = { 300, 600, 1000, 1500, 1500, 1500 };
            var hardCeiling = TimeSpan.FromSeconds(120);
            var started = DateTimeOffset.UtcNow;
            int attempt = 0;
            int throttledTicks = 0;
            // A first wait of 500 ms before the first poll. The backoff waits then run 300, 600,
            // 1000 and 1500 ms. From the fourth attempt on, every wait is 1500 ms.
            try { await Task.Delay(500, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return HasPurchasedAccess; }

            while (!ct.IsCancellationRequested)
            {
                if (DateTimeOffset.UtcNow - started >= hardCeiling
                    || attempt >= 80
                    || throttledTicks > 160)
                {
                    // The limits are checked before each poll, so the last word is the cached
                    // access state. The decision never rests on one more read.
                    var hit = HasPurchasedAccess;
                    DiagnosticFailureLog.LogActivation(hit ? "activated" : "timeout",
                        serverError: hit ? null : "not_yet_entitled",
                        entitlementState: $"{expected}={(hit ? "active" : "inactive")}");
                    return hit;
                }

                ActivationPollRead read;
                try
                {
                    read = await PollActivationOnceAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return HasPurchasedAccess; }
                catch (Exception ex)
                {
                    DiagnosticFailureLog.LogActivation("poll_error",
                        serverError: ex.GetType().Name, entitlementState: $"{expected}=unknown");
                    read = ActivationPollRead.Unavailable();
                }

                if (read.Outcome == ActivationPollOutcome.Throttle)
                {
                    // A throttle counts against its own budget; it is not access evidence.
                    throttledTicks++;
                    // A Retry-After of zero or less becomes 300 ms, and anything above 2 s is cut
                    // to 2 s. For example, a 5 s Retry-After waits 2 s. At most 161 ticks of up to
                    // 2 s can still run into the 120 s ceiling.
                    var throttle = read.RetryAfter <= TimeSpan.Zero
                        ? TimeSpan.FromMilliseconds(300)
                        : read.RetryAfter;
                    if (throttle > TimeSpan.FromSeconds(2)) throttle = TimeSpan.FromSeconds(2);
                    try { await Task.Delay(throttle, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return HasPurchasedAccess; }
                    // Throttle ticks do not advance attempt. The backoff step stays where it was
                    // when polling resumes.
                    continue;
                }

                if (read.StorageUnavailable)
                {
                    // Not access evidence either way. The count above still ends the
                    // wait, so a secure store refusing forever proves nothing and the
                    // ladder cannot become a permanent force-read loop.
                    throttledTicks++;
                    try { await Task.Delay(300, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { return HasPurchasedAccess; }
                    continue;
                }

                // A fresh read on its own is not enough. The account must also show purchased
                // access right then. A fresh read without access falls through to the backoff.
                if (read.Outcome is ActivationPollOutcome.Fresh && HasPurchasedAccess)
                {
                    DiagnosticFailureLog.LogActivation("activated", entitlementState: $"{expected}=active");
                    return true;
                }
                // Stale/degraded/error is not activation evidence — keep polling
                // until the deadline, then report honestly.

                var idx = Math.Min(attempt, backoffMs.Length - 1);
                attempt++;
                try { await Task.Delay(backoffMs[idx], ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return HasPurchasedAccess; }
            }
            return HasPurchasedAccess;
        }
        finally
        {
            // Clear the ladder however it ends, so the next caller starts a fresh one.
            lock (activationLock) activationLadder = null;
        }
    }

    /// <summary>
    /// Open the subscription portal; when signed out or the portal is unavailable,
    /// open the account page instead.
    /// </summary>
    public async Task OpenManageSubscriptionAsync(CancellationToken ct = default)
    {
        string? url = null;
        if (IsSignedIn)
        {
            try
            {
                var portal = await manager.GetSubscriptionPortalUrlAsync(ct).ConfigureAwait(false);
                // A blank portal URL counts the same as none and falls back to the account page.
                if (!string.IsNullOrWhiteSpace(portal)) url = portal;
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("subscription", $"get_portal_url_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}");
            }
        }
        // A browser that fails to open is not reported to the caller.
        PlatformLauncher.OpenUrl(url ?? "https://vendor.example/account");
    }

    private async Task RestoreAsync(CancellationToken ct)
    {
        try
        {
            var result = await manager.RestoreWithResultAsync(ct).ConfigureAwait(false);
            // Surface the held-because-storage-unavailable case to diagnostics (no token bytes).
            if (result.Outcome == RestoreOutcome.HeldStorageUnavailable)
                DiagnosticLogBuffer.Shared.Info("restore", $"session_restore_held storageUnreadable={result.StorageUnreadable}");
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Info("restore", $"session_restore_failed exception={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}");
        }
    }

    /// <summary>
    /// Status codes without a case of their own, including 408 outside sign-in, get the generic
    /// message.
    /// </summary>
    private static string ToCustomerSafeMessage(int statusCode) => statusCode switch
    {
        401 => "Sign-in was declined. Please try again.",
        403 => "Please verify your email, then try again.",
        408 => "That took too long. Please try again.",
        _ => "Something went wrong. Please try again.",
    };

    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first, so no change raised during the manager's disposal reaches this
        // service.
        manager.EntitlementsChanged -= OnManagerEntitlementsChanged;
        await manager.DisposeAsync().ConfigureAwait(false);
    }

    private static long Elapsed(DateTimeOffset startedAt) =>
        (long)(DateTimeOffset.UtcNow - startedAt).TotalMilliseconds;
}
