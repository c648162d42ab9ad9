using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALVORIX
{
    /// <summary>
    /// Client-side analytics — fire-and-forget POSTs to PostHog's HTTP
    /// capture endpoint. Includes an in-process retention budget so a
    /// runaway UI loop can't burn through events.
    /// </summary>
    public sealed class AnalyticsService
    {
        // ── Coalesce / budget policy ──
        // Funnel events that are additionally mirrored to the identity service's
        // app-events endpoint.
        private static readonly HashSet<string> NativeFunnelEvents = new(StringComparer.Ordinal)
        {
            "app_first_opened",
            "app_relaunched",
            "login_screen_shown",
            "auth_started",
            "auth_completed",
            "auth_failed",
            "entitlement_refreshed",
            "entitlement_failed",
            "trial_started",
            "trial_blocked",
            "paywall_shown",
            "paywall_dismissed",
            "slot_viewed",
            "slot_selected",
            "checkout_started",
            "checkout_completed",
            "subscription_activated",
            "purchase_completed",
            "restore_started",
            "restore_completed",
            "restore_failed",
            "settings_viewed",
        };

        // Drop an identical (eventName + discriminators) more than once per 60s.
        private static readonly TimeSpan CoalesceWindow = TimeSpan.FromSeconds(60);
        // Steady-state cap 200 tokens, refill 1 token / 300ms (⇒ 200/min sustained,
        // never hits the cap in any healthy session). If a runaway loop drains it,
        // excess NON-essential events silently drop. Essential + meta always pass.
        private static readonly TimeSpan BudgetRefill = TimeSpan.FromMilliseconds(300);
        private const int BudgetMax = 200;
        // Discriminator props that make events distinct for coalescing; everything
        // else is part of the (eventName) key.
        private static readonly string[] CoalesceDiscriminators =
            { "slot", "source", "surface", "variant", "reason", "step", "plan", "trigger" };
        // Critical events are NEVER dropped by the budget or the coalescer.
        private static readonly HashSet<string> NeverDropEvents = new(StringComparer.Ordinal)
        {
            "purchase_completed", "subscription_activated", "checkout_completed",
            "auth_completed", "entitlement_refreshed",
        };

        private readonly object _throttleLock = new();
        private readonly Dictionary<string, DateTime> _lastEmitByName = new(StringComparer.Ordinal);
        private double _budgetTokens = BudgetMax;
        private DateTime _budgetLastRefillUtc = DateTime.UtcNow;

        // Coalesce id = canonical eventName + the stable present discriminators
        // (e.g. paywall_shown + source=feature_limit). Bounds dedup memory to the
        // few distinct combinations rather than millions of trip counters.
        private bool AllowEmit(string eventName, Dictionary<string, object>? properties)
        {
            // Names starting with "$" skip both the coalescer and the budget, so they never
            // consume tokens and never enter the dedup index.
            if (eventName.StartsWith("$", StringComparison.Ordinal)) return true; // meta bypasses
            // Critical events return before the lock, so they never take a token and never record
            // a timestamp; repeats of them within the window still pass.
            if (NeverDropEvents.Contains(eventName)) return true; // critical always ships

            // The key starts as the bare event name, so an event with none of the discriminators
            // present coalesces on its name alone.
            var key = eventName;
            if (properties != null)
            {
                // Discriminators are appended in the fixed array order, not dictionary order, so
                // the same property set always builds the same key.
                foreach (var dkey in CoalesceDiscriminators)
                {
                    // A discriminator whose value is null is left out, so a null value and a
                    // missing key produce the same coalesce key.
                    if (properties.TryGetValue(dkey, out var v) && v != null)
                        key += "|" + dkey + "=" + v;
                }
            }

            // Refill, coalesce check, token spend and timestamp write happen under one lock, so
            // concurrent captures cannot both pass on the last token or both slip past the window.
            lock (_throttleLock)
            {
                // UtcNow is used so local clock changes such as daylight saving do not stretch or
                // shrink the window.
                var now = DateTime.UtcNow;

                // 1. Token-bucket refill.
                var dt = now - _budgetLastRefillUtc;
                // A clock that stepped backwards gives a negative span; skipping it adds no tokens
                // and leaves the last refill time unchanged.
                if (dt > TimeSpan.Zero)
                {
                    // Tokens accrue fractionally, e.g. 450ms since the last refill adds 450 / 300
                    // = 1.5 tokens, capped at 200.
                    _budgetTokens = Math.Min(BudgetMax, _budgetTokens + dt.TotalMilliseconds / BudgetRefill.TotalMilliseconds);
                    // The refill time only advances when tokens were added, so no elapsed time is
                    // counted twice.
                    _budgetLastRefillUtc = now;
                }

                // 2. Coalesce identical event inside the window.
                if (_lastEmitByName.TryGetValue(key, out var last) && now - last < CoalesceWindow)
                    return false;

                // 3. Budget gate — out of tokens ⇒ drop.
                if (_budgetTokens < 1) return false;

                // A token is only spent once the event has passed the coalesce check, so coalesced
                // duplicates cost nothing.
                _budgetTokens -= 1;
                // The timestamp is stamped only for emitted events, so a budget drop does not
                // start a coalesce window for that key.
                _lastEmitByName[key] = now;

                // Bound the per-(event,discriminator) index so high-cardinality discriminators
                // can't grow memory forever (above 256 entries, drop those older than the window).
                if (_lastEmitByName.Count > 256)
                {
                    // The sweep only runs once there are more than 256 keys and removes only
                    // entries outside the window, so in-window keys survive and the count can stay
                    // above 256.
                    foreach (var stale in _lastEmitByName
                        .Where(kvp => now - kvp.Value >= CoalesceWindow)
                        .Select(kvp => kvp.Key)
                        .ToList())
                        _lastEmitByName.Remove(stale);
                }
                // True means the caller may send; the token and the window have already been
                // consumed for this key.
                return true;
            }
        }

        /// <summary>
        /// This is the shared instance for the whole app; the constructor is private, so the budget
        /// and dedup state are process-wide.
        /// </summary>
        public static readonly AnalyticsService Instance = new AnalyticsService();

        private readonly HttpClient _httpClient;

        /// <summary>
        /// App-level kill. When true, the singleton short-
        /// circuits <see cref="Capture"/> and <see cref="IdentifyAccount"/>.
        /// Persisted on <c>AppSettings.TelemetryOptOut</c> so the choice sticks
        /// across launches.
        /// </summary>
        public bool AnalyticsDisabled
        {
            // Reads through to the persisted setting on every call, so a change made elsewhere to
            // AppSettings takes effect on the next capture.
            get => AppSettings.Instance.TelemetryOptOut;
            set
            {
                // An unchanged value returns early and avoids a settings save.
                if (AppSettings.Instance.TelemetryOptOut == value) return;
                AppSettings.Instance.TelemetryOptOut = value;
                AppSettings.Instance.Save();
            }
        }

        private AnalyticsService()
        {
            // The 8-second timeout bounds each background POST, so a stalled endpoint cannot hold
            // a send forever; the UI thread never waits on it.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        }

        // ── Typed event helpers (single canonical wire shape) ────
        //
        // Convenience wrappers so call sites read as the semantic intent and
        // keep event names and properties consistent.

        public void TrackAppRelaunched()
        {
            Capture("app_relaunched", new()
            {
                ["is_pro"] = ActivationService.Instance.IsPro
            });
        }

        /// <summary>
        /// Fires <c>app_first_opened</c> once per install. Idempotent —
        /// only the first successful claim emits the event.
        /// </summary>
        public void EmitAppFirstOpenedIfNeeded()
        {
            // Only the caller that wins the claim goes on; every later call returns without
            // sending.
            if (!ActivationService.Instance.TryClaimFirstOpen()) return;

            // first_opened_at falls back to the current UTC time in round-trip ("o") format when
            // no install time is stored.
            var properties = new Dictionary<string, object>
            {
                ["role"] = "unified",
                ["first_opened_at"] = AppSettings.Instance.InstallFirstOpenedAt ?? DateTime.UtcNow.ToString("o"),
                ["os_version"] = Environment.OSVersion.VersionString,
            };
            // app_first_opened is also a funnel event, so a successful capture is mirrored to the
            // identity service as well.
            Capture("app_first_opened", properties);
        }

        public void TrackLoginScreenShown()
        {
            Capture("login_screen_shown");
        }

        public void TrackSlotViewed(string slot)
        {
            Capture("slot_viewed", new()
            {
                ["slot"] = slot ?? "",
                ["app_slug"] = "galvorix",
            });
        }

        public void TrackSlotSelected(string slot)
        {
            Capture("slot_selected", new()
            {
                ["slot"] = slot ?? "",
                ["app_slug"] = "galvorix",
            });
        }

        public void TrackSettingsViewed()
        {
            Capture("settings_viewed", new()
            {
                ["is_pro"] = ActivationService.Instance.IsPro
            });
        }

        public void TrackPaywallShown(string source)
        {
            Capture("paywall_shown", new()
            {
                ["trigger"] = source ?? "unknown"
            });
        }

        public void TrackPaywallDismissed(string source)
        {
            Capture("paywall_dismissed", new()
            {
                ["trigger"] = source ?? "unknown"
            });
        }

        public void TrackDocumentPasswordRequired()
        {
            Capture("document_password_required", new()
            {
                ["was_encrypted"] = true
            });
        }

        public void TrackDocumentUnlocked()
        {
            Capture("document_unlocked", new()
            {
                ["was_encrypted"] = true
            });
        }

        /// <summary>
        /// A blank or whitespace source is reported as "file_picker", matching the default.
        /// </summary>
        public void TrackDocumentOpened(int pageCount, bool wasEncrypted, string source = "file_picker")
        {
            Capture("document_opened", new()
            {
                ["page_count"] = pageCount,
                ["source"] = string.IsNullOrWhiteSpace(source) ? "file_picker" : source,
                ["was_encrypted"] = wasEncrypted
            });
        }

        public void TrackOcrStarted(int pageCount, string languageSet)
        {
            Capture("ocr_started", new()
            {
                ["page_count"] = pageCount,
                ["language_set"] = string.IsNullOrWhiteSpace(languageSet) ? "unknown" : languageSet
            });
        }

        public void TrackOcrCompleted(int pageCount, int ocrPageCount, int skippedPageCount, long durationMs)
        {
            Capture("ocr_completed", new()
            {
                ["page_count"] = pageCount,
                ["ocr_page_count"] = ocrPageCount,
                ["skipped_page_count"] = skippedPageCount,
                ["duration_ms"] = durationMs
            });
        }

        public void TrackOcrFailed(string reason)
        {
            Capture("ocr_failed", new()
            {
                ["reason"] = reason ?? "recognition_error"
            });
        }

        public void TrackSignatureDrawn()
        {
            Capture("signature_drawn");
        }

        public void TrackAnnotationAdded(string kind)
        {
            Capture("annotation_added", new()
            {
                ["kind"] = kind ?? "unknown"
            });
        }

        public void TrackFormFilled(int fieldCount)
        {
            Capture("form_filled", new()
            {
                ["field_count"] = fieldCount
            });
        }

        public void TrackSearchOpened()
        {
            Capture("search_opened");
        }

        /// <param name="resultBucket">Bucketed result count ("0","1-9","10-99","100+") — not raw, to
        /// avoid a high-cardinality property.</param>
        public void TrackSearchPerformed(string resultBucket)
        {
            // A null bucket is sent as "0", the no-results bucket.
            Capture("search_performed", new()
            {
                ["result_bucket"] = resultBucket ?? "0"
            });
        }

        /// <summary>A search ran but the open document has no text layer — an OCR
        /// nudge signal that text search just doesn't apply to image-based pages.</summary>
        public void TrackSearchNoTextLayer()
        {
            Capture("search_no_text_layer");
        }

        /// <param name="operation">e.g. "rotated", "deleted", "reordered", "reset".</param>
        public void TrackPagesOrganized(string operation)
        {
            Capture("pages_organized", new()
            {
                ["operation"] = operation ?? "unknown"
            });
        }

        public void TrackSendForSignatureInitiated(int recipientCount)
        {
            Capture("send_for_signature_initiated", new()
            {
                ["recipient_count"] = recipientCount
            });
        }

        public void TrackUpgradeClicked(string source)
        {
            Capture("upgrade_clicked", new()
            {
                ["source"] = source ?? "unknown"
            });
        }

        /// <summary>User clicked a specific plan CTA (monthly / yearly /
        /// lifetime) from a paywall. <paramref name="plan"/> is one of
        /// "monthly" / "yearly" / "lifetime"; <paramref name="source"/>
        /// identifies which surface the click came from ("standalone",
        /// "login_popover", "inline_paywall", etc.). Distinct from
        /// <see cref="TrackUpgradeClicked"/> which only fires the
        /// "open paywall" CTA.</summary>
        public void TrackPricingCtaClicked(string plan, string source)
        {
            // "source" is a coalesce discriminator, so clicks from different surfaces are not
            // merged with each other.
            Capture("pricing_cta_clicked", new()
            {
                ["plan"] = plan ?? "unspecified",
                ["source"] = source ?? "paywall_win"
            });
        }

        public void TrackAuthStarted(string reason)
        {
            Capture("auth_started", new()
            {
                ["reason"] = reason ?? "unknown"
            });
        }

        public void TrackAuthCompleted(string reason)
        {
            Capture("auth_completed", new()
            {
                ["reason"] = reason ?? "unknown"
            });
        }

        public void TrackAuthFailed(string reason, string source)
        {
            Capture("auth_failed", new()
            {
                ["reason"] = reason ?? "unknown",
                ["source"] = source ?? "unknown",
            });
        }

        /// <summary>
        /// "plan" and "slot" are both coalesce discriminators for this event.
        /// </summary>
        public void TrackCheckoutStarted(string plan)
        {
            Capture("checkout_started", new()
            {
                ["plan"] = plan ?? "unspecified",
                ["slot"] = Constants.SlotForPlan(plan),
                ["product_id"] = Constants.ProductIdForPlan(plan),
            });
        }

        public void TrackSubscriptionActivated(string plan)
        {
            Capture("subscription_activated", new()
            {
                ["plan"] = plan ?? "unknown",
                ["slot"] = Constants.SlotForPlan(plan),
                ["product_id"] = Constants.ProductIdForPlan(plan),
            });
        }

        public void TrackRestoreStarted()
        {
            Capture("restore_started");
        }

        public void TrackHistoryOpened()
        {
            Capture("history_opened");
        }

        public void TrackHistoryDownload()
        {
            Capture("history_download");
        }

        public void TrackTextEditUsed(string action)
        {
            Capture("text_edit_used", new()
            {
                ["action"] = action ?? "edit",
            });
        }

        public void TrackSignedCopyCloudToggle(bool on)
        {
            Capture("signed_copy_cloud_toggle", new()
            {
                ["on"] = on,
            });
        }

        public void TrackRestoreCompleted(bool active)
        {
            Capture("restore_completed", new()
            {
                ["active"] = active
            });
        }

        public void TrackEntitlementRefreshed(bool active, bool trialActive, bool subscriptionActive)
        {
            Capture("entitlement_refreshed", new()
            {
                ["active"] = active,
                ["trial_active"] = trialActive,
                ["subscription_active"] = subscriptionActive
            });
        }

        public void TrackUpdateInstalled(string fromVersion, string toVersion)
        {
            Capture("update_installed", new()
            {
                ["from_version"] = fromVersion ?? "",
                ["to_version"] = toVersion ?? "",
            });
        }

        /// <summary>The identity said the user may use the app but the
        /// RevenueCat entitlement did NOT confirm it.</summary>
        public void TrackEntitlementSourceMismatch(bool identityActive, bool revenuecatActive, bool rcJustRefreshed)
        {
            Capture("entitlement_source_mismatch", new()
            {
                ["identity_active"] = identityActive,
                ["revenuecat_active"] = revenuecatActive,
                ["rc_just_refreshed"] = rcJustRefreshed
            });
        }

        public void TrackRevenueCatLoginFailed(string reason)
        {
            Capture("revenuecat_login_failed", new() { ["reason"] = reason ?? "unknown" });
        }

        public void TrackRevenueCatRefreshFailed(string reason)
        {
            Capture("revenuecat_refresh_failed", new() { ["reason"] = reason ?? "unknown" });
        }

        /// <summary>
        /// Aliases the anonymous device distinct_id with the canonical
        /// <c>ba_*</c> account id so the device's events and the
        /// account resolve to one PostHog person.
        /// </summary>
        public void IdentifyAccount(string bravelyAccountId, string email)
        {
            // With no API key configured, identify is a no-op, the same as Capture.
            if (string.IsNullOrEmpty(Constants.AnalyticsApiKey)) return;
            if (AnalyticsDisabled) return;
            // The account id is trimmed, and a null, empty or all-whitespace id sends nothing.
            var baId = bravelyAccountId?.Trim() ?? "";
            if (string.IsNullOrEmpty(baId)) return;

            var deviceId = ActivationService.Instance.DeviceId;
            // Without a device id there is no anonymous id to merge into the account, so nothing
            // is sent.
            if (string.IsNullOrEmpty(deviceId)) return;

            var properties = new Dictionary<string, object>
            {
                ["$anon_distinct_id"] = deviceId,
                ["$os"] = "Windows",
                ["$app_version"] = AppVersion(),
                ["$lib"] = "galvorix-windows",
                // Stamp every person with their origin app.
                ["app_slug"] = "galvorix",
                ["platform"] = "windows",
                ["version"] = AppVersion(),
            };
            var installId = ActivationService.Instance.InstallId;
            if (!string.IsNullOrWhiteSpace(installId))
            {
                properties["install_id"] = installId;
            }

            // This payload goes straight to the capture endpoint and skips AllowEmit, so identify
            // is never coalesced or budget-limited.
            var payload = new Dictionary<string, object>
            {
                ["api_key"] = Constants.AnalyticsApiKey,
                ["event"] = "$identify",
                ["distinct_id"] = baId,
                ["properties"] = properties,
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
            };

            // Fire-and-forget: the caller returns at once and any failure is swallowed inside the
            // task.
            _ = Task.Run(async () =>
            {
                try
                {
                    var json = JsonSerializer.Serialize(payload);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var response = await _httpClient.PostAsync(
                        Constants.PostHogCaptureEndpoint, content);
                }
                catch (Exception)
                {
                    // Analytics must never crash the app.
                }
            });
        }

        /// <summary>
        /// Fires an event. Identity is the signed-in account id when
        /// available, otherwise the device id; signed-in users also get
        /// <c>bravely_account_id</c> stamped on the property map.
        /// </summary>
        public void Capture(string eventName, Dictionary<string, object>? properties = null)
        {
            // Checks run cheapest first; an early return here means nothing is sent and no budget
            // is spent.
            if (string.IsNullOrEmpty(Constants.AnalyticsApiKey)) return;
            if (AnalyticsDisabled) return;
            if (string.IsNullOrEmpty(eventName)) return;

            var bravelyAccountId = AuthenticatedAccountId();
            // A signed-in "ba_" account id wins over the device id, so an event is attributed to
            // the account once sign-in is seen.
            var distinctId = bravelyAccountId ?? ActivationService.Instance.DeviceId;
            if (string.IsNullOrEmpty(distinctId)) return;

            // Retention budget — silently drop over-budget events.
            if (!AllowEmit(eventName, properties)) return;

            var props = new Dictionary<string, object>
            {
                ["$os"] = "Windows",
                ["$os_version"] = Environment.OSVersion.VersionString,
                ["$app_version"] = AppVersion(),
                ["$lib"] = "galvorix-windows",
                ["$lib_version"] = AppVersion(),
                ["app_slug"] = "galvorix",
                ["platform"] = "windows",
                ["version"] = AppVersion(),
            };
            var installId = ActivationService.Instance.InstallId;
            if (!string.IsNullOrWhiteSpace(installId))
            {
                props["install_id"] = installId;
            }

            // Caller properties are merged after the defaults, so a caller key such as "version"
            // overwrites the default value.
            if (properties != null)
            {
                foreach (var kvp in properties)
                {
                    props[kvp.Key] = kvp.Value;
                }
            }
            // bravely_account_id is set last, so a caller can never override it.
            if (!string.IsNullOrWhiteSpace(bravelyAccountId))
            {
                props["bravely_account_id"] = bravelyAccountId;
            }

            // Non-meta events get the app prefix on the wire, e.g. "paywall_shown" becomes
            // "galvorix_paywall_shown"; "$" names are sent unchanged.
            var finalName = eventName.StartsWith("$", StringComparison.Ordinal) ? eventName : "galvorix_" + eventName;

            var payload = new Dictionary<string, object>
            {
                ["api_key"] = Constants.AnalyticsApiKey,
                ["event"] = finalName,
                ["distinct_id"] = distinctId,
                ["properties"] = props,
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
            };

            // The HTTP send runs off the calling thread; the mirror below is queued without
            // waiting for it, so the two requests are independent.
            _ = Task.Run(async () =>
            {
                try
                {
                    var json = JsonSerializer.Serialize(payload);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var response = await _httpClient.PostAsync(
                        Constants.PostHogCaptureEndpoint, content);
                }
                catch (Exception)
                {
                    // Analytics must never crash the app.
                }
            });
            // The mirror gets the unprefixed name and the same merged property map, and it only
            // runs for events that passed AllowEmit.
            MirrorNativeFunnelEvent(eventName, distinctId, props);
        }

        private void MirrorNativeFunnelEvent(
            string eventName,
            string distinctId,
            Dictionary<string, object> properties)
        {
            // Only names in NativeFunnelEvents are mirrored; the check is ordinal and
            // case-sensitive.
            if (!NativeFunnelEvents.Contains(eventName)) return;
            var payload = new Dictionary<string, object>
            {
                ["app_slug"] = "galvorix",
                ["platform"] = "windows",
                ["event"] = eventName,
                ["distinct_id"] = distinctId,
                ["app_version"] = AppVersion(),
                // All Windows app events report the Velopack channel.
                ["install_channel"] = "velopack",
                ["properties"] = properties,
            };
            // install_id is placed at the top level of the payload here, and also inside
            // properties when Capture added it.
            var installId = ActivationService.Instance.InstallId;
            if (!string.IsNullOrWhiteSpace(installId))
            {
                payload["install_id"] = installId;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var json = JsonSerializer.Serialize(payload);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var request = new HttpRequestMessage(
                        HttpMethod.Post,
                        "https://identity.example/api/app-events")
                    {
                        Content = content,
                    };
                    // The request is sent whether or not identity headers could be applied.
                    ActivationService.Instance.TryApplyIdentityHeaders(request);
                    using var response = await _httpClient.SendAsync(request);
                }
                catch (Exception)
                {
                    // Analytics must never crash the app.
                }
            });
        }

        private static string? AuthenticatedAccountId()
        {
            var accountId = ActivationService.Instance.BravelyAccountId;
            // Any id that is not signed in, blank, or lacking the "ba_" prefix is treated as
            // anonymous and returns null.
            if (!ActivationService.Instance.IsSignedIn ||
                string.IsNullOrWhiteSpace(accountId) ||
                !accountId.StartsWith("ba_", StringComparison.Ordinal))
            {
                return null;
            }
            return accountId;
        }

        private static string AppVersion()
        {
            try
            {
                // When the assembly has no version, "GALVORIX" is reported in its place; if reading
                // it throws, "0.0.0" is reported.
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "GALVORIX";
            }
            catch
            {
                return "0.0.0";
            }
        }
    }
}
