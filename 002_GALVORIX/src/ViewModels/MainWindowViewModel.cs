using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Onboarding;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Updates;
using GALVORIX.Tabs;
using GALVORIX.Teams;
using BravelyAccount;
using BravelyAccount.Diagnostics;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using DiagnosticLogBuffer = GALVORIX.Services.DiagnosticLogBuffer;

namespace GALVORIX.ViewModels;

/// <summary>
/// The shell: creates the account, analytics, diagnostics and teams services, owns the screen the
/// main window shows (loading, welcome, sign-in, money screens, documents) and routes between them
/// from the account's access state. The documents are only ever built for access that is usable
/// (a running trial or a paid plan); everyone else stays on the welcome, sign-in and money screens.
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase
{
    // No analytics project key ships with this build: the placeholder keeps PostHog capture off.
    private const string AnalyticsKey = "REPLACE_WITH_POSTHOG_PROJECT_KEY";
    private const string AnalyticsHost = "https://us.i.posthog.com";
    // Set once the guided tour on the sample document has run to its end.
    private const string ExperienceDoneKey = "onboardingExperienceDone";

    private readonly AnalyticsService _analytics;
    private readonly BravelyJourney _journey;
    private readonly OnboardingFlow _flow;
    private readonly OnboardingSignals _signals = new();
    private readonly WelcomeViewModel _welcome;
    private readonly DraftService _drafts = new();
    private readonly RecentDocuments _recents = RecentDocuments.CreateDefault();
    private VelopackUpdateProvider? _updates;
    private readonly List<string> _pendingFiles = [];
    private EntitlementService? _entitlements;
    private PaywallViewModel? _money;
    private PaywallViewModel? _offersVm;
    private PdfViewerViewModel? _firstViewer;
    private AccessState _access = AccessState.Unknown;
    private TaskCompletionSource _anchorsReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _experienceRunning;

    private ShellScreen _screen = ShellScreen.Loading;
    private object? _currentViewModel;
    private AppDocuments? _documents;
    private bool _isLoading = true;
    private string _statusBanner = "Starting up…";
    private bool _showHoldActions;
    private bool _showTrialChip;
    private TimeSpan _trialRemaining;

    public MainWindowViewModel()
    {
        _analytics = new AnalyticsService(AnalyticsKey, AnalyticsHost);
        JourneySink sink = (name, props) => _analytics.Track(name, new Dictionary<string, object?>(props));
        _journey = new BravelyJourney(sink);
        _flow = new OnboardingFlow(sink);
        _welcome = new WelcomeViewModel(_journey) { GetStarted = ShowSignIn };
        OpenSettingsCommand = new RelayCommand(OpenSettingsAsync);
        // Verbose logging switched on in Settings (auto-off after 24 h) holds from the launch, not
        // only once Settings is opened again.
        DiagnosticLogBuffer.Shared.MinLevel = SettingsViewModel.IsVerboseActive() ? BravelyLogLevel.Debug : BravelyLogLevel.Info;
    }

    /// <summary>The account service; null until <see cref="InitializeAsync"/> built it.</summary>
    public BravelyAccountService? Account { get; private set; }

    public ShellScreen Screen
    {
        get => _screen;
        private set => SetField(ref _screen, value);
    }

    /// <summary>The view model of the screen that is up (welcome, sign-in, money or the viewer).</summary>
    public object? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetField(ref _currentViewModel, value);
    }

    /// <summary>The open documents; built the first time usable access reaches the main screen.</summary>
    public AppDocuments? Documents
    {
        get => _documents;
        private set => SetField(ref _documents, value);
    }

    /// <summary>The active tab's viewer.</summary>
    public PdfViewerViewModel? Viewer => _documents?.ActiveViewer;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetField(ref _isLoading, value);
    }

    public string StatusBanner
    {
        get => _statusBanner;
        private set => SetField(ref _statusBanner, value);
    }

    /// <summary>Retry and Sign in on the loading page, shown when the account could not be reached.</summary>
    public bool ShowHoldActions
    {
        get => _showHoldActions;
        private set => SetField(ref _showHoldActions, value);
    }

    public bool ShowTrialChip
    {
        get => _showTrialChip;
        private set => SetField(ref _showTrialChip, value);
    }

    public TimeSpan TrialRemaining
    {
        get => _trialRemaining;
        private set => SetField(ref _trialRemaining, value);
    }

    /// <summary>The coach-mark host the main window mounts.</summary>
    public IOnboardingHost? OnboardingHost { get; set; }

    public RelayCommand OpenSettingsCommand { get; }

    public event Action? QuitRequested;
    public event Action<SettingsViewModel>? SettingsWindowRequested;
    public event Action<PaywallViewModel>? OffersWindowRequested;
    public event Action<PaywallViewModel>? OffersWindowCloseRequested;

    /// <summary>
    /// Builds the services once, then routes to the first screen. Called again (Retry), it builds
    /// whatever failed before and routes from the access state as it is now.
    /// </summary>
    public async Task InitializeAsync()
    {
        ShowHoldActions = false;
        StatusBanner = "Starting up…";
        if (Account is null)
        {
            try
            {
                var account = await BravelyAccountService.CreateAsync().ConfigureAwait(true);
                Join(account);
                Account = account;
            }
            catch (Exception ex)
            {
                // Paid-only, no offline mode: without the account the app holds on the loading page.
                DiagnosticLogBuffer.Shared.Warn("boot", "Creating the account service failed", ex);
                StatusBanner = "GALVORIX couldn't reach your account. Check your connection and try again.";
                ShowHoldActions = true;
                return;
            }
        }
        await RouteAsync().ConfigureAwait(true);
    }

    // Joins the services that hang off the account.
    private void Join(BravelyAccountService account)
    {
        _analytics.InstallId = account.InstallId;
        _analytics.Identify(account.BravelyAccountId);
        _entitlements = new EntitlementService(account);
        if (account.BravelyAccountId is { } id) _ = _entitlements.LogInAsync(id);
        var diagnostics = DiagnosticsService.Initialize(
            ct => account.GetSessionTokenAsync(ct),
            () => SettingsStore.GetBool(SettingsStore.DiagnosticsEnabledKey, true),
            (name, props) => _analytics.Track(name, props));
        diagnostics.SetExtraSnapshotProvider(() => _documents?.BuildDiagnosticExtra());
        TeamsStore.Initialize(
            ct => account.GetSessionTokenAsync(ct),
            () => account.IsSignedIn,
            () => account.SignedInEmail ?? string.Empty,
            (name, props) => _analytics.Track(name, props!));
        // A purchase or a lapse seen by the library re-reads the access.
        account.Manager.EntitlementsChanged += (_, _) => UiDispatcher.Post(() => _ = RefreshAccessAsync());
        account.SignedOutAccount += _ => TeamsStore.Reset();
        // The launch's own bookkeeping: the install's first open, an update that landed since the
        // last run, and the background update checks (every 12 h) for the rest of the run.
        _ = _analytics.TrackAppFirstOpenedIfNeededAsync(account.SecretStore);
        UpdateProviderRegistry.TrackInstalledUpdateIfNeeded(_analytics);
        try { (_updates = UpdateProviderRegistry.Create()).StartPeriodicChecks(); }
        catch (Exception ex) { DiagnosticLogBuffer.Shared.Warn("updates", "Starting the background update checks failed", ex); }
    }

    /// <summary>Signed out: welcome. Signed in: the money surface the access routes to, or the documents.</summary>
    private async Task RouteAsync()
    {
        if (Account is not { } account) return;
        if (!account.IsSignedIn)
        {
            Show(ShellScreen.Welcome, _welcome);
            return;
        }
        // The account's teams load alongside; the team surfaces follow the store's Changed.
        _ = TeamsStore.Shared?.RefreshAsync();
        await ReadAccessAsync(BravelyEntitlementReadKind.StartupCheck).ConfigureAwait(true);
        RouteByAccess();
    }

    private async Task ReadAccessAsync(BravelyEntitlementReadKind reason)
    {
        try
        {
            _access = await Account!.Manager.GetAccessStateAsync(reason).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // An unreadable access state opens nothing.
            DiagnosticLogBuffer.Shared.Warn("commerce", "Reading the access state failed", ex);
            _access = AccessState.Unknown;
        }
    }

    private void RouteByAccess()
    {
        var surface = NoCardLane.Route(_access, Account!.Manager.OfferSetup.Latest);
        if (surface == MoneySurface.None)
            EnterMain();
        else
            ShowMoney(surface switch
            {
                MoneySurface.Nudge => MoneyScreen.Nudge,
                MoneySurface.ExtendAccount => MoneyScreen.Expiry,
                MoneySurface.FinalWall => MoneyScreen.FinalWall,
                _ => MoneyScreen.Chooser,
            });
    }

    /// <summary>Access a money screen's own read confirmed (a running trial or a paid plan).</summary>
    private static bool IsUsable(AccessStateKind kind) => kind is AccessStateKind.Pro or AccessStateKind.Trial
        or AccessStateKind.NoCardTrialActive or AccessStateKind.EntitledPurchase or AccessStateKind.PurchasedStock;

    private void Show(ShellScreen screen, object? viewModel)
    {
        CurrentViewModel = viewModel;
        Screen = screen;
        IsLoading = false;
        RefreshTrialChip();
    }

    private void ShowSignIn()
    {
        if (Account is null) return;
        var onboarding = new OnboardingViewModel(Account, _entitlements, _analytics, _flow);
        onboarding.SignedIn += () => _ = RouteAsync();
        onboarding.ContinueToPlansRequested += () => ShowMoney(MoneyScreen.Chooser);
        onboarding.RetryRequested += () => _ = RouteAsync();
        onboarding.UseADifferentAccountRequested += () => _ = SignOutAsync(ShowSignIn);
        Show(ShellScreen.Onboarding, onboarding);
    }

    private PaywallViewModel MakePaywall()
    {
        var money = new PaywallViewModel(Account!, _entitlements!, _analytics, _journey);
        money.ApplyAccess(_access);
        money.AccessChanged += access => { _access = access; RefreshTrialChip(); };
        money.QuitRequested += () => QuitRequested?.Invoke();
        money.SignOutRequested += () => _ = SignOutAsync(() => Show(ShellScreen.Welcome, _welcome));
        return money;
    }

    private void ShowMoney(MoneyScreen screen)
    {
        if (_money is null)
        {
            _money = MakePaywall();
            _money.AccessIsNowRealRequested += EnterMain;
        }
        _money.ApplyAccess(_access);
        _money.Show(screen);
        Show(ShellScreen.Money, _money);
    }

    private void EnterMain()
    {
        var starting = Documents is null;
        if (Documents is null)
        {
            var documents = new AppDocuments(MakeViewer);
            // Settings › "Open new documents in" decides whether a further document takes a tab or a window.
            documents.Windows.Placement = () => NewDocumentPlacements.Stored(key => SettingsStore.GetString(key, null));
            documents.ActiveChanged += () =>
            {
                OnPropertyChanged(nameof(Viewer));
                if (Screen == ShellScreen.Main) CurrentViewModel = Viewer;
            };
            Documents = documents;
            OnPropertyChanged(nameof(Viewer));
        }
        Show(ShellScreen.Main, Viewer);
        foreach (var path in _pendingFiles.ToArray())
        {
            _pendingFiles.Remove(path);
            _ = Documents!.OpenExternalFileAsync(path);
        }
        // A draft left by an earlier run is offered once, when the documents first come up (posted,
        // so the window has mounted the viewer's view and its dialogs first).
        if (starting) UiDispatcher.Post(() => _ = Viewer?.OfferDraftRecoveryAsync());
        if (!SettingsStore.GetBool(ExperienceDoneKey, false) && OnboardingHost is not null)
            _ = RunExperienceAsync();
    }

    // Every tab's viewer: the shell's services and hooks, sharing the first tab's library, favourites
    // and default-app state.
    private PdfViewerViewModel MakeViewer()
    {
        var viewer = new PdfViewerViewModel(_analytics, Account!, _drafts, _recents, _firstViewer?.SharedWithOtherTabs())
        {
            EnsureSendAccessAsync = EnsureSendAccessAsync,
            OnboardingSignals = _signals,
        };
        // Every tab keeps its documents' histories (undo past a reopen) in the one store the first tab opened.
        if (_firstViewer?.HistoryStore is { } histories) viewer.ShareHistoryStore(histories);
        else viewer.HistoryStore = PdfViewerViewModel.CreateHistoryStore();
        _firstViewer ??= viewer;
        return viewer;
    }

    /// <summary>Sending needs usable access, read fresh; without it the money screen comes up.</summary>
    private async Task<bool> EnsureSendAccessAsync(CancellationToken ct)
    {
        if (Account is not { } account || !account.IsSignedIn) return false;
        AccessState access;
        try { access = await account.Manager.GetAccessStateAsync(BravelyEntitlementReadKind.SheetGate, ct).ConfigureAwait(true); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLogBuffer.Shared.Warn("commerce", "Reading the access state before sending failed", ex);
            return false;
        }
        _access = access;
        if (IsUsable(access.Kind)) return true;
        UiDispatcher.Post(RouteByAccess);
        return false;
    }

    private async Task RefreshAccessAsync()
    {
        if (Account is null || Screen is not (ShellScreen.Money or ShellScreen.Main)) return;
        await ReadAccessAsync(BravelyEntitlementReadKind.Refresh).ConfigureAwait(true);
        _money?.ApplyAccess(_access);
        // Usable access leaves the money screens; lost access leaves the documents and the trial's nudge.
        if (Screen == ShellScreen.Money && IsUsable(_access.Kind)) EnterMain();
        else if ((Screen == ShellScreen.Main || _money?.Screen == MoneyScreen.Nudge) && !IsUsable(_access.Kind)) RouteByAccess();
        else RefreshTrialChip();
    }

    private async Task SignOutAsync(Action then)
    {
        if (Account is { } account) await account.SignOutAsync().ConfigureAwait(true);
        if (_entitlements is not null) await _entitlements.LogOutAsync().ConfigureAwait(true);
        _access = AccessState.Unknown;
        then();
    }

    /// <summary>The chip's time left, re-read every minute; at zero the access is read again.</summary>
    public void RefreshTrialChip()
    {
        var trial = _access.Kind is AccessStateKind.Trial or AccessStateKind.NoCardTrialActive;
        TrialRemaining = _access.Remaining(DateTimeOffset.UtcNow);
        ShowTrialChip = trial && Screen == ShellScreen.Main && TrialRemaining > TimeSpan.Zero;
        if (trial && Screen == ShellScreen.Main && TrialRemaining <= TimeSpan.Zero)
            _ = RefreshAccessAsync();
    }

    /// <summary>The chip's and the settings' "See offers": the plans in a window of their own.</summary>
    public void ShowOffersFromChip()
    {
        if (Account is null || _entitlements is null) return;
        if (Screen == ShellScreen.Money && _money is not null)
        {
            _money.ChooseSeeOffers();
            return;
        }
        if (_offersVm is null)
        {
            var offers = MakePaywall();
            offers.AccessIsNowRealRequested += () =>
            {
                OffersWindowCloseRequested?.Invoke(offers);
                _ = RefreshAccessAsync();
            };
            _offersVm = offers;
        }
        _offersVm.ShowOffers(OffersOrigin.SeeOffers);
        OffersWindowRequested?.Invoke(_offersVm);
    }

    public void OffersWindowClosed(PaywallViewModel vm)
    {
        vm.ContinueActivationInBackground();
        if (ReferenceEquals(vm, _offersVm)) _offersVm = null;
    }

    /// <summary>Back from the browser: a pending checkout is confirmed in the background.</summary>
    public void ConfirmCheckoutOnResume()
    {
        if (Account is not { CheckoutPending: true }) return;
        (_offersVm ?? _money)?.RearmActivationPollIfPending();
    }

    public void CancelResumeActivation()
    {
        _money?.CancelActivationPoll();
        _offersVm?.CancelActivationPoll();
    }

    public void RetryFromHold() => _ = InitializeAsync();

    public void SignInFromHold() => _ = SignInFromHoldAsync();

    private async Task SignInFromHoldAsync()
    {
        if (Account is null) await InitializeAsync().ConfigureAwait(true);
        if (Account is not null) ShowSignIn();
    }

    /// <summary>A file from the command line or another instance; held until the documents are up.</summary>
    public void OpenExternalFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (Screen == ShellScreen.Main && Documents is { } documents)
            _ = documents.OpenExternalFileAsync(path);
        else
            _pendingFiles.Add(path);
    }

    private async Task OpenSettingsAsync()
    {
        if (Account is not { } account || _entitlements is null) return;
        (bool? Enabled, bool NeedsFreshChoice)? consent = null;
        if (ErrorFirehoseClient.Shared is { } firehose)
        {
            try
            {
                var unreadable = await firehose.Consent.IsUnreadableAsync().ConfigureAwait(true);
                consent = (unreadable ? null : await firehose.Consent.IsEnabledAsync().ConfigureAwait(true), unreadable);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("settings", "Reading the error-report consent failed", ex);
            }
        }
        var settings = new SettingsViewModel(account, _entitlements, _analytics, consent);
        settings.SignedOut += () => UiDispatcher.Post(() => _ = SignOutAsync(() => Show(ShellScreen.Welcome, _welcome)));
        settings.EntitlementRefreshed += () => UiDispatcher.Post(() => _ = RefreshAccessAsync());
        SettingsWindowRequested?.Invoke(settings);
    }

    /// <summary>The primary view mapped the anchors the tour's steps point at.</summary>
    public void NotifyExperienceAnchorsReady() => _anchorsReady.TrySetResult();

    // The guided tour: the sample document opens, then each step waits for its signal; leaving the
    // sample ends the run.
    private async Task RunExperienceAsync()
    {
        if (_experienceRunning || OnboardingHost is not { } host || Viewer is not { } viewer) return;
        _experienceRunning = true;
        var documentWasOpen = false;
        void OnViewerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(PdfViewerViewModel.HasDocument)) return;
            if (GuidedSurface.LeavingEndsTheRun(_experienceRunning, documentWasOpen, viewer.HasDocument))
                host.Dismiss();
            documentWasOpen = viewer.HasDocument;
        }
        try
        {
            var path = await SampleDocument.MaterializeAsync().ConfigureAwait(true);
            if (path is null) return;
            _anchorsReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await viewer.OpenPlacedAsync(path, SampleDocument.OpenSource).ConfigureAwait(true);
            if (!viewer.HasDocument) return;
            documentWasOpen = true;
            viewer.PropertyChanged += OnViewerChanged;
            await Task.WhenAny(_anchorsReady.Task, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(true);

            var steps = GalvorixExperience.Steps();
            for (var i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                if (_signals.HasFired(step.Id)) continue;
                var context = new ExperienceStepContext(step, i, steps.Count);
                using var fired = new CancellationTokenSource();
                void OnFired(string id) { if (id == step.Id) fired.Cancel(); }
                _signals.Fired += OnFired;
                ExperienceStepOutcome outcome;
                try { outcome = await host.PresentAsync(context, fired.Token).ConfigureAwait(true); }
                catch (OperationCanceledException) { outcome = ExperienceStepOutcome.Completed; }
                finally { _signals.Fired -= OnFired; }
                if (outcome == ExperienceStepOutcome.Dismissed) return;
                if (outcome == ExperienceStepOutcome.Completed)
                    await host.ShowSuccessBeatAsync(context, CancellationToken.None).ConfigureAwait(true);
            }
            SettingsStore.SetBool(ExperienceDoneKey, true);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("onboarding", "The guided tour stopped", ex);
        }
        finally
        {
            viewer.PropertyChanged -= OnViewerChanged;
            _experienceRunning = false;
        }
    }
}
