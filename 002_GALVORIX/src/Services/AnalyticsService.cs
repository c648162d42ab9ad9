/*
 * Sends product telemetry events to an analytics host's "/capture/" endpoint and also forwards a
 * fixed set of them to a separate app-events server. AnalyticsCatalog lists the logical event
 * names, and AnalyticsService holds the identity and opt-out state that every send reads. Track
 * adds the "galvorix_" prefix and picks the distinct id, then Capture merges the shared properties
 * and posts them. QueueAppEvent strips the prefix again and, when the name is in MirroredEvents,
 * posts a second payload. Both posts run as discarded background tasks that swallow failures, and
 * the telemetry opt-out setting stops both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALVORIX.Services;

public static class AnalyticsCatalog
{
    public const string DocumentProtected = "document_protected";

    /// <summary>
    /// Built lazily on each enumeration: authoring events, then parity events, then
    /// DocumentProtected. MirroredEvents reads it once to seed its set.
    /// </summary>
    public static IEnumerable<string> MirroredProductEvents
    {
        get
        {
            foreach (string eventName in AuthoringEvents) yield return eventName;
            foreach (string eventName in ParityEvents) yield return eventName;
            yield return DocumentProtected;
        }
    }

    /// <summary>
    /// Names are logical, without the "galvorix_" prefix that Track adds, and are matched
    /// ordinally, so case must agree exactly.
    /// </summary>
    public static IReadOnlyList<string> AuthoringEvents { get; } =
    [
        "document_created",
        "document_renamed",
        "text_placement_started",
        "text_placed",
        "text_line_break",
        "text_style_changed",
        "text_favorite_toggled",
        "text_box_resized",
        "text_lines_aligned_left",
        "text_pasted",
        "image_inserted",
        "image_cropped",
        "image_crop_reset",
        "picture_border_changed",
        "fields_detected",
        "field_review_started",
        "field_review_ended",
        "field_removed",
        "field_signed",
        "shape_added",
        "shape_style_changed"
    ];

    public static IReadOnlyList<string> ParityEvents { get; } =
    [
        "text_edit_used",
        "page_rotated",
        "pages_sidebar_toggled",
        "alignment_guides_toggled",
        "blank_page_inserted",
        "page_moved",
        "page_deleted",
        "pdfs_merged",
        "document_split",
        "ink_weight_changed",
        "annotation_deleted",
        "flattened_copy_saved"
    ];
}

public sealed class AnalyticsService
{
    private static readonly HttpClient Http = new();
    private readonly string apiKey;
    private readonly string host;
    private readonly string deviceId;
    /// <summary>
    /// Set only by Identify, and only to a value starting with "ba_". Once set, it replaces the
    /// device id as the distinct id and is added to every payload as bravely_account_id.
    /// </summary>
    private string? bravelyAccountId;
    /// <summary>
    /// In-memory copy of the "telemetryOptOut" setting. It is read once in the constructor and
    /// written back by the TelemetryEnabled setter.
    /// </summary>
    private bool optedOut;
    /// <summary>
    /// Seeded from the catalog, then the initializer adds the app lifecycle and billing events. The
    /// HashSet ignores duplicates, and matching is ordinal.
    /// </summary>
    private static readonly HashSet<string> MirroredEvents = new(AnalyticsCatalog.MirroredProductEvents, StringComparer.Ordinal)
    {
        "app_first_opened", "app_relaunched", "update_installed", "auth_started", "auth_failed",
        "trial_blocked", "checkout_started", "checkout_completed", "checkout_failed",
        "checkout_activation_delayed", "restore_started", "restore_completed", "restore_failed",
        "subscription_activated", "subscription_restored", "purchase_completed", "entitlement_refreshed",
        "entitlement_active", "entitlement_failed"
    };

    // GALVORIX_APP_EVENTS_URL (an absolute http or https URL) points the mirror at another server.
    private static readonly string AppEventsUrl = ServerAddress.Resolve("GALVORIX_APP_EVENTS_URL", "https://identity.vendor.example/api/app-events");

    internal static bool IsMirrored(string logicalEvent) => MirroredEvents.Contains(logicalEvent);

    public AnalyticsService(string apiKey, string host)
    {
        this.apiKey = apiKey ?? string.Empty;
        this.host = string.IsNullOrWhiteSpace(host) ? "https://us.i.posthog.com" : host.TrimEnd('/');
        deviceId = ResolveDeviceId();
        optedOut = SettingsStore.GetBool("telemetryOptOut", false);
    }

    /// <summary>
    /// Capture checks only the opt-out. The key check below gates only the capture post, not the
    /// mirrored post.
    /// </summary>
    public bool IsEnabled => IsKeyConfigured && !optedOut;
    public bool IsKeyConfigured => !IsPlaceholder(apiKey);
    public bool TelemetryEnabled
    {
        get => !optedOut;
        set
        {
            optedOut = !value;
            SettingsStore.SetBool("telemetryOptOut", optedOut);
        }
    }

    public string DeviceId => deviceId;
    public string? InstallId { get; set; }

    public void Identify(string? bravelyAccountId)
    {
        if (string.IsNullOrWhiteSpace(bravelyAccountId)) return;
        // An id without the "ba_" prefix is ignored, and any earlier account id stays in place.
        if (!bravelyAccountId.StartsWith("ba_", StringComparison.Ordinal)) return;
        this.bravelyAccountId = bravelyAccountId;
        // Links the device id to the account. It goes straight to Capture, so the "galvorix_" prefix
        // is not added.
        Capture("$identify", bravelyAccountId, new Dictionary<string, object?> { ["$anon_distinct_id"] = deviceId });
    }

    public void Track(string eventName, IDictionary<string, object?>? properties = null)
    {
        if (!TelemetryAllowed) return;
        // "galvorix_" is added unless it is already there or the name is a "$" event.
        // LogicalEventName strips it again for the mirror check.
        string name = eventName.StartsWith("galvorix_", StringComparison.Ordinal) || eventName.StartsWith("$", StringComparison.Ordinal)
            ? eventName
            : "galvorix_" + eventName;
        string distinctId = bravelyAccountId ?? deviceId;
        Capture(name, distinctId, properties);
    }

    /// <summary>
    /// When "installFirstOpenedAt" is already stored, the package marker is still called, but no
    /// event is tracked. Otherwise the timestamp is stored, and app_first_opened is tracked only if
    /// the package reports a first open.
    /// </summary>
    public async Task TrackAppFirstOpenedIfNeededAsync(BravelyAccount.IBravelyStorage storage)
    {
        try
        {
            // The package owns the once-per-physical-install marker. Never derive
            // that identity in Galvorix from app preferences, which an upgrade must
            // preserve or a reinstall may reset independently.
            if (SettingsStore.GetString("installFirstOpenedAt", null) is not null)
            {
                await BravelyAccount.BravelyInstallMetrics
                    .TryMarkFirstOpenAsync(storage)
                    .ConfigureAwait(false);
                return;
            }

            bool firstOpen = await BravelyAccount.BravelyInstallMetrics
                .TryMarkFirstOpenAsync(storage)
                .ConfigureAwait(false);
            // The same round-trip "o" string is both stored and sent as first_opened_at.
            string at = DateTime.UtcNow.ToString("o");
            SettingsStore.SetString("installFirstOpenedAt", at);
            if (!firstOpen) return;
            Track("app_first_opened", new Dictionary<string, object?>
            {
                ["first_opened_at"] = at,
                ["os_version"] = ResolveOsVersion(),
                ["install_channel"] = "velopack"
            });
        }
        catch
        {
            // Telemetry never disturbs the document workflow.
        }
    }

    private bool TelemetryAllowed => !optedOut;

    /// <summary>
    /// Properties are layered in order: fixed defaults, then the account and install ids, then the
    /// caller's properties. Later keys win, so a caller passing "install_channel" replaces
    /// "velopack".
    /// </summary>
    private void Capture(string eventName, string distinctId, IDictionary<string, object?>? properties)
    {
        if (!TelemetryAllowed) return;
        var merged = new Dictionary<string, object?>
        {
            ["$lib"] = "galvorix-linux",
            ["app"] = "galvorix",
            ["app_slug"] = "galvorix",
            ["platform"] = "linux",
            ["version"] = GALVORIX.Constants.Version,
            ["app_version"] = GALVORIX.Constants.Version,
            ["install_channel"] = "velopack"
        };
        if (bravelyAccountId is not null) merged["bravely_account_id"] = bravelyAccountId;
        if (!string.IsNullOrWhiteSpace(InstallId)) merged["install_id"] = InstallId;
        if (properties is not null)
        {
            foreach (var pair in properties) merged[pair.Key] = pair.Value;
        }

        // The discarded task runs after Capture returns. The mirror call below runs whether or not
        // the key is configured.
        if (IsKeyConfigured) _ = Task.Run(async () =>
        {
            try
            {
                string payload = JsonSerializer.Serialize(new
                {
                    api_key = apiKey,
                    @event = eventName,
                    distinct_id = distinctId,
                    properties = merged
                });
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                // The response is disposed unread, and its status is not checked.
                using var _ = await Http.PostAsync(host + "/capture/", content).ConfigureAwait(false);
            }
            catch
            {
                // Telemetry never disturbs the document workflow.
            }
        });

        // The merged properties, including caller keys, become the mirrored payload's properties.
        QueueAppEvent(distinctId, LogicalEventName(eventName), merged);
    }

    private void QueueAppEvent(string distinctId, string logicalEvent, IDictionary<string, object?> properties)
    {
        // For example, Track("checkout_started") is captured as "galvorix_checkout_started",
        // reduced back to "checkout_started", and mirrored. "$identify" is not in the set, so it
        // is never mirrored.
        if (!MirroredEvents.Contains(logicalEvent)) return;

        // Serialized on the calling thread before Task.Run, so occurred_at records the time of
        // queueing, not the time of sending.
        string payload = JsonSerializer.Serialize(new
        {
            @event = logicalEvent,
            event_type = logicalEvent,
            distinct_id = distinctId,
            app_slug = "galvorix",
            platform = "linux",
            version = GALVORIX.Constants.Version,
            app_version = GALVORIX.Constants.Version,
            install_id = InstallId,
            install_channel = "velopack",
            properties,
            occurred_at = DateTime.UtcNow.ToString("o")
        });
        _ = Task.Run(async () =>
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, AppEventsUrl)
                {
                    Content = new StringContent(payload, Encoding.UTF8, "application/json")
                };
                // TryAddWithoutValidation adds the custom headers without the client's header
                // parsing.
                request.Headers.TryAddWithoutValidation("X-Bravely-App-Slug", "galvorix");
                request.Headers.TryAddWithoutValidation("X-Bravely-Platform", "linux");
                request.Headers.TryAddWithoutValidation("X-Bravely-App-Version", GALVORIX.Constants.Version);
                using var _ = await Http.SendAsync(request).ConfigureAwait(false);
            }
            catch
            {
                // Telemetry never disturbs the document workflow.
            }
        });
    }

    /// <summary>
    /// Strips one leading "galvorix_". Other names, including "$" ones, pass through unchanged.
    /// </summary>
    private static string LogicalEventName(string eventName) =>
        !eventName.StartsWith("galvorix_", StringComparison.Ordinal)
            ? eventName
            : eventName["galvorix_".Length..];

    /// <summary>
    /// Returns the PRETTY_NAME value with surrounding quotes removed, so PRETTY_NAME="Example 1.0"
    /// gives Example 1.0. It falls back to OSDescription when the file is missing, has no such
    /// line, or cannot be read.
    /// </summary>
    private static string ResolveOsVersion()
    {
        try
        {
            if (File.Exists("/etc/os-release"))
                foreach (string line in File.ReadAllLines("/etc/os-release"))
                    if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                        return line["PRETTY_NAME=".Length..].Trim().Trim('"');
        }
        catch { }

        return System.Runtime.InteropServices.RuntimeInformation.OSDescription;
    }

    /// <summary>
    /// Reuses the stored id only if it starts with "dev_". Anything else is replaced and the file
    /// overwritten. If the directory or file cannot be used, a fresh id is returned unsaved, so it
    /// differs on every launch.
    /// </summary>
    private static string ResolveDeviceId()
    {
        try
        {
            Directory.CreateDirectory(GALVORIX.Constants.ConfigDir);
            string path = Path.Combine(GALVORIX.Constants.ConfigDir, "device-id");
            if (File.Exists(path))
            {
                string existing = File.ReadAllText(path).Trim();
                if (existing.StartsWith("dev_", StringComparison.Ordinal)) return existing;
            }
            // The "N" format gives 32 hex digits without hyphens.
            string created = "dev_" + Guid.NewGuid().ToString("N");
            File.WriteAllText(path, created);
            return created;
        }
        catch
        {
            return "dev_" + Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Null, blank, or containing "REPLACE_" or "YOUR_" in any case counts as a placeholder. In
    /// that case no capture post is sent.
    /// </summary>
    private static bool IsPlaceholder(string value) =>
        string.IsNullOrWhiteSpace(value) ||
        value.Contains("REPLACE_", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("YOUR_", StringComparison.OrdinalIgnoreCase);
}
