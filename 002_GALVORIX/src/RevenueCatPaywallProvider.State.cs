/*
 * Stores the latest customer snapshot with its Pro flag and fetch time, written together under
 * _gate and read through locked getters.
 */
using Bravely.RevenueCat;

namespace GALVORIX;

public sealed partial class RevenueCatPaywallProvider
{
    /// <summary>
    /// False for a null, empty or whitespace key, and in that case the constructor builds no
    /// client.
    /// </summary>
    public static bool LedgerConfigured => !string.IsNullOrWhiteSpace(RevenueCatPublicApiKey);
    private bool _isProActive;
    private CustomerInfo? _lastInfo;
    private DateTimeOffset? _lastFetchedAt;

    public bool IsProActive
    {
        get
        {
            lock (_gate)
                return _isProActive;
        }
    }

    public CustomerInfo? LastCustomerInfo
    {
        get
        {
            lock (_gate)
                return _lastInfo;
        }
    }

    private void ApplySnapshot(CustomerInfo info)
    {
        if (_client is null)
        {
            return;
        }

        // The entitlement check runs outside the lock. With no client, nothing is stored, so
        // IsProActive stays false.
        var isPro = _client.HasActiveProEntitlement(info);
        lock (_gate)
        {
            _isProActive = isPro;
            _lastInfo = info;
            // When the in-memory snapshot was last refreshed.
            _lastFetchedAt = DateTimeOffset.UtcNow;
        }
    }

    public event Action? Changed;
}
