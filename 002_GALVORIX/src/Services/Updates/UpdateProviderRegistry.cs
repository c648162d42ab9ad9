namespace GALVORIX.Services.Updates
{
    /// <summary>
    /// Thin static facade over the Velopack provider; the registry holds no
    /// state of its own.
    /// </summary>
    internal static class UpdateProviderRegistry
    {
        /// <summary>
        /// Each call returns a new provider, which reads settings and the feed URL again.
        /// </summary>
        public static VelopackUpdateProvider Create() => new VelopackUpdateProvider();

        /// <summary>
        /// Forwarded as is; the provider logs startup failures instead of throwing.
        /// </summary>
        public static void HandleStartup(string[] args)
        {
            VelopackUpdateProvider.HandleStartup(args);
        }

        /// <summary>
        /// Safe to call on every launch: it returns early when no marker is present.
        /// </summary>
        public static void TrackInstalledUpdateIfNeeded(AnalyticsService analytics)
        {
            VelopackUpdateProvider.TrackInstalledUpdateIfNeeded(analytics);
        }

        public static string CurrentVersionString() => VelopackUpdateProvider.CurrentVersionString();
    }
}
