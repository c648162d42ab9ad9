namespace GALVORIX;

public sealed partial class RevenueCatPaywallProvider
{
    private bool? _lastIdentitySnapshot;
    private bool? _lastRcSnapshot;

    // Reports a disagreement between the broker (ActivationService.HasActiveEntitlement) and the
    // ledger (IsProActive), suppressing repeats of the same pair of values.
    private void ReconcileWithIdentity(bool rcSourceJustRefreshed)
    {
        var identityPro = ActivationService.Instance.HasActiveEntitlement;
        var ledgerPro = IsProActive;

        bool shouldFire;
        lock (_gate)
        {
            // Fire only on a mismatch where at least one of the two current snapshot values is new
            // relative to the last recorded pair.
            shouldFire = identityPro != ledgerPro
                && (_lastIdentitySnapshot is not { } prevIdentity || _lastRcSnapshot is not { } prevRc
                    || prevIdentity != identityPro || prevRc != ledgerPro);
            // The pair is recorded even when the values agree. For example (true,false) fires, a
            // repeat stays silent, (true,true) is silent, and (true,false) then fires again.
            _lastIdentitySnapshot = identityPro;
            _lastRcSnapshot = ledgerPro;
        }

        if (shouldFire)
        {
            AnalyticsService.Instance.TrackEntitlementSourceMismatch(identityPro, ledgerPro, rcSourceJustRefreshed);
        }
    }
}
