/*
 * Keeps a subscription client in step with the broker's signed-in account and merges the two
 * entitlement sources; the client exists only when the public key is non-blank. Client updates
 * pass through ApplySnapshot, then reconciliation, then Changed, while broker entitlement changes
 * start an identity sync. RefreshBothSourcesAsync runs the broker refresh alongside
 * RefreshSubscriptionLedgerAsync, which syncs identity before its fetch.
 */
using GALVORIX.Services;
using Bravely.RevenueCat;

namespace GALVORIX;

public sealed partial class RevenueCatPaywallProvider : IPaywallProvider
{
    private const string RevenueCatPublicApiKey = "YOUR_REVENUECAT_PUBLIC_API_KEY";

    private static RevenueCatPaywallProvider? _instance;

    public static RevenueCatPaywallProvider Instance => _instance ??= new RevenueCatPaywallProvider();
    private readonly RevenueCatClient? _client;
    private string? _lastBravelyAccountId;
    private readonly object _gate = new();

    private RevenueCatPaywallProvider()
    {
        if (LedgerConfigured)
        {
            _client = new RevenueCatClient(RevenueCatPublicApiKey, "galvorix");
            _client.CustomerInfoUpdated += (_, info) =>
            {
                // The snapshot is applied first so that ReconcileWithIdentity and Changed handlers
                // read the updated IsProActive.
                ApplySnapshot(info);
                ReconcileWithIdentity(true);
                Changed?.Invoke();
            };
        }

        // The returned task is discarded, so the broker event does not wait for the sync to
        // finish.
        ActivationService.Instance.EntitlementChanged += () => _ = SyncIdentityWithBrokerAsync();
    }

    // Logs the subscription client in or out so its identity follows the signed-in account.
    public async Task SyncIdentityWithBrokerAsync(CancellationToken ct = default)
    {
        if (_client is null)
        {
            return;
        }

        var accountId = ActivationService.Instance.BravelyAccountId;
        if (string.IsNullOrWhiteSpace(accountId))
        {
            // Broker signed out — release the scoped alias so the next user of this device doesn't land in
            // the old account's RC profile.
            lock (_gate)
            {
                // No account was synced, so there is nothing to log out, and repeated sign-out
                // notifications stop here.
                if (_lastBravelyAccountId is null)
                {
                    return;
                }

                _lastBravelyAccountId = null;
            }

            try
            {
                await _client.LogOutAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn(
                    "commerce", "RC LogOutAsync failed on sign-out path.", ex);
            }

            Changed?.Invoke();
            return;
        }

        lock (_gate)
        {
            if (string.Equals(_lastBravelyAccountId, accountId, StringComparison.Ordinal))
            {
                return;
            }

            // The id is recorded before the awaited login, so a concurrent call with the same id
            // returns early. It also stays recorded if the login throws.
            _lastBravelyAccountId = accountId;
        }

        try
        {
            await _client.LogInAsync(accountId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "commerce", "RC LogInAsync failed on SyncIdentityWithBrokerAsync.", ex);
            AnalyticsService.Instance.TrackRevenueCatLoginFailed(ex.GetType().Name);
        }
    }

    // Refreshes both the broker and the subscription ledger and returns whether either grants Pro.
    public async Task<bool> RefreshBothSourcesAsync(CancellationToken ct = default)
    {
        // Both sources are started unconditionally and evaluated into locals.
        var brokerTask = ActivationService.Instance.RefreshEntitlementsAsync();
        // Both tasks start before either is awaited, so the two refreshes overlap.
        var rcTask = RefreshSubscriptionLedgerAsync(ct);
        try
        {
            await Task.WhenAll(brokerTask, rcTask).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "commerce", "RefreshBothSourcesAsync: WhenAll threw unexpectedly; per-source catches may have missed.", ex);
        }

        // Results are read from current state, not from the task results. The flag passed to
        // ReconcileWithIdentity is true whenever the ledger task completes without faulting or
        // cancelling, including when it caught a fetch error and returned false.
        var brokerAfter = ActivationService.Instance.HasActiveEntitlement;
        var rcAfter = IsProActive;
        // Reconcile only after both awaits complete.
        ReconcileWithIdentity(rcTask.IsCompletedSuccessfully);
        // Pro if either source grants it: a broker value of false and a ledger value of true gives
        // true.
        return brokerAfter || rcAfter;
    }

    // Syncs the ledger identity with the broker, then force-fetches the customer info.
    public async Task<bool> RefreshSubscriptionLedgerAsync(CancellationToken ct = default)
    {
        if (_client is null)
        {
            return false;
        }

        // This runs first so the fetch is made for the broker's current account.
        await SyncIdentityWithBrokerAsync(ct).ConfigureAwait(false);

        try
        {
            await _client.GetCustomerInfoAsync(true, ct).ConfigureAwait(false);
            // The fetched info is discarded here; the result comes from IsProActive, which
            // ApplySnapshot sets from CustomerInfoUpdated.
            return IsProActive;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn(
                "commerce", "RC GetCustomerInfoAsync failed on RefreshSubscriptionLedgerAsync.", ex);
            AnalyticsService.Instance.TrackRevenueCatRefreshFailed(ex.GetType().Name);
            return false;
        }
    }

    public DateTimeOffset? LastFetchedAt
    {
        get
        {
            lock (_gate)
                return _lastFetchedAt;
        }
    }
}
