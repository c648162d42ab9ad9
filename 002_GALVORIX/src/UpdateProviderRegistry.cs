namespace GALVORIX
{
    /// <summary>
    /// Single source of truth for which updater backs this Windows build.
    /// Every code path that needs an
    /// <see cref="IUpdateProvider"/> asks the registry instead of constructing
    /// a concrete one. There is exactly one provider per app, so no runtime
    /// selection logic is needed.
    /// </summary>
    internal static class UpdateProviderRegistry
    {
        public static IUpdateProvider Create()
        {
            // A new provider is built on each call; callers that need shared state must keep their
            // own reference.
            return new VelopackUpdateProvider();
        }

        /// <summary>
        /// Process-entry hook, forwarded to the Velopack provider.
        /// </summary>
        public static void HandleStartup()
        {
            // Forwards the process-entry hook straight to the Velopack provider and adds nothing
            // of its own.
            VelopackUpdateProvider.HandleStartup();
        }

        /// <summary>
        /// Forwards the installed-update tracking to the Velopack provider.
        /// </summary>
        public static void TrackInstalledUpdateIfNeeded()
        {
            // Tracking of an installed update is delegated in full to the Velopack provider.
            VelopackUpdateProvider.TrackInstalledUpdateIfNeeded();
        }

        /// <summary>
        /// Convenience accessor for the running version as reported by the
        /// Velopack provider.
        /// </summary>
        public static string CurrentVersionString()
        {
            // The version string comes from Velopack, not from assembly metadata, so it can differ
            // from AnalyticsService's app version.
            return VelopackUpdateProvider.CurrentVersionString();
        }
    }
}
