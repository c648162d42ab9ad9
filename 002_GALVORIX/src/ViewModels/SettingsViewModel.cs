using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;

namespace GALVORIX.ViewModels
{
    public sealed class SettingsViewModel : ViewModelBase
    {
        private const string DiagnosticConsentKey = "diagnosticsEnabled";
        private const string ErrorTelemetryConsentKey = "errorTelemetryEnabled";
        private const string VerboseDiagnosticsKey = "verboseDiagnostics";
        private const string VerboseDiagnosticsEnabledAtKey = "verboseDiagnosticsEnabledAt";
        private const double VerboseAutoOffHours = 24d;
        private const string DefaultOcrLanguage = "eng";
        private const string TesseractDataDirectoryName = "tessdata";
        private const string TesseractDataExtension = ".traineddata";

        private readonly BravelyAccountService account;
        private readonly EntitlementService entitlements;
        private readonly AnalyticsService analytics;
        private readonly DiagnosticUploader diagnostics;
        private Services.Updates.VelopackUpdateProvider _updateProvider;
        private Services.Updates.VelopackUpdateProvider _pendingInstallProvider;
        private string _statusMessage;
        private bool _isBusy;
        private bool _telemetryEnabled;
        private bool _betaUpdatesEnabled;
        private bool _diagnosticsEnabled;
        private bool _errorTelemetryEnabled;
        private bool _errorTelemetryNeedsFreshChoice;
        /// <summary>
        /// <c>true</c> when verbose diagnostic logging is currently active.
        /// Reflects the stored preference AND the 24-hour silent-expiry check
        /// — if verbose was enabled but its timestamp is older than 24 hours the
        /// field is forced to <c>false</c> on construction.
        /// </summary>
        private bool _verboseDiagnosticsEnabled;
        private bool _isSendingDiagnostic;
        private string _selectedOcrLanguage;
        private readonly SignSessionClient _api;

        /// <summary>
        /// Drives the non-blocking update banner: set once an update
        /// has downloaded, so the app can keep running while the prompt waits its
        /// turn to the front.
        /// </summary>
        private bool _updateReadyVisible;

        /// <summary>
        /// Single-flight guard for the install handoff: a click on
        /// Install can race the banner auto-popping, and the handoff both exits
        /// and (briefly) restarts the app, so it must run at most once.
        /// </summary>
        private bool _installing;

        /// <summary>
        /// Serializes the update flows. Each check constructs its own update
        /// provider and reassigns <see cref="_updateProvider"/>; without this gate
        /// two overlapping checks — Settings opens and immediately triggers the
        /// auto-check while a startup check is still in flight — would orphan one
        /// provider's download task and half-initialized state.
        /// </summary>
        private readonly SemaphoreSlim _updateGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Bound to the cloud-save checkbox. Defaults to ON to match the server's
        /// initial state — test mode may run third-party auth that doesn't surface
        /// prefs, and we don't want a brief OFF flash when no pref has been pulled.
        /// </summary>
        private bool _cloudSaveEnabled = true;

        public SettingsViewModel(
            BravelyAccountService account,
            EntitlementService entitlements,
            AnalyticsService analytics,
            (bool? Enabled, bool NeedsFreshChoice)? errorTelemetryConsent = null)
        {
            this.account = account;
            this.entitlements = entitlements;
            this.analytics = analytics;

            _telemetryEnabled = analytics.TelemetryEnabled;
            // Reflect what the channel actually resolves to (an explicit Beta build, or a
            // prior opt-in) rather than a value the user has to set up front.
            _betaUpdatesEnabled = Services.SettingsStore.ResolveBetaUpdates(
                Services.Updates.VelopackUpdateProvider.InstalledIsPrerelease());
            _diagnosticsEnabled = Services.SettingsStore.GetBool(DiagnosticConsentKey, true);
            // Mirror the durable SDK record; with no record on a device that first
            // reported the still-unconfirmed opt-out, fall back to the pref's true.
            _errorTelemetryEnabled = errorTelemetryConsent?.Enabled
                ?? Services.SettingsStore.GetBool(ErrorTelemetryConsentKey, true);
            // A record the SDK could not recover the opt-out choice from prompts a fresh
            // choice on the next do-you-want-us-to-share-errors request.
            _errorTelemetryNeedsFreshChoice = errorTelemetryConsent?.NeedsFreshChoice ?? false;
            // Only a definite SDK answer is written back to the local pref. A null value, meaning
            // no client or an unreadable record, leaves the stored value untouched, so a later
            // launch falls back to it.
            if (errorTelemetryConsent?.Enabled is bool recorded)
                Services.SettingsStore.SetBool(ErrorTelemetryConsentKey, recorded);
            _verboseDiagnosticsEnabled = IsVerboseActive();
            // Configure the ring-buffer threshold to match the persisted preference.
            // Without this, even with VerboseDiagnosticsEnabled=true the buffer keeps
            // dropping Debug logs at the default Info threshold.
            DiagnosticLogBuffer.Shared.MinLevel = _verboseDiagnosticsEnabled
                ? Services.BravelyLogLevel.Debug
                : Services.BravelyLogLevel.Info;

            AvailableOcrLanguages = LoadOcrLanguages();
            _selectedOcrLanguage = Services.SettingsStore.OcrLanguage;

            // Desktop callers always inject the shared service. Keep this standalone fallback
            // intact for tests and tools that construct the view model directly.
            diagnostics = DiagnosticsService.Shared?.Uploader ?? new DiagnosticUploader(
                ct => account.GetSessionTokenAsync(ct),
                () => _diagnosticsEnabled,
                null, null, null, null, null,
                (evt, props) => analytics.Track(evt, props));

            DefaultPdfApp = new DefaultPdfAppViewModel(analytics);
            // Detection spawns xdg-mime; keep it off the construction path.
            _ = DefaultPdfApp.RefreshAsync();

            // own client, not UploadService's. mixing the two would mean "saving cloud copy" and "uploading something" become the same thing,
            // which leaves any failure-isolation work elsewhere nowhere to land. signed copies don't belong on the doc-upload path
            _api = new SignSessionClient(ct => account.GetSessionTokenAsync(ct));

            // kept-fresh from the server so a change made on another device still shows here.
            // silent on error - test mode's provider auth may not expose prefs and OFF would be a half-lie
            _ = LoadCloudSavePrefAsync();

            RestorePurchasesCommand = new RelayCommand(RestoreAsync, () => !_isBusy);
            ManageSubscriptionCommand = new RelayCommand(() => account.OpenManageSubscriptionAsync(), () => !_isBusy);
            CheckForUpdatesCommand = new RelayCommand(CheckForUpdates);
            InstallUpdateCommand = new RelayCommand(InstallUpdate);
            DeferUpdateCommand = new RelayCommand(DeferUpdate);
            SignOutCommand = new RelayCommand(SignOutAsync, () => !_isBusy);
            SendDiagnosticReportCommand = new RelayCommand(SendDiagnosticReportAsync, () => !_isSendingDiagnostic);
            OpenPrivacyCommand = new RelayCommand(() => Services.PlatformLauncher.OpenUrl("https://tallow.example/privacy/galvorix"));
            OpenTermsCommand = new RelayCommand(() => Services.PlatformLauncher.OpenUrl("https://tallow.example/terms/galvorix"));
            OpenSupportCommand = new RelayCommand(() => Services.PlatformLauncher.OpenUrl("https://tallow.example/contact?app=galvorix"));
            OpenReportIssueCommand = new RelayCommand(() => Services.PlatformLauncher.OpenUrl("https://tallow.example/contact?app=galvorix&platform=linux&topic=bug"));
            BackCommand = new RelayCommand(() => CloseRequested?.Invoke());

            UpgradeCommand = new RelayCommand(() => UpgradeRequested?.Invoke());

            StartTrialCommand = new RelayCommand(
                StartTrialAsync,
                () => CanStartTrial);

            ManageDevicesCommand = new RelayCommand(() => Services.PlatformLauncher.OpenUrl("https://tallow.example/account"));
            ExportDataCommand = new RelayCommand(() => Services.PlatformLauncher.OpenUrl("https://tallow.example/account"));
            DeleteAccountCommand = new RelayCommand(() => Services.PlatformLauncher.OpenUrl("https://tallow.example/account"));
        }

        public bool IsEntitled => account.Manager.AccessState.Kind == BravelyAccount.Onboarding.AccessStateKind.Pro;

        public bool ShowUpgrade => !IsEntitled;

        /// <summary>
        /// Raised when the user asks to subscribe from anywhere in the app. The shell
        /// — which owns the overlay host — opens the purchase window in response.
        /// </summary>
        public event Action UpgradeRequested;

        public RelayCommand UpgradeCommand { get; }
        public RelayCommand StartTrialCommand { get; }

        /// <summary>
        /// This depends on _isBusy, which is why IsBusy raises change notifications for both this
        /// property and StartTrialCommand.
        /// </summary>
        public bool CanStartTrial => account.IsSignedIn && !IsEntitled && !_isBusy;

        public RelayCommand ManageDevicesCommand { get; }
        public RelayCommand ExportDataCommand { get; }
        public RelayCommand DeleteAccountCommand { get; }

        // Website checkout hand-off for a device that has signed in but is not entitled yet.
        private Task StartTrialAsync() => RunStartTrialAsync(
            account.IsSignedIn,
            plan => account.StartCheckoutAsync(plan),
            analytics.Track,
            message => StatusMessage = message,
            busy => IsBusy = busy);

        // TRIAL B: the purchase happens on the web (Helcim), not a StoreKit/Play sheet. Sign in on this
        // device first so the subscription lands on the right account, then open the web
        // checkout. No free trial — the charge is immediate.
        internal static async Task RunStartTrialAsync(
            bool signedIn,
            Func<string, Task<CheckoutResult>> startCheckout,
            Action<string, System.Collections.Generic.Dictionary<string, object>> track,
            Action<string> say,
            Action<bool> busy)
        {
            // A signed-out call returns before the busy flag is set, so the finally block never
            // runs and the busy state stays untouched.
            if (!signedIn)
            {
                say("Sign in with your Tallow Account first.");
                return;
            }

            busy(true);
            try
            {
                track("checkout_started", new System.Collections.Generic.Dictionary<string, object>
                {
                    ["slot"] = "HOOK",
                    ["offer_slot"] = "HOOK",
                    ["app_slug"] = "galvorix",
                    ["plan"] = "monthly",
                    ["source"] = "settings",
                });

                // ConfigureAwait(true) resumes on the captured context, so the say, track and busy
                // callbacks run on the UI thread when one is present.
                var result = await startCheckout("monthly").ConfigureAwait(true);

                if (result.WasCancelled)
                {
                    // User dismissed — leave the status label alone.
                    say(null);
                    return;
                }

                if (!result.DidOpen)
                {
                    // A server-provided error message takes priority. The generic text appears
                    // only when ErrorMessage is null.
                    say(result.ErrorMessage ?? "Checkout is unavailable right now. Please try again.");
                    track("checkout_failed", new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["slot"] = "HOOK",
                        ["plan"] = "monthly",
                    });
                    return;
                }

                say("Complete your purchase in your browser. We'll activate your subscription automatically.");
            }
            finally
            {
                // The busy flag is cleared on every path after it was set, including cancellation,
                // failure and an exception thrown by startCheckout.
                busy(false);
            }
        }

        public string AppName => "GALVORIX";
        public string VersionLabel => $"Version {Constants.Version}";

        /// <summary>
        /// The default-app row.
        /// </summary>
        public DefaultPdfAppViewModel DefaultPdfApp { get; }

        /// <summary>
        /// Record one appearance (light/dark) change. Desktop has no in-app
        /// toggle today — "dark" is the app's chosen theme
        /// — but the telemetry call lives here, in platform-neutral
        /// view-model space, so a future appearance control only needs to
        /// call this to stay in parity with the mobile apps without any
        /// per-platform telemetry code.
        /// </summary>
        public void TrackAppearanceChanged(bool isLight) =>
            analytics.Track("theme_changed", new Dictionary<string, object>
            {
                ["theme"] = isLight ? "light" : "dark",
                ["surface"] = "settings",
            });

        public string AboutTagline => "Edit, sign, and send PDFs. ASAP.";

        /// <summary>Tesseract languages present in the shipped tessdata folder, sorted by name.</summary>
        public IReadOnlyList<string> AvailableOcrLanguages { get; }

        public string AccountLabel => account.IsSignedIn
            ? account.SignedInEmail ?? "Signed in"
            : "Not signed in";

        public bool IsSignedIn => account.IsSignedIn;

        /// <summary>
        /// Trial counts as active here, but IsEntitled only accepts Pro. A trial user therefore
        /// sees "Subscription active" and is still offered Upgrade.
        /// </summary>
        public string SubscriptionStatusLabel => account.Manager.AccessState.Kind switch
        {
            BravelyAccount.Onboarding.AccessStateKind.Pro or BravelyAccount.Onboarding.AccessStateKind.Trial => "Subscription active",
            _ => "No active subscription",
        };

        public RelayCommand RestorePurchasesCommand { get; }
        public RelayCommand ManageSubscriptionCommand { get; }
        public RelayCommand CheckForUpdatesCommand { get; }
        public RelayCommand InstallUpdateCommand { get; }
        public RelayCommand DeferUpdateCommand { get; }
        public RelayCommand SignOutCommand { get; }
        public RelayCommand SendDiagnosticReportCommand { get; }
        public RelayCommand OpenPrivacyCommand { get; }
        public RelayCommand OpenTermsCommand { get; }
        public RelayCommand OpenSupportCommand { get; }
        public RelayCommand OpenReportIssueCommand { get; }
        public RelayCommand BackCommand { get; }

        public bool TelemetryEnabled
        {
            get => _telemetryEnabled;
            set
            {
                if (SetField(ref _telemetryEnabled, value))
                {
                    analytics.TelemetryEnabled = value;
                }
            }
        }

        public string TelemetryDescription =>
            "Share anonymous usage analytics to help improve GALVORIX. No document contents are ever collected.";

        /// <summary>
        /// The beta-updates toggle's label.
        /// </summary>
        public string BetaUpdatesLabel => "Install beta updates";

        /// <summary>
        /// The beta-updates toggle's body copy: wording that concedes
        /// things may break while no longer sounding as if every update breaks, and
        /// that spells out the one-way nature of the setting.
        /// </summary>
        public string BetaUpdatesDescription =>
            "New features land here first, and things may break occasionally. " +
            "Turning this off keeps any beta you already have until a stable release catches up.";

        /// <summary>
        /// Whether update discovery follows the beta channel.
        /// A change is persisted immediately — on Linux there is no settings window
        /// that could be abandoned with an unsaved toggle — and then triggers an
        /// immediate interactive check: switching channels is itself the user's
        /// request to look at what is on the other side right now.
        /// </summary>
        public bool BetaUpdatesEnabled
        {
            get => _betaUpdatesEnabled;
            set
            {
                if (SetField(ref _betaUpdatesEnabled, value))
                    _ = OnBetaUpdatesToggledAsync(value);
            }
        }

        private async Task OnBetaUpdatesToggledAsync(bool beta)
        {
            // The same store the provider resolves the channel from — id `betaUpdates`,
            // iOS-compatible wire value — so it is read back in this same session too.
            Services.SettingsStore.SetBool("betaUpdates", beta);
            analytics.Track("beta_updates_setting_changed", new Dictionary<string, object>
            {
                ["enabled"] = beta,
            });

            // Serialize this immediate interactive check with the startup check and
            // the Settings-opened auto-check so a download task is never orphaned.
            await _updateGate.WaitAsync();
            try
            {
                // Any download from the previous channel just became irrelevant — root
                // (Velopack) comparison is channel-blind, so a same-version beta/stable
                // pair would otherwise let a by-then-stale install handoff run
                // — and the banner must not keep prompting for it.
                _pendingInstallProvider = null;
                // This is hidden on the UI thread before the new check starts. The banner then
                // stays down for the whole check, even if the check fails and the catch block only
                // sets a status message.
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => UpdateReadyVisible = false);
                var provider = Services.Updates.UpdateProviderRegistry.Create();
                // The new provider replaces the old one before the check runs. A later
                // CheckForUpdates reuses this instance instead of the provider built for the
                // previous channel.
                _updateProvider = provider;
                var result = await provider.CheckInteractiveAsync();
                var ready = result.Status == Services.Updates.UpdateCheckStatus.UpdateReady;
                // The provider is recorded only when the check reports UpdateReady. Any other
                // status leaves the handle null, because it was cleared above.
                if (ready)
                    _pendingInstallProvider = provider;
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    StatusMessage = result.Message;
                    UpdateReadyVisible = ready;
                });
            }
            catch
            {
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(
                    () => StatusMessage = "Couldn't switch update channels right now. Please try again later.");
            }
            finally
            {
                _updateGate.Release();
            }
        }

        public string DiagnosticsSectionTitle => "Help & Diagnostics";
        public string SendDiagnosticLabel => IsSendingDiagnostic ? "Sending…" : "Send Diagnostic Report";
        // direct upload requires a server session-token. Surfacing "Send
        // Diagnostic Report" to a signed-out user would only ever result in
        // a hard error. Optional sign-in lives in App Settings → Account; gate
        // the button on IsSignedIn so the path forward is unambiguous.
        public bool DiagnosticButtonVisible => account.IsSignedIn;
        public bool DiagnosticSignedOutHintVisible => !account.IsSignedIn;
        public string DiagnosticSignedOutHint => "Sign in to send a diagnostic report.";
        public string DiagnosticsToggleLabel => "Send anonymous diagnostic reports when something goes wrong";
        public string DiagnosticsToggleDescription =>
            "Includes app version and OS version, plus recent app logs when available. Never includes the contents of your documents.";
        public string ErrorTelemetryToggleLabel => "Send anonymous error reports automatically";
        public bool ErrorTelemetryEnabled
        {
            get => _errorTelemetryEnabled;
            set
            {
                if (SetField(ref _errorTelemetryEnabled, value))
                {
                    // The pref is written before the SDK call. If the SDK call fails or has no
                    // client, the local pref still holds the choice, and the constructor falls
                    // back to it.
                    Services.SettingsStore.SetBool(ErrorTelemetryConsentKey, value);
                    // Flipping the toggle is itself a consent choice, so the stale-record
                    // prompt must not outlive it.
                    ErrorTelemetryNeedsFreshChoice = false;
                    // This runs fire-and-forget. Failures are only logged inside
                    // ApplyErrorTelemetryChoiceAsync, and the toggle is not rolled back.
                    _ = ApplyErrorTelemetryChoiceAsync(value);
                }
            }
        }

        /// <summary>
        /// <c>true</c> when the consent record was unreadable on this device
        /// and the preference is showing its assumed value rather than the user's last
        /// explicit choice. No analytics leave the app until the user answers with a real
        /// choice -- flipping this toggle switches reporting back on.
        /// </summary>
        public bool ErrorTelemetryNeedsFreshChoice
        {
            get => _errorTelemetryNeedsFreshChoice;
            private set => SetField(ref _errorTelemetryNeedsFreshChoice, value);
        }

        /// <summary>
        /// Reads the error-telemetry consent record the way the SDK itself does:
        /// an explicit opt-out only comes from a record the SDK
        /// could judge, and an unreadable record is reported separately instead of being
        /// guessed as opted-out -- a crash report must never vanish over a keyring race.
        /// No SDK client yet (the loader's first tick has not run) yields neither an
        /// opinion nor a stale record, so the preference keeps its own value.
        /// </summary>
        public static async Task<(bool? Enabled, bool NeedsFreshChoice)> ReadErrorTelemetryConsentAsync(
            CancellationToken ct = default)
        {
            try
            {
                var consent = BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared?.Consent;
                // When there is no SDK client yet, this returns neither an opinion nor a stale
                // flag, so the caller keeps the local pref's value.
                if (consent == null)
                    return (null, false);
                // The unreadable check comes first, so an unreadable record is never passed to
                // IsEnabledAsync and misread as an opt-out.
                if (await consent.IsUnreadableAsync(ct).ConfigureAwait(false))
                    return (null, true);
                return ((bool?)await consent.IsEnabledAsync(ct).ConfigureAwait(false), false);
            }
            catch (Exception ex)
            {
                Services.DiagnosticLogBuffer.Shared.Warn("settings", "Reading the error-telemetry consent state failed", ex);
                // Any exception is treated the same as "no client": no opinion and no prompt. A
                // failed read therefore never marks the choice as stale.
                return (null, false);
            }
        }

        /// <summary>
        /// Records the user's explicit choice with the SDK: switching
        /// reporting to on writes a fresh record, and switching it off confirms the opt-out
        /// through the server so it survives on other devices -- the local record alone
        /// would not.
        /// </summary>
        private static async Task ApplyErrorTelemetryChoiceAsync(bool enabled)
        {
            try
            {
                var consent = BravelyAccount.Diagnostics.ErrorFirehoseClient.Shared?.Consent;
                // With no client, the choice is kept only in the local pref written by the setter.
                // Nothing is replayed to the SDK later from here.
                if (consent == null)
                    return;
                if (enabled)
                    await consent.EnableAsync(CancellationToken.None).ConfigureAwait(false);
                else
                    await consent.ConfirmOptOutAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Services.DiagnosticLogBuffer.Shared.Warn("settings", "Recording the error-telemetry choice failed", ex);
            }
        }

        public string ErrorTelemetryToggleDescription =>
            !ErrorTelemetryNeedsFreshChoice
                ? "When something goes wrong, a brief technical summary -- including only error types, app version, and OS version -- is sent to help us improve the app. No document contents or personal information are ever included."
                : "We couldn't confirm your last choice on this device. Reports are paused until you choose again -- switch this on or off to set it.";

        /// <summary>
        /// Checkbox label. Copy is locked by product review — don't paraphrase.
        /// (Question 3 was approved with: "Save signed copies to my cloud library.")
        /// </summary>
        public string CloudSaveLabel => "Save signed copies to my cloud library";

        /// <summary>
        /// Secondary line under the checkbox, explaining when a signed copy is
        /// saved to the cloud.
        /// </summary>
        public string CloudSaveDescription =>
            "When a document you sent is signed — or you sign one yourself — a copy is saved to your Tallow account.";

        /// <summary>
        /// Bound to the cloud-save checkbox. Server is the single source of truth —
        /// every tick is a round-trip, and a failed server update rolls the box
        /// back. No offline cache to drift against.
        /// </summary>
        public bool CloudSaveEnabled
        {
            get => _cloudSaveEnabled;
            set
            {
                if (SetField(ref _cloudSaveEnabled, value))
                {
                    analytics.Track("signed_copy_cloud_toggle", new Dictionary<string, object>
                    {
                        ["on"] = value,
                    });
                    _ = PushCloudSavePrefAsync(value);
                }
            }
        }

        /// <summary>
        /// One-shot fetch when the view model is created. Mutates state on
        /// the GTK thread because the row is bound to AccountPage's UI.
        /// </summary>
        private async Task LoadCloudSavePrefAsync()
        {
            // When signed out, no fetch is made and the box keeps its default of true.
            if (!account.IsSignedIn) return;
            try
            {
                var prefs = await _api.GetPrefsAsync().ConfigureAwait(false);
                // The value is applied through the silent setter, so loading the server's value is
                // not counted as a user toggle and is not pushed back to the server.
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => SetCloudSaveSilently(prefs.SaveSignedToCloud));
            }
            catch (Exception ex)
            {
                // Leave the checkbox at its last-known value.
                Services.DiagnosticLogBuffer.Shared.Warn(
                    "settings", "cloud_save_pref_read_failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Pushes the new value to the server. If the call fails we revert the
        /// checkbox back to its prior value and say so in the status line — the
        /// user clearly meant something, but a half-applied state in the UI is
        /// worse than a retry they can do themselves.
        /// </summary>
        private async Task PushCloudSavePrefAsync(bool value)
        {
            // The sign-in state is checked when the value is pushed. A box ticked while signed out
            // snaps back instead of staying set only on the client.
            if (!account.IsSignedIn)
            {
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    // This restores the box to !value, the state before the click. It bypasses the
                    // setter, so the revert does not trigger a second analytics event or another
                    // push.
                    SetCloudSaveSilently(!value);
                    StatusMessage = "Sign in to change how signed copies are saved.";
                });
                return;
            }
            try
            {
                await _api.SetPrefsAsync(value).ConfigureAwait(false);
            }
            catch (Exception)
            {
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    SetCloudSaveSilently(!value);
                    StatusMessage = "Couldn't update that just now. Check your connection and try again.";
                });
            }
        }

        private void SetCloudSaveSilently(bool value)
        {
            // When the value is unchanged, no notification is raised, which avoids a redundant UI
            // refresh when the server value already matches.
            if (_cloudSaveEnabled == value) return;
            _cloudSaveEnabled = value;
            OnPropertyChanged(nameof(CloudSaveEnabled));
        }

        /// <summary>
        /// Persisted under the same key the shell reads, so the choice outlives a restart.
        /// </summary>
        public Tabs.NewDocumentPlacement NewDocumentPlacement
        {
            get => Tabs.NewDocumentPlacements.Stored(key => Services.SettingsStore.GetString(key, null));
            set
            {
                // The current value is read back from the store for comparison, so setting the
                // same placement writes nothing and raises no change.
                if (value == NewDocumentPlacement) return;
                Services.SettingsStore.SetString(
                    "galvorix.documents.openNewDocumentsIn",
                    Tabs.NewDocumentPlacements.RawValue(value));
                OnPropertyChanged(nameof(NewDocumentPlacement));
            }
        }

        public string SelectedOcrLanguage
        {
            get => _selectedOcrLanguage;
            set
            {
                // A null, empty or whitespace selection is stored as "eng". For example, "  "
                // becomes "eng", and the raw blank value is never persisted.
                var normalized = string.IsNullOrWhiteSpace(value) ? DefaultOcrLanguage : value;
                if (SetField(ref _selectedOcrLanguage, normalized))
                    Services.SettingsStore.OcrLanguage = normalized;
            }
        }

        public bool DiagnosticsEnabled
        {
            get => _diagnosticsEnabled;
            set
            {
                if (SetField(ref _diagnosticsEnabled, value))
                    Services.SettingsStore.SetBool(DiagnosticConsentKey, value);
            }
        }

        /// <summary>
        /// Whether verbose diagnostic logging is currently active.
        ///
        /// <para>
        /// The 24-hour auto-off is read-time, not a background timer: as soon as
        /// the stored timestamp is older than 24 hours this reports <c>false</c>,
        /// without a settings-UI revisit.
        /// </para>
        /// </summary>
        internal static bool IsVerboseActive()
        {
            if (!Services.SettingsStore.GetBool(VerboseDiagnosticsKey, false))
                return false;
            var stamp = Services.SettingsStore.GetString(VerboseDiagnosticsEnabledAtKey, null);
            // A missing or unparsable stamp turns verbose off even when the flag is true, so the
            // expiry cannot be bypassed by a flag written without a time.
            if (stamp is null || !DateTimeOffset.TryParse(stamp, out var when))
                return false;
            // The result is strictly less than 24 hours, so a stamp exactly 24 hours old reads as
            // off. A stamp in the future gives a negative span and counts as active. Timestamps
            // are written in round-trip "O" format, which TryParse reads back with its offset.
            return (DateTimeOffset.UtcNow - when).TotalHours < VerboseAutoOffHours;
        }

        /// <summary>
        /// Toggle label — mirrors the iOS / Android wording.
        /// </summary>
        public string VerboseDiagnosticsToggleLabel => "Enable verbose diagnostic logging (auto-off after 24 h)";

        /// <summary>
        /// Whether verbose diagnostic logging is active. Setting it to <c>true</c>
        /// updates the timestamp, persists both keys, AND updates the buffer's
        /// <c>MinLevel</c> so the next channel emit respects the change without
        /// requiring an app restart.
        /// </summary>
        public bool VerboseDiagnosticsEnabled
        {
            get => _verboseDiagnosticsEnabled;
            set
            {
                if (SetField(ref _verboseDiagnosticsEnabled, value))
                {
                    // This store write and the MinLevel change apply only to the view model's own
                    // setter. Expiry detected by IsVerboseActive at construction does not write
                    // the flag back to false.
                    Services.SettingsStore.SetBool(VerboseDiagnosticsKey, value);
                    if (value)
                        Services.SettingsStore.SetString(VerboseDiagnosticsEnabledAtKey, DateTimeOffset.UtcNow.ToString("O"));
                    DiagnosticLogBuffer.Shared.MinLevel = value
                        ? Services.BravelyLogLevel.Debug
                        : Services.BravelyLogLevel.Info;
                }
            }
        }

        // The trained data models shipped beside the app, sorted by name. Falls
        // back to English when none are found.
        private static IReadOnlyList<string> LoadOcrLanguages()
        {
            var directory = Path.Combine(AppContext.BaseDirectory, TesseractDataDirectoryName);
            var languages = Directory.Exists(directory)
                ? Directory.EnumerateFiles(directory, "*" + TesseractDataExtension)
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : Array.Empty<string>();
            // When the tessdata folder is missing or empty, this still returns a single "eng"
            // entry, so the language picker is never empty. The ordering is case-insensitive, so
            // "Deu" and "deu" sort together.
            return languages.Length == 0 ? new[] { DefaultOcrLanguage } : languages;
        }

        public bool IsSendingDiagnostic
        {
            get => _isSendingDiagnostic;
            private set
            {
                if (SetField(ref _isSendingDiagnostic, value))
                {
                    // The label and the command's enabled state both come from this flag and have
                    // no notification of their own.
                    OnPropertyChanged(nameof(SendDiagnosticLabel));
                    SendDiagnosticReportCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Raised on the UI thread when a Send-with-log (direct-upload) attempt
        /// completes, whether it succeeded or failed. Desktop has no alert surface
        /// in this dialog yet, so the parent window shows the outcome through its
        /// existing status area.
        /// </summary>
        public event Action<DiagnosticReportOutcome> DiagnosticResultReady;

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetField(ref _isBusy, value))
                {
                    RestorePurchasesCommand.RaiseCanExecuteChanged();
                    ManageSubscriptionCommand.RaiseCanExecuteChanged();
                    SignOutCommand.RaiseCanExecuteChanged();
                    StartTrialCommand.RaiseCanExecuteChanged();
                    // CanStartTrial is a computed property that reads _isBusy, so it has to be
                    // announced whenever the busy state changes.
                    OnPropertyChanged(nameof(CanStartTrial));
                }
            }
        }

        /// <summary>
        /// Raised after the user signs out, so the host window can navigate back
        /// or close (or present a full-screen sign-in). Sign-out is NOT gated on
        /// the doc-session prompt/save flow — see <see cref="SignOutAsync"/>.
        /// </summary>
        public event Action SignedOut;

        public event Action CloseRequested;

        /// <summary>
        /// Raised after a Restore Purchases run that actually refreshed the
        /// entitlement read model. The host reloads the currently open document so
        /// working copies minted under the previous access state are replaced
        /// (signed-copies-001 AC-SIGN-05); a plain entitlement refresh does not
        /// touch the session and does NOT raise this.
        /// </summary>
        public event Action EntitlementRefreshed;

        private async Task SendDiagnosticReportAsync()
        {
            // This stops re-entry when the method is invoked directly, not only through the
            // command's CanExecute check. Both check the same field.
            if (_isSendingDiagnostic) return;

            IsSendingDiagnostic = true;
            DiagnosticReportOutcome outcome;
            try
            {
                // In-app report posts the app-filtered log with auth so it
                // lands scoped to this user and app.
                // Requires a session-bearing call; the view must be gated on signed-in
                // state so this path is unreachable without a session-token.
                var result = await diagnostics.UploadManualAsync().ConfigureAwait(false);
                // When the upload returns null, this exits through the finally block only. The
                // busy flag is cleared, but DiagnosticResultReady is not raised, so the host sees
                // no outcome at all.
                if (result is null) return;
                Console.Error.WriteLine($"[GALVORIX] diagnostic report sent: {result}");
                outcome = DiagnosticReportOutcome.Success(result);
            }
            catch (InvalidOperationException ex)
            {
                Console.Error.WriteLine("[GALVORIX] diagnostic report not sent: signed out");
                outcome = DiagnosticReportOutcome.Failure(ex.Message);
            }
            catch (DiagnosticUploadException ex)
            {
                Console.Error.WriteLine("[GALVORIX] diagnostic report failed to send.");
                outcome = DiagnosticReportOutcome.Failure(ex.ServerError);
            }
            catch (Exception)
            {
                Console.Error.WriteLine("[GALVORIX] diagnostic report failed to send.");
                outcome = DiagnosticReportOutcome.Failure(null);
            }
            finally
            {
                // This runs on the UI thread because the setter raises PropertyChanged and
                // CanExecuteChanged, and the ConfigureAwait(false) above may have left the method
                // on a pool thread.
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => IsSendingDiagnostic = false);
            }
            // This is raised after the busy flag is cleared. A handler that reads
            // IsSendingDiagnostic or re-triggers the command therefore sees the idle state.
            await BravelyAccountGtk.UiDispatcher.InvokeAsync(() => DiagnosticResultReady?.Invoke(outcome));
        }

        private async Task RestoreAsync()
        {
            // A backend refresh does NOT flip Pro alone: a document's session
            // stays sealed under its open-time access state. The host reloads
            // the open document (EntitlementRefreshed) so working copies and
            // their rendered bitmaps are rebuilt under the new read model —
            // signed-copies-001 AC-SIGN-05.
            IsBusy = true;
            StatusMessage = "Restoring your purchase…";
            try
            {
                // This is checked after IsBusy and the "Restoring…" status are set, so the
                // signed-out message replaces that status and the finally block still clears the
                // busy flag.
                if (!account.IsSignedIn)
                {
                    StatusMessage = "Sign in first to restore your purchase.";
                    return;
                }

                // The account's Pro flag is refreshed before the entitlement service, and only the
                // account's result decides the message and the EntitlementRefreshed event.
                var isPro = await account.RefreshIsProAsync(default, BravelyAccount.BravelyEntitlementReadKind.Refresh);
                await entitlements.RefreshAsync();

                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(SubscriptionStatusLabel));

                    if (isPro)
                    {
                        StatusMessage = "Your purchase has been restored.";
                        analytics.Track("subscription_restored");
                        // This is raised only when the refresh reports Pro. A restore that finds
                        // nothing leaves the open document untouched.
                        EntitlementRefreshed?.Invoke();
                    }
                    else
                    {
                        StatusMessage = "No active purchase found on this account.";
                    }
                });
            }
            finally
            {
                // This runs without a UI dispatch, so it relies on the awaits above resuming on
                // the UI context, since they do not use ConfigureAwait(false).
                IsBusy = false;
            }
        }

        private async Task CheckForUpdates()
        {
            StatusMessage = "Checking for updates…";
            // A fresh check supersedes any earlier result — hide the previous
            // banner until this check discovers what (if anything) is ready.
            UpdateReadyVisible = false;
            // Serialize against the startup check and the other Settings-opened
            // auto-check: each check constructs its own update provider, and two
            // overlapping checks would orphan one provider's download task — or
            // leave a half-built provider still installing when StatusMessage
            // already reads "Up to date".
            await _updateGate.WaitAsync();
            try
            {
                // Reuses an existing provider instead of building a new one, so a download started
                // by an earlier check in this session stays attached to the handle that a later
                // install click acts on. The beta toggle path always replaces it, because a
                // provider built for the old channel is no longer relevant.
                var provider = _updateProvider ?? (_updateProvider = Services.Updates.UpdateProviderRegistry.Create());
                var result = await provider.CheckInteractiveAsync();
                // Only remember a pending install when one was genuinely downloaded;
                // "no update" / "not installed" must not leave a stale handle that a
                // later banner/install click could act on.
                _pendingInstallProvider = result.Status == Services.Updates.UpdateCheckStatus.UpdateReady ? provider : null;
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    StatusMessage = result.Message;
                    if (result.Status == Services.Updates.UpdateCheckStatus.UpdateReady)
                    {
                        UpdateReadyVisible = true;
                        analytics.Track("update_available", new Dictionary<string, object>
                        {
                            ["to_version"] = result.Version ?? string.Empty,
                        });
                    }
                    else if (result.Status == Services.Updates.UpdateCheckStatus.NotInstalled)
                    {
                        Services.PlatformLauncher.OpenUrl("https://tallow.example/galvorix");
                    }
                });
            }
            catch
            {
                await BravelyAccountGtk.UiDispatcher.InvokeAsync(
                    () => StatusMessage = "Couldn't check for updates right now. Please try again later.");
            }
            finally
            {
                _updateGate.Release();
            }
        }

        /// <summary>
        /// <c>true</c> once a downloaded update is waiting for the user's
        /// go-ahead. The app keeps running until then; the actual
        /// restart waits until the document is safely saved.
        /// </summary>
        public bool UpdateReadyVisible
        {
            get => _updateReadyVisible;
            private set => SetField(ref _updateReadyVisible, value);
        }

        /// <summary>
        /// Raised once the update has been handed to the OS installer
        /// so the host can close the document —
        /// the save-before-restart half of the update — and then stop.
        /// </summary>
        public event Action AppExitRequested;

        /// <summary>
        /// Performs the downloaded update's apply+exit handoff
        /// (<see cref="Services.Updates.VelopackUpdateProvider.InstallPendingAndRestart"/>).
        /// Single-flight guarded: a click on Install can race the
        /// banner auto-popping, and the handoff exits and (briefly) restarts the
        /// app, so it must run at most once.
        /// </summary>
        private void InstallUpdate()
        {
            // This guard is not reset on success. After a successful handoff the app is expected
            // to exit, so further clicks in the same process do nothing. It is cleared only on the
            // two failure paths below, so Install can be retried.
            if (_installing) return;
            _installing = true;
            // The banner is hidden before the handoff is attempted. On failure it stays hidden,
            // and only the status message tells the user to try again.
            UpdateReadyVisible = false;
            try
            {
                // The apply+exit handoff is tied to a quit scheduled here (Velopack
                // verb apply-update-and-exit). Prefer the provider whose
                // download actually produced the pending update over one just
                // recreated (e.g. after a settings-window cancel), which may have
                // no pending applier recorded.
                var provider = _pendingInstallProvider ?? _updateProvider;
                if (provider is null || !provider.InstallPendingAndRestart())
                {
                    _installing = false;
                    StatusMessage = "Couldn't finish the update — please try again.";
                    return;
                }
                StatusMessage = "Installing the update — GALVORIX will restart…";
                // Exit only now that the handoff is in place. The host saves the
                // open document (Ask → Save → INSTALL) before letting the app stop.
                AppExitRequested?.Invoke();
            }
            catch (Exception)
            {
                _installing = false;
                StatusMessage = "Couldn't finish the update — please try again.";
            }
        }

        private void DeferUpdate()
        {
            // Leaving a downloaded update waiting: it is applied (and a restart
            // offered) the next time the user opens GALVORIX.
            UpdateReadyVisible = false;
            StatusMessage = "The update will finish the next time you open GALVORIX.";
        }

        private async Task SignOutAsync()
        {
            IsBusy = true;
            try
            {
                // End the backend activity unconditionally. The
                // unsaved-changes prompt / working-copy discard is owned
                // entirely by the host — the direct path (BravelySettingsDialog.
                // OnSignedOut, returns to the launcher or keeps an external doc
                // shown with its local working copy; no doc and none picked to
                // enter on this window reopens a fresh session) and the
                // embedded in-editor settings (App.ReturnToIdle post-exit).
                await account.SignOutAsync();
                await entitlements.LogOutAsync();

                await BravelyAccountGtk.UiDispatcher.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(IsSignedIn));
                    OnPropertyChanged(nameof(AccountLabel));
                    OnPropertyChanged(nameof(SubscriptionStatusLabel));
                    // Both visibility properties depend on IsSignedIn and are not updated anywhere
                    // else, so they are refreshed here explicitly.
                    OnPropertyChanged(nameof(DiagnosticButtonVisible));
                    OnPropertyChanged(nameof(DiagnosticSignedOutHintVisible));
                    SignedOut?.Invoke();
                });
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
