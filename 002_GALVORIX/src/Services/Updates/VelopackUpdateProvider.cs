using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Versioning;
using Velopack;
using Velopack.Sources;

namespace GALVORIX.Services.Updates
{
    public sealed class VelopackUpdateProvider
    {
        private readonly UpdateManager _updateManager;
        private Timer _periodicTimer;

        /// <summary>
        /// The first check also waits one full interval; nothing fires straight after start-up.
        /// </summary>
        private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);

        private static string UpdateLogPath => Path.Combine(Constants.ConfigDir, "update.log");
        /// <summary>
        /// Lives in the config directory, so it outlasts the install it describes.
        /// </summary>
        private static string UpdateMarkerPath => Path.Combine(Constants.ConfigDir, "pending-update.json");

        public VelopackUpdateProvider()
        {
            Uri feedUrl = ResolveFeedUri();
            var source = new SimpleWebSource(feedUrl);

            // The recorded beta choice, or failing that the installed build's
            // own line, picks the channel the manager follows.
            bool useBeta = SettingsStore.ResolveBetaUpdates(InstalledIsPrerelease(source));
            var options = new UpdateOptions
            {
                AllowVersionDowngrade = UpdateChannelPolicy.AllowVersionDowngrade,
                ExplicitChannel = useBeta
                    ? "linux-beta"
                    : "linux",
            };
            // Every later check, download and apply goes through this manager and its channel.
            _updateManager = new UpdateManager(source, options);
            Log($"Update channel = {(useBeta ? "linux-beta" : "linux")}");
        }

        /// <summary>
        /// Whether the running build carries a semver pre-release tag, so it
        /// follows the beta channel until an explicit choice is recorded.
        /// Null when Velopack can't read the install (dev build).
        /// </summary>
        /// <param name="source">
        /// Optional feed source — the constructor hands over the one it
        /// already built instead of constructing a second.
        /// </param>
        public static bool? InstalledIsPrerelease(SimpleWebSource source = null)
        {
            try
            {
                // The constructor passes its own source, so a second source is built only for
                // callers that have none.
                var manager = new UpdateManager(source ?? new SimpleWebSource(ResolveFeedUri()));
                if (!manager.IsInstalled) return null;
                // Null both for an uninstalled build and for a missing current version, which the
                // channel policy treats as no signal.
                return manager.CurrentVersion?.IsPrerelease;
            }
            catch (Exception ex)
            {
                Log("Could not read the installed version.", ex);
            }
            return null;
        }

        public bool IsInstalled => _updateManager.IsInstalled;

        /// <summary>
        /// Reads Velopack's state directly with no guard, so a failure to read it reaches the
        /// caller.
        /// </summary>
        public string PendingRestartVersion =>
            _updateManager.UpdatePendingRestart?.Version?.ToString();

        // Periodic background checks only stage a download; restarting into
        // it waits for the user.
        public void StartPeriodicChecks()
        {
            // Called again, it replaces the earlier timer so checks never run twice.
            _periodicTimer?.Dispose();
            _periodicTimer = new Timer(
                _ => _ = CheckAndApplyAsync(),
                null,
                RecheckInterval,
                RecheckInterval);
        }

        public void StopPeriodicChecks()
        {
            _periodicTimer?.Dispose();
            _periodicTimer = null;
        }

        /// <summary>
        /// Reads the pending-restart asset. A false answer means the state is
        /// unreadable and must not be read as "nothing staged".
        /// </summary>
        private bool TryGetPendingRestart(out VelopackAsset pending)
        {
            try
            {
                pending = _updateManager.UpdatePendingRestart;
                return true;
            }
            catch (Exception ex)
            {
                Log("Could not read pending-restart state.", ex);
                pending = null;
                return false;
            }
        }

        /// <summary>
        /// Background check that stages an update without applying it;
        /// failures are logged.
        /// </summary>
        public async Task CheckAndApplyAsync()
        {
            try
            {
                await CheckAndStageAsync();
            }
            catch (Exception ex)
            {
                Log("Background update check failed.", ex);
            }
        }

        public async Task<string> CheckAndStageAsync()
        {
            if (!_updateManager.IsInstalled)
            {
                Log("Not installed via the updater — skipping update check.");
                return null;
            }

            // Ask the feed what, if anything, is newer than this build. Null
            // may still leave an earlier download staged.
            UpdateInfo updateInfo = await _updateManager.CheckForUpdatesAsync();
            // A null answer only means nothing newer; a download staged earlier may still await
            // restart.
            if (updateInfo == null)
            {
                if (!TryGetPendingRestart(out VelopackAsset stagedAsset))
                {
                    // Unreadable is not the same as nothing staged.
                    Log("Feed had nothing newer but the staged-update state could not be read.");
                    return null;
                }
                if (stagedAsset is not null)
                {
                    string stagedVersion = stagedAsset.Version?.ToString();
                    // A staged package that is this build with a different tag spelling is not
                    // reported as an update.
                    if (IsSameBaseVersion(InstalledVersionString(), stagedVersion))
                    {
                        Log($"Staged {stagedVersion} is the same build as installed — ignoring.");
                        return null;
                    }
                    Log($"Update {stagedVersion} already pending restart.");
                    return stagedVersion;
                }
                Log("No update available.");
                return null;
            }

            string currentVersion = InstalledVersionString();
            string nextVersion = updateInfo.TargetFullRelease.Version.ToString();
            // Guards against a feed that lists this very build under another pre-release tag.
            if (IsSameBaseVersion(currentVersion, nextVersion))
            {
                // Only the pre-release tag differs: the same build, nothing to stage.
                Log($"Feed offers {nextVersion} but {currentVersion} is the same build — staying put.");
                return null;
            }

            Log($"Update found - {nextVersion}");
            await _updateManager.DownloadUpdatesAsync(updateInfo);
            // Written only after the download finishes, so a failed download leaves no marker; a
            // later launch then tracks the install.
            WritePendingUpdateMarker(currentVersion, nextVersion);
            Log("Update staged, waiting for restart apply.");
            return nextVersion;
        }

        /// <summary>
        /// Interactive flavour of the update check. Returns a result the
        /// caller surfaces to the user.
        /// </summary>
        public async Task<UpdateCheckResult> CheckInteractiveAsync()
        {
            try
            {
                if (!_updateManager.IsInstalled)
                {
                    return new UpdateCheckResult(
                        UpdateCheckStatus.NotInstalled,
                        "Automatic updates are available when GALVORIX is installed from the official build. "
                        + "Grab the latest build to enable in-app updates.");
                }

                // Read before the feed call so each message below names the running build.
                string currentVersion = InstalledVersionString();

                UpdateInfo updateInfo;
                try
                {
                    updateInfo = await _updateManager.CheckForUpdatesAsync();
                }
                catch (Exception ex)
                {
                    Log("Interactive update check failed.", ex);
                    return new UpdateCheckResult(
                        UpdateCheckStatus.Failed,
                        "Couldn't check for updates right now. Please try again later.");
                }

                if (updateInfo == null)
                {
                    // Nothing newer on the feed, but an earlier download may
                    // still be staged; offer it instead of claiming the build
                    // is current.
                    if (!TryGetPendingRestart(out VelopackAsset stagedAsset))
                        return new UpdateCheckResult(
                            UpdateCheckStatus.Failed,
                            "Couldn't confirm whether an update is waiting to install. Please try again later.");

                    if (stagedAsset is not null)
                    {
                        string stagedVersion = stagedAsset.Version?.ToString();
                        // A null staged version still gets a readable label; since that label
                        // never matches a numeric core, it reads as an update ready to install.
                        string stagedLabel = stagedVersion ?? "the downloaded build";
                        // A staged package that is this very build is no update.
                        if (IsSameBaseVersion(currentVersion, stagedLabel))
                            return new UpdateCheckResult(
                                UpdateCheckStatus.UpToDate,
                                $"You're on the latest version ({currentVersion}).");

                        return new UpdateCheckResult(
                            UpdateCheckStatus.UpdateReady,
                            $"Version {stagedLabel} is ready — install it and restart now?",
                            stagedVersion);
                    }

                    return new UpdateCheckResult(
                        UpdateCheckStatus.UpToDate,
                        $"You're on the latest version ({currentVersion}).");
                }

                string newVersion = updateInfo.TargetFullRelease.Version.ToString();
                if (IsSameBaseVersion(currentVersion, newVersion))
                {
                    Log($"Feed offers {newVersion} but {currentVersion} is the same build — up to date.");
                    return new UpdateCheckResult(
                        UpdateCheckStatus.UpToDate,
                        $"You're on the latest version ({currentVersion}).");
                }

                // Download failures get their own message; anything else falls to the outer catch.
                try
                {
                    await _updateManager.DownloadUpdatesAsync(updateInfo);
                }
                catch (Exception ex)
                {
                    Log("Interactive update download failed.", ex);
                    return new UpdateCheckResult(
                        UpdateCheckStatus.Failed,
                        "Couldn't finish the update — please try again.");
                }

                // A failed marker write is logged and ignored: the update stays staged and only
                // the later tracking is lost.
                WritePendingUpdateMarker(currentVersion, newVersion);
                Log($"Interactive update staged - {currentVersion} -> {newVersion}");
                return new UpdateCheckResult(
                    UpdateCheckStatus.UpdateReady,
                    $"Version {newVersion} is ready — install it and restart now?",
                    newVersion);
            }
            catch (Exception ex)
            {
                Log("Interactive update run failed unexpectedly.", ex);
                return new UpdateCheckResult(
                    UpdateCheckStatus.Failed,
                    "Couldn't complete the update — please try again later.");
            }
        }

        /// <summary>
        /// Applies an already-staged update and restarts the app into it. Only
        /// ever called after the user explicitly agrees — never automatically.
        /// </summary>
        public bool InstallPendingAndRestart()
        {
            try
            {
                VelopackAsset pending = _updateManager.UpdatePendingRestart;
                if (pending == null)
                {
                    Log("Install requested but no update is staged.");
                    return false;
                }

                // Success is only reported once the hand-off to the updater
                // was registered; a failure is logged instead.
                _updateManager.WaitExitThenApplyUpdates(pending, false, true);
                Log($"Consented install registered for {pending.Version} — quitting to apply.");
                return true;
            }
            catch (Exception ex)
            {
                Log("Install-and-restart failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// The version this install is on: Velopack's own record, or the
        /// version compiled into the binary when Velopack can't be read
        /// (e.g. running from source).
        /// </summary>
        public string InstalledVersionString()
        {
            try
            {
                if (_updateManager.IsInstalled)
                {
                    Velopack.SemanticVersion installed = _updateManager.CurrentVersion;
                    if (installed != null)
                        return installed.ToFullString();
                }
            }
            catch
            {
                // fall through to the compiled-in version
            }
            // Also reached when Velopack's state cannot be read at all.
            return CurrentVersionString();
        }

        /// <summary>
        /// Whether two version labels denote the same build: equal numeric
        /// cores whose pre-release tags match, or where only one side carries
        /// a tag. Unreadable input never counts as the same build.
        /// </summary>
        public static bool IsSameBaseVersion(string a, string b)
        {
            (string coreA, string tagA, bool suffixA) = SplitStable(a);
            (string coreB, string tagB, bool suffixB) = SplitStable(b);
            // Cores must match exactly as text, so "1.0" and "1.0.0" are different builds.
            if (!suffixA || !suffixB || coreA.Length == 0 || coreA != coreB) return false;
            bool sameTag = string.Equals(tagA, tagB, StringComparison.OrdinalIgnoreCase);
            // "1.2.0" against "1.2.0-beta.1" counts as the same build; "1.2.0-beta.1" against
            // "1.2.0-beta.2" does not.
            bool mixed = (tagA.Length == 0) != (tagB.Length == 0);
            return sameTag || mixed;
        }

        /// <summary>
        /// Splits a version into its numeric core and its semver pre-release
        /// tag (1.0.1-beta.1), dropping any build metadata.
        /// <paramref name="known"/> turns off when the string is empty, so
        /// unreadable input never reads as “same build”.
        /// </summary>
        internal static (string core, string suffix, bool known) SplitStable(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return (string.Empty, string.Empty, false);
            string core = s.Trim();
            int plus = core.IndexOf('+');
            if (plus >= 0) core = core.Substring(0, plus);
            int hyphen = core.IndexOf('-');
            // An untagged version is known, with an empty tag.
            if (hyphen < 0) return (core, string.Empty, true);
            return (core.Substring(0, hyphen), core.Substring(hyphen + 1), true);
        }

        /// <summary>
        /// Runs Velopack's startup hooks before any other code; failures are
        /// logged.
        /// </summary>
        public static void HandleStartup(string[] args)
        {
            try
            {
                // Must run before any window or service starts, because Velopack's install and
                // update hooks may exit the process here.
                VelopackApp.Build().Run();
            }
            catch (Exception ex)
            {
                Log("Startup hook failed.", ex);
            }
        }

        /// <summary>
        /// A pending-update marker is left behind when a download is staged
        /// and tracked on a later launch only once the running version matches
        /// the staged target — marking an update "installed" for a build that
        /// never ran would be wrong.
        /// </summary>
        public static void TrackInstalledUpdateIfNeeded(AnalyticsService analytics)
        {
            try
            {
                string markerPath = UpdateMarkerPath;
                // No marker means no staged update was recorded, so this is the common fast path
                // on launch.
                if (!File.Exists(markerPath)) return;

                PendingUpdateMarker marker = JsonSerializer.Deserialize<PendingUpdateMarker>(
                    File.ReadAllText(markerPath));
                string current = CurrentVersionString();

                // IsSameBaseVersion, never !=: a tagged and an untagged
                // spelling of the same build both count as installed.
                if (!IsSameBaseVersion(marker?.ToVersion, current)) return;

                analytics.Track("update_installed", new Dictionary<string, object>
                {
                    ["from_version"] = marker.FromVersion ?? "",
                    ["to_version"] = marker.ToVersion ?? current,
                    ["install_channel"] = "velopack",
                });
                // Deleted only after tracking, so one install is reported once; if Track throws,
                // the marker stays and is tried again next launch.
                File.Delete(markerPath);
                Log($"Tracked installed update {marker.FromVersion} -> {marker.ToVersion}");
            }
            catch (Exception ex)
            {
                Log("Update marker read failed.", ex);
            }
        }

        public static string CurrentVersionString() => Constants.Version;
        private static Uri ResolveFeedUri()
        {
            string overrideUrl = Environment.GetEnvironmentVariable("GALVORIX_UPDATE_FEED_URL");
            // Only an absolute http or https URL is accepted; anything else falls back to the
            // default feed after a log line.
            if (!string.IsNullOrWhiteSpace(overrideUrl))
            {
                overrideUrl = overrideUrl.Trim();
                if (Uri.TryCreate(overrideUrl, UriKind.Absolute, out var overrideUri) &&
                    (overrideUri.Scheme == Uri.UriSchemeHttp || overrideUri.Scheme == Uri.UriSchemeHttps))
                {
                    Log($"Using feed override from GALVORIX_UPDATE_FEED_URL: {overrideUri}");
                    return overrideUri;
                }

                Log($"Invalid GALVORIX_UPDATE_FEED_URL value '{overrideUrl}', using default feed.");
            }

            return new Uri("https://updates.example/appcast/galvorix-linux");
        }

        private sealed class PendingUpdateMarker
        {
            public string FromVersion { get; set; }
            public string ToVersion { get; set; }
        }

        /// <summary>
        /// Overwrites any earlier marker, so only the most recent staged update is tracked.
        /// </summary>
        private static void WritePendingUpdateMarker(string fromVersion, string toVersion)
        {
            try
            {
                Directory.CreateDirectory(Constants.ConfigDir);
                File.WriteAllText(
                    UpdateMarkerPath,
                    JsonSerializer.Serialize(new PendingUpdateMarker
                    {
                        FromVersion = fromVersion,
                        ToVersion = toVersion,
                    }));
                Log($"Wrote pending update marker {fromVersion} -> {toVersion}");
            }
            catch (Exception ex)
            {
                Log("Update marker write failed.", ex);
            }
        }

        private static void Log(string message, Exception ex = null)
        {
            // The UTC round-trip timestamp keeps the log ordered across time zones.
            string line = $"{DateTime.UtcNow:O} {message}";
            try
            {
                Directory.CreateDirectory(Constants.ConfigDir);
                File.AppendAllText(UpdateLogPath, line + Environment.NewLine);
                if (ex != null) File.AppendAllText(UpdateLogPath, ex + Environment.NewLine);
            }
            catch
            {
                // Ignore logging failures for updater diagnostics.
            }
        }
    }

    /// <summary>
    /// Result of an interactive update check — what the caller should tell
    /// the user.
    /// </summary>
    public readonly record struct UpdateCheckResult(
        UpdateCheckStatus Status,
        string Message,
        string Version = null);
}
