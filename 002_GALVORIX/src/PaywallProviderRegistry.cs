namespace GALVORIX
{
    /// <summary>
    /// Single registry entry for the paywall provider. Returns the
    /// statically-built RevenueCat singleton.
    /// </summary>
    internal static class PaywallProviderRegistry
    {
        /// <summary>
        /// Every read returns the same RevenueCat instance; nothing is chosen at runtime.
        /// </summary>
        public static IPaywallProvider Current => RevenueCatPaywallProvider.Instance;
    }
}
