using System;

namespace GALVORIX.Services.Updates
{
    /// <summary>
    /// Pure decisions governing which release feed the update manager follows
    /// and how versions compare across the stable/beta channels. Kept free of
    /// Velopack types so the policy stays directly unit-testable.
    /// </summary>
    public static class UpdateChannelPolicy
    {
        /// <summary>
        /// Following a channel must never install an older version, including moving from beta back
        /// to stable.
        /// </summary>
        public const bool AllowVersionDowngrade = false;

        /// <summary>
        /// The recorded choice wins; without one the install is tracked
        /// against whatever channel it was built from; null only when neither
        /// signal exists.
        /// </summary>
        public static bool? Resolve(bool? recordedChoice, bool? installedIsPrerelease)
            => recordedChoice ?? installedIsPrerelease;

        /// <summary>
        /// Whether a bare version string names a pre-release line, i.e. carries
        /// a non-empty semver hyphenated label (1.0.1-beta.1). Null when the
        /// string is empty, so unreadable input never looks like a decision.
        /// </summary>
        public static bool? IsPrerelease(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            string core = version.Trim();
            // Build metadata after '+' may itself contain hyphens, so it is cut off before the tag
            // is looked for.
            int plus = core.IndexOf('+');
            if (plus >= 0) core = core.Substring(0, plus);
            int hyphen = core.IndexOf('-');
            // A leading hyphen or a trailing bare hyphen does not count as a tag, so "-1" and
            // "1.0-" are both read as not pre-release.
            return hyphen > 0 && hyphen < core.Length - 1;
        }
    }
}
