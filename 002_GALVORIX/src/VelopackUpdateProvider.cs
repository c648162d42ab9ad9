/*
 * Wraps the Velopack UpdateManager to check a web feed for new releases, download them and apply
 * them on restart, either silently through a 12-hour timer or through confirm dialogs. Each path
 * first requires an installer-based install and respects an update already waiting for restart.
 * After a download it writes a small JSON marker with the old and new versions. On a later launch
 * TrackInstalledUpdateIfNeeded reads that marker, reports the upgrade to analytics and deletes it.
 * Every step is appended to a UTC-stamped log file, and logging failures are swallowed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace GALVORIX;

public sealed class VelopackUpdateProvider : IUpdateProvider
{
    private readonly UpdateManager _updateManager;
    /// <summary>
    /// Null until StartPeriodicChecks runs, and again after StopPeriodicChecks.
    /// </summary>
    private Timer? _periodicTimer;
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(12);
    private static readonly string UpdateLogPath = AppPaths.UpdateLogFile;
    private static readonly string UpdateMarkerDirectory = AppPaths.AppDataDirectory;
    private static readonly string UpdateMarkerPath = AppPaths.UpdateMarkerFile;

    /// <summary>
    /// The beta setting is read once here, so a change to it takes effect only in a new instance.
    /// </summary>
    public VelopackUpdateProvider()
    {
        var allowBeta = AppSettings.Instance.BetaUpdatesEnabled;

        // A null channel leaves Velopack on its default channel. Allowing downgrades lets a feed
        // whose newest release is lower than the running build still be offered as the update.
        var options = new UpdateOptions
        {
            ExplicitChannel = allowBeta ? "beta" : null,
            AllowVersionDowngrade = true,
        };

        _updateManager = new UpdateManager(
            new SimpleWebSource(ResolveUpdateFeedUri()),
            options);

        Log($"Update channel = {(allowBeta ? "beta" : "stable")}");
    }

    public bool IsInstalled => _updateManager.IsInstalled;
    public string? PendingRestartVersion => _updateManager.UpdatePendingRestart?.Version?.ToString();

    public void StartPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        // Due time and period are both 12 hours, so the first check runs 12 hours after this call,
        // not immediately. The previous timer is disposed first so two timers never run at once.
        // The returned task is discarded, which relies on CheckAndApplyAsync catching every
        // exception.
        _periodicTimer = new Timer(_ => _ = CheckAndApplyAsync(), null, RecheckInterval, RecheckInterval);
    }

    public void StopPeriodicChecks()
    {
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    public async Task CheckAndApplyAsync()
    {
        try
        {
            await CheckAndStageAsync();
        }
        catch (Exception ex)
        {
            Log("Update check failed.", ex);
        }
    }

    /// <summary>
    /// Returns the version that is staged or already pending, or null when not installed or no
    /// update exists. Exceptions are not caught here, so callers such as CheckAndApplyAsync must
    /// handle them.
    /// </summary>
    public async Task<string?> CheckAndStageAsync()
    {
        if (!_updateManager.IsInstalled)
        {
            Log("Not installed via the installer, skipping update check.");
            return null;
        }

        if (_updateManager.UpdatePendingRestart is not null)
        {
            Log($"Update {PendingRestartVersion} already pending restart.");
            return PendingRestartVersion;
        }

        var updateInfo = await _updateManager.CheckForUpdatesAsync();
        if (updateInfo is null)
        {
            Log("No update available.");
            return null;
        }

        // The current version is taken before downloading, so the marker records the version being
        // replaced.
        var currentVersion = CurrentVersionString();
        var nextVersion = updateInfo.TargetFullRelease.Version.ToString();
        Log($"Update found - {nextVersion}");
        await _updateManager.DownloadUpdatesAsync(updateInfo);
        // The marker is written only after a successful download, so a failed download leaves no
        // marker for the next launch to track.
        WritePendingUpdateMarker(currentVersion, nextVersion);
        Log("Update staged, waiting for restart apply.");
        return nextVersion;
    }

    /// <summary>
    /// Returns false when nothing can be applied. When an update is pending, ApplyUpdatesAndRestart
    /// hands off to Velopack to install it and relaunch with restartArgs. Failures are logged and
    /// rethrown to the caller.
    /// </summary>
    public bool TryApplyPendingUpdateAndRestart(params string[] restartArgs)
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                Log("Not installed via the installer, skipping pending update apply.");
                return false;
            }

            var pending = _updateManager.UpdatePendingRestart;
            if (pending is null)
            {
                return false;
            }

            Log($"Applying pending update {pending.Version} and restarting.");
            _updateManager.ApplyUpdatesAndRestart(pending, restartArgs);
            return true;
        }
        catch (Exception ex)
        {
            Log("Pending update apply failed.", ex);
            throw;
        }
    }

    public async Task CheckInteractiveAsync()
    {
        try
        {
            if (!_updateManager.IsInstalled)
            {
                GalvorixDialog.Alert(
                    owner: null,
                    title: "Updates unavailable",
                    message: "Automatic updates are only available when GALVORIX is installed via the official installer. " +
                             "Grab the latest build at https://updates.example/galvorix.");
                return;
            }

            if (_updateManager.UpdatePendingRestart is not null)
            {
                var pendingVersion = PendingRestartVersion ?? "the downloaded build";
                var relaunch = GalvorixDialog.Confirm(
                    owner: null,
                    title: "Update ready",
                    message: $"A downloaded update ({pendingVersion}) is ready to install.\n\nRestart GALVORIX now to finish applying it?",
                    confirmText: "Restart now",
                    cancelText: "Later",
                    destructive: false);

                if (!relaunch)
                {
                    return;
                }

                // The bool result is ignored. A thrown failure reaches the catch below and is
                // shown to the user.
                TryApplyPendingUpdateAndRestart();
                return;
            }

            var updateInfo = await _updateManager.CheckForUpdatesAsync();
            if (updateInfo is null)
            {
                GalvorixDialog.Alert(
                    owner: null,
                    title: "GALVORIX",
                    message: $"You're on the latest version ({CurrentVersionString()}).");
                return;
            }

            var currentVersion = CurrentVersionString();
            var newVersion = updateInfo.TargetFullRelease.Version.ToString();
            var confirm = GalvorixDialog.Confirm(
                owner: null,
                title: "Update available",
                message: $"A new version of GALVORIX is available:\n\n    Available: {newVersion}\n\nDownload and install now? The app will restart automatically.",
                confirmText: "Download & install",
                cancelText: "Later",
                destructive: false);

            if (!confirm)
            {
                return;
            }

            // Unlike CheckAndStageAsync, this path applies and restarts straight after staging
            // instead of waiting for the next restart.
            await _updateManager.DownloadUpdatesAsync(updateInfo);
            WritePendingUpdateMarker(currentVersion, newVersion);
            Log($"Interactive update staged - {currentVersion} -> {newVersion}");
            _updateManager.ApplyUpdatesAndRestart(updateInfo);
        }
        catch (Exception ex)
        {
            Log("Interactive check failed.", ex);
            GalvorixDialog.Alert(
                owner: null,
                title: "Update check failed",
                message: "Could not check for updates right now. Please try again later.",
                detail: ex.Message);
        }
    }

    /// <summary>
    /// Runs Velopack's startup hooks. Any exception is only logged, so app launch carries on.
    /// </summary>
    public static void HandleStartup()
    {
        try
        {
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            Log("Startup hook failed.", ex);
        }
    }

    /// <summary>
    /// Leaves the marker in place when it cannot be parsed or names a different version than the
    /// running build. For example, a marker with ToVersion "1.4.2" is tracked and deleted only when
    /// CurrentVersionString returns exactly "1.4.2".
    /// </summary>
    public static void TrackInstalledUpdateIfNeeded()
    {
        try
        {
            if (!File.Exists(UpdateMarkerPath))
            {
                return;
            }

            var marker = JsonSerializer.Deserialize<PendingUpdateMarker>(
                File.ReadAllText(UpdateMarkerPath));

            var currentVersion = CurrentVersionString();
            if (marker?.ToVersion != currentVersion)
            {
                return;
            }

            AnalyticsService.Instance.TrackUpdateInstalled(marker.FromVersion ?? "", marker.ToVersion ?? currentVersion);
            File.Delete(UpdateMarkerPath);
            Log($"Tracked installed update {marker.FromVersion} -> {marker.ToVersion}");
        }
        catch (Exception ex)
        {
            Log("Update marker read failed.", ex);
        }
    }

    public static string CurrentVersionString()
    {
        var executingVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return $"{executingVersion?.Major ?? 0}.{executingVersion?.Minor ?? 0}.{executingVersion?.Build ?? 0}";
    }

    private static Uri ResolveUpdateFeedUri()
    {
        const string overrideEnvKey = "GALVORIX_UPDATE_FEED_URL";
        const string defaultFeedUrl = "https://updates.example/appcast/galvorix-win/";

        var overrideUrl = Environment.GetEnvironmentVariable(overrideEnvKey);
        if (string.IsNullOrWhiteSpace(overrideUrl))
        {
            return new Uri(defaultFeedUrl);
        }

        overrideUrl = overrideUrl.Trim();
        if (Uri.TryCreate(overrideUrl, UriKind.Absolute, out var parsedUri) &&
            (parsedUri.Scheme == Uri.UriSchemeHttp || parsedUri.Scheme == Uri.UriSchemeHttps))
        {
            Log($"Using feed override from {overrideEnvKey}: {parsedUri}");
            return parsedUri;
        }

        Log($"Invalid {overrideEnvKey} value '{overrideUrl}', using default feed.");
        return new Uri(defaultFeedUrl);
    }

    /// <summary>
    /// Overwrites any earlier marker. Write errors are logged and not thrown, so staging still
    /// succeeds without tracking.
    /// </summary>
    private static void WritePendingUpdateMarker(string fromVersion, string toVersion)
    {
        try
        {
            Directory.CreateDirectory(UpdateMarkerDirectory);
            var marker = new PendingUpdateMarker
            {
                FromVersion = fromVersion,
                ToVersion = toVersion
            };
            File.WriteAllText(UpdateMarkerPath, JsonSerializer.Serialize(marker));
            Log($"Wrote pending update marker {fromVersion} -> {toVersion}");
        }
        catch (Exception ex)
        {
            Log("Update marker write failed.", ex);
        }
    }

    /// <summary>
    /// The timestamp uses the round-trip "O" format in UTC. A given exception is written on its own
    /// line using its full ToString text. The empty catch means logging never throws into update
    /// code.
    /// </summary>
    private static void Log(string message, Exception? ex = null)
    {
        var line = $"{DateTime.UtcNow:O} {message}";
        try
        {
            var dir = Path.GetDirectoryName(UpdateLogPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.AppendAllText(UpdateLogPath, line + Environment.NewLine);
            if (ex is not null)
            {
                File.AppendAllText(UpdateLogPath, ex + Environment.NewLine);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Serialized with System.Text.Json under its default property names. Either value may be null
    /// after deserialization.
    /// </summary>
    private sealed class PendingUpdateMarker
    {
        public string? FromVersion { get; set; }
        public string? ToVersion { get; set; }
    }
}
