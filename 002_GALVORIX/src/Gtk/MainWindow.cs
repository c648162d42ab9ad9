using GALVORIX.Tabs;
using GALVORIX.ViewModels;
using Bravely.RevenueCat;
using BravelyAccount;
using BravelyAccount.Offer;
using BravelyAccountGtk;
using Gdk;
using GLib;
using Gtk;
using GtkApplication = Gtk.Application;
using GALVORIX.Services;
using GALVORIX.Teams;
using System.Threading.Tasks;

namespace GALVORIX.Gtk;

/// <summary>The main application window: loading, first-run, money and document screens.</summary>
internal sealed class MainWindow : ApplicationWindow
{
    private readonly MainWindowViewModel _vm;
    private readonly Overlay _overlay;
    private readonly Box _contentHost;
    private readonly BravelyTrialChip _trialChip;
    private readonly GalvorixOnboardingHost _onboardingHost;
    private readonly UiTimer _chipTimer;
    private readonly Stack _stack;
    private readonly Box _loadingPage;
    private readonly Label _statusBanner;
    private readonly Box _holdActions;
    private readonly Box _contentColumn;
    private object? _currentKey;
    private MoneyScreen? _currentMoneyScreen;
    private PaywallViewModel? _watchedMoney;
    private Widget? _currentView;
    private DocumentWorkspaceView? _workspaceView;
    private DocumentWindowsPresenter? _presenter;
    private readonly List<BravelyTrialChip> _windowChips = [];
    // The window is sized for the screen it is on.
    private ShellScreen? _appliedSizeClass;

    // The browser checkout window: one at a time; a repeat request focuses it.
    private Window? _offersWindow;
    private PaywallViewModel? _offersWindowVm;

    // The last-window-out and quit handling, shared with the settings menu's Exit.
    private FirstWindowCloser _closer = null!;
    private bool _oversightNoticeUp;

    public MainWindow(GtkApplication app, MainWindowViewModel vm) : base()
    {
        _vm = vm;
        Application = app;
        Title = "GALVORIX";
        SetDefaultSize(1180, 800);
        AddCssClass("galvorix-root");
        ApplyAppCss();

        // A crossfade between screens.
        _stack = new Stack { Hexpand = true, Vexpand = true };
        _stack.SetTransitionType(StackTransitionType.Crossfade);
        (_loadingPage, _statusBanner, _holdActions) = BuildLoadingPage(_vm);
        _stack.AddNamed(_loadingPage, "loading");

        // Once a trial is running one chip rides along above every screen's content.
        _contentColumn = GtkUi.Box(Orientation.Vertical, 0);
        _contentColumn.Hexpand = true;
        _contentColumn.Vexpand = true;
        _trialChip = new BravelyTrialChip(OfferTheme.For("galvorix"))
        {
            Halign = Align.Center,
            Visible = false
        };
        _trialChip.SeeOffersRequested += (_, _) => _vm.ShowOffersFromChip();
        _contentColumn.Append(_trialChip);
        _contentHost = GtkUi.Box(Orientation.Vertical, 0);
        _contentHost.Hexpand = true;
        _contentHost.Vexpand = true;
        _contentColumn.Append(_contentHost);
        _stack.AddNamed(_contentColumn, "content");
        _stack.SetVisibleChildName("loading");

        // The Overlay stacks the onboarding coach cards above the content —
        // the host is mounted once in the window's whole life.
        _overlay = new Overlay { Hexpand = true, Vexpand = true };
        _overlay.SetChild(_stack);
        SetChild(_overlay);
        _onboardingHost = new GalvorixOnboardingHost(_overlay, this,
            OfferTheme.For("galvorix"));
        _vm.OnboardingHost = _onboardingHost;

        _chipTimer = new UiTimer { Interval = TimeSpan.FromMinutes(1) };
        _chipTimer.Tick += () => _vm.RefreshTrialChip();
        _chipTimer.Start();

        // Coming back from the browser: confirm the purchase.
        var focus = EventControllerFocus.New();
        focus.OnEnter += (_, _) =>
        {
            // Regaining focus is taken as the user's return from the browser checkout, so both the
            // current paywall and any pending checkout are rechecked.
            if (_vm.CurrentViewModel is PaywallViewModel money) money.ConfirmOnResume();
            _vm.ConfirmCheckoutOnResume();
            // On the main screen the primary document window comes to the front.
            if (_vm.Screen == ShellScreen.Main && _vm.Documents is { } tabs)
                tabs.Windows.SetFront(tabs.Windows.Primary);
            if (_vm.Screen == ShellScreen.Main && _vm.Viewer is { } viewer)
            {
                // The default PDF app check runs with nothing open or for a
                // document opened from the desktop.
                if (!viewer.HasDocument || viewer.OpenedFromDesktop)
                    _ = viewer.DefaultPdfApp.RefreshAsync();
            }
            // With no document open, the home surfaces refresh.
            if (_vm.Screen == ShellScreen.Main && _workspaceView?.ActiveView is { } pdf
                && _vm.Viewer is { HasDocument: false })
                pdf.RefreshHomeSurfaces();
        };
        AddController(focus);
        // Shortcuts resolve in the CAPTURE phase, on the toplevel — before any
        // focused widget sees the key.
        var keys = EventControllerKey.New();
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, args) => OnWindowKeyPressed(args.Keyval, args.State);
        AddController(keys);

        _vm.PropertyChanged += OnVmPropertyChanged;
        // "Quit" closes the window, which the close gate handles.
        _vm.QuitRequested += () => UiDispatcher.Post(() =>
        {
            // The flag is set before Close, so the close gate treats this as a quit of the whole
            // app rather than a single window close.
            _closer.QuittingApp = true;
            Close();
        });
        // The "signed in as someone else" notice follows the teams store;
        // unsubscribe at window close.
        Action? unsubscribeTeams = null;
        var teams = TeamsStore.Shared;
        if (teams is not null)
        {
            teams.Changed += OnTeamsChanged;
            unsubscribeTeams = () => teams.Changed -= OnTeamsChanged;
        }
        _vm.SettingsWindowRequested += vm => UiDispatcher.Post(() =>
        {
            // Drafts are flushed before closing without asking; a failed flush still quits, and
            // the outer catch keeps an exception from escaping the posted callback.
            vm.AppExitRequested += () => UiDispatcher.Post(async () =>
            {
                try
                {
                    try
                    {
                        if (_vm.Documents is { } tabs)
                            await tabs.FlushEveryDraftAsync();
                    }
                    catch
                    {
                        // Flush failed — quit anyway.
                    }

                    _closer.CloseWithoutAsking();
                }
                catch (Exception)
                {
                }
            });
            // The settings window's own upgrade entry: the shared offers exit.
            vm.UpgradeRequested += () => GLib.Functions.IdleAdd(200, () =>
            {
                _vm.ShowOffersFromChip();
                return false;
            });
            // Positioned over the front document window when the main screen
            // is up, else over this window.
            var parent = _vm.Screen == ShellScreen.Main && _presenter is { } presenter
                ? presenter.FrontWindow
                : (Window)this;
            GalvorixSettingsWindow.Present(parent, vm);
        });
        _vm.OffersWindowRequested += PresentOffersWindow;
        _vm.OffersWindowCloseRequested += CloseOffersWindow;

        // Closing the last document window cascades through _closer, shared
        // with the settings menu's Exit.
        _closer = new FirstWindowCloser(this,
            documents: () => _vm.Documents,
            presenter: () => _presenter,
            showsProductSurface: () => _vm.Screen == ShellScreen.Main,
            closing: () =>
            {
                // Teardown closes the checkout window and drops the teams subscription so neither
                // outlives the main window.
                CloseOffersWindowNow();
                _vm.CancelResumeActivation();
                unsubscribeTeams?.Invoke();
                _workspaceView?.Retire();
            });
        OnCloseRequest += (_, _) => _closer.CloseRequested();
        ApplyStepSize(_vm.Screen);
        // The initial sync covers state the VM already held before PropertyChanged was wired.
        SyncFromVm();
    }

    /// <summary>
    /// Present the window that should hold user attention: the front document
    /// window on the main screen, otherwise the main window.
    /// </summary>
    public void PresentFrontDocumentWindow()
    {
        Window target = _vm.Screen == ShellScreen.Main && _presenter is { } presenter ? presenter.FrontWindow : this;
        if (!target.Visible) target.SetVisible(true);
        target.Present();
    }

    private static (Box page, Label banner, Box holdActions) BuildLoadingPage(MainWindowViewModel vm)
    {
        var page = GtkUi.Box(Orientation.Vertical, 16);
        page.Halign = Align.Center;
        page.Valign = Align.Center;
        page.Hexpand = true;
        page.Vexpand = true;

        var title = new Label();
        title.AddCssClass("h1");
        title.SetText("GALVORIX");
        page.Append(title);

        var spinner = new Spinner { WidthRequest = 32, HeightRequest = 32 };
        spinner.Start();
        page.Append(spinner);

        var banner = new Label();
        banner.AddCssClass("muted");
        banner.SetText("Starting up…");
        page.Append(banner);

        var holdActions = GtkUi.Box(Orientation.Horizontal, 8);
        holdActions.Halign = Align.Center;
        holdActions.Visible = false;
        var retry = Button.NewWithLabel("Retry");
        retry.OnClicked += (_, _) => vm.RetryFromHold();
        holdActions.Append(retry);
        var hold = Button.NewWithLabel("Sign in");
        hold.AddCssClass("suggested-action");
        hold.OnClicked += (_, _) => vm.SignInFromHold();
        holdActions.Append(hold);
        page.Append(holdActions);

        return (page, banner, holdActions);
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => UiDispatcher.Post(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(MainWindowViewModel.Screen):
                    ApplyStepSize(_vm.Screen);
                    SwapContent();
                    SyncScreen();
                    SyncOtherWindowsWithScreen();
                    MaybeShowOversightNotice();
                    break;
                case nameof(MainWindowViewModel.Documents):
                    EnsurePresenter();
                    SwapContent();
                    break;
                case nameof(MainWindowViewModel.Viewer):
                case nameof(MainWindowViewModel.CurrentViewModel):
                    SwapContent();
                    break;
                case nameof(MainWindowViewModel.StatusBanner):
                    _statusBanner.SetText(_vm.StatusBanner);
                    break;
                case nameof(MainWindowViewModel.IsLoading):
                    SyncScreen();
                    break;
                case nameof(MainWindowViewModel.ShowHoldActions):
                    _holdActions.Visible = _vm.ShowHoldActions;
                    break;
                case nameof(MainWindowViewModel.ShowTrialChip):
                case nameof(MainWindowViewModel.TrialRemaining):
                    SyncTrialChip();
                    break;
            }
        });

    private void SyncFromVm()
    {
        _statusBanner.SetText(_vm.StatusBanner);
        _holdActions.Visible = _vm.ShowHoldActions;
        SwapContent();
        SyncScreen();
        SyncTrialChip();
    }

    private void SyncScreen() => _stack.SetVisibleChildName(_vm.IsLoading ? "loading" : "content");

    // The "signed in as someone else" notice — shown on the main document
    // screen once the teams store names a team needing it.
    private void MaybeShowOversightNotice()
    {
        // The latch returns early while a notice is up, so team changes during that time never
        // stack a second notice.
        if (_oversightNoticeUp) return;
        if (_vm.Screen != ShellScreen.Main) return;
        if (_vm.IsLoading) return;
        if (TeamsStore.Shared is not { } teams) return;
        if (teams.TeamNeedingOversightNotice is not { } team) return;
        _oversightNoticeUp = true;
        _ = ShowOversightNoticeAsync(teams, team);
    }

    private async System.Threading.Tasks.Task ShowOversightNoticeAsync(TeamsStore teams, Team team)
    {
        // The _oversightNoticeUp latch keeps a single notice up at a time.
        try
        {
            await TeamPrompts.ShowOversightNoticeAsync(this, team).ConfigureAwait(true);
            // The notice is marked seen only when the prompt completes without throwing; the
            // finally block still clears the latch, so a later team change can show it again.
            teams.MarkOversightNoticeSeen(team.Id);
        }
        finally
        {
            _oversightNoticeUp = false;
        }
    }

    private void OnTeamsChanged() => UiDispatcher.Post(MaybeShowOversightNotice);

    // Once a trial is running, the top carries the time-remaining chip.
    private void SyncTrialChip()
    {
        _trialChip.UpdateRemaining(_vm.TrialRemaining);
        _trialChip.Visible = _vm.ShowTrialChip;
        // Every document window carries the same chip.
        foreach (var chip in _windowChips)
        {
            chip.UpdateRemaining(_vm.TrialRemaining);
            chip.Visible = _vm.ShowTrialChip;
        }
    }

    /// <summary>
    /// A further document window's trial chip: its own timer-free widget
    /// (the window's UiTimer ticks SyncTrialChip) driven off the shared VM state.
    /// </summary>
    private Widget MakeWindowChip()
    {
        var chip = new BravelyTrialChip(OfferTheme.For("galvorix"))
        {
            Halign = Align.Center,
            Visible = _vm.ShowTrialChip
        };
        chip.UpdateRemaining(_vm.TrialRemaining);
        chip.SeeOffersRequested += (_, _) => _vm.ShowOffersFromChip();
        _windowChips.Add(chip);
        // The chip may be reparented (unrealize, then realize again): re-join
        // the fan-out on realize and leave it on unrealize so the list holds
        // exactly the live widgets.
        chip.OnRealize += (_, _) =>
        {
            // Realize can run for a chip already in the list, so the Contains check keeps each
            // chip in the fan-out only once.
            if (!_windowChips.Contains(chip)) _windowChips.Add(chip);
            // A chip that was unrealized missed every update in the meantime, so it takes up the
            // current state again on realize.
            chip.UpdateRemaining(_vm.TrialRemaining);
            chip.Visible = _vm.ShowTrialChip;
        };
        chip.OnUnrealize += (_, _) => _windowChips.Remove(chip);
        return chip;
    }

    /// <summary>Build the presenter once the document set and app exist.</summary>
    private void EnsurePresenter()
    {
        // The presenter is built once, and only after both the document set and the GTK
        // application exist; until then the call does nothing.
        if (_presenter is not null || _vm.Documents is not { } tabs
            || base.Application is not { } gtkApp) return;
        _presenter = new DocumentWindowsPresenter(
            gtkApp, tabs, this, MakeWindowChip, WireDocumentView);
        // Closing any document window other than this one goes through the closer, so the last
        // window out can quit the app.
        _presenter.WindowClosed += () => _closer.OtherWindowClosed();
    }

    private void WireDocumentView(DocumentSession session, GalvorixPdfView pdf)
    {
        pdf.SettingsRequested += () => _vm.OpenSettingsCommand?.Execute(null);
    }

    // Off the main screen the other document windows hide their product
    // surface, and this window is brought back if it was hidden.
    private void SyncOtherWindowsWithScreen()
    {
        var onMain = _vm.Screen == ShellScreen.Main;
        _presenter?.SetProductSurfaceShown(onMain);
        // This window is brought back only when it is off the main screen, not loading, and
        // hidden; on the main screen it may stay hidden behind the document windows.
        if (onMain || _vm.IsLoading || Visible) return;
        SetVisible(true);
        Present();
    }

    /// <summary>
    /// While the document workspace is up it handles all shortcuts; on other screens only the
    /// app-wide shortcuts apply.
    /// </summary>
    private bool OnWindowKeyPressed(uint keyval, ModifierType state)
        => _currentView is DocumentWorkspaceView workspace
            ? DocumentWindowKeys.Handle(workspace, keyval, state)
            : RunScreenIndependentShortcut(keyval, state);

    private bool RunScreenIndependentShortcut(uint keyval, ModifierType state)
    {
        var command = AppShortcuts.For(keyval,
            state.HasFlag(ModifierType.ControlMask),
            state.HasFlag(ModifierType.ShiftMask),
            state.HasFlag(ModifierType.AltMask));
        switch (command)
        {
            case AppCommand.ToggleAppearance:
                GalvorixTheme.Toggle();
                _vm.Viewer?.TrackThemeChanged(GalvorixTheme.IsLight, "shortcut");
                return true;
            case AppCommand.Help:
                PlatformLauncher.OpenUrl("https://help.example/galvorix");
                return true;
            case AppCommand.ShortcutList:
                KeyboardShortcutsWindow.Present(this);
                return true;
            default:
                // False lets an unmatched key go on to the focused widget.
                return false;
        }
    }

    private void WatchMoneyScreen(PaywallViewModel? money)
    {
        // Re-watching the same VM would subscribe the handler twice, so an unchanged VM returns
        // early.
        if (ReferenceEquals(_watchedMoney, money)) return;
        if (_watchedMoney is not null) _watchedMoney.PropertyChanged -= OnMoneyPropertyChanged;
        _watchedMoney = money;
        if (money is not null) money.PropertyChanged += OnMoneyPropertyChanged;
    }

    private void OnMoneyPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PaywallViewModel.Screen)) return;
        UiDispatcher.Post(() =>
        {
            // The step change is acted on only if this VM is still the current one and the shell
            // is still on the money screen, since the posted callback can run after either has
            // moved on.
            if (!ReferenceEquals(sender, _vm.CurrentViewModel) || _vm.Screen != ShellScreen.Money) return;
            // A new money step re-applies its size while the shell screen stays put.
            _appliedSizeClass = null;
            ApplyStepSize(_vm.Screen);
            SwapContent();
        });
    }

    // Mounts the view for the current screen; an unchanged screen (and money
    // step) keeps the view that is already up.
    private void SwapContent()
    {
        // On the main screen the key is the primary document window, not a view model, so a change
        // of documents or primary window swaps the workspace view in and out.
        object? key = _vm.Screen == ShellScreen.Main ? _vm.Documents?.Windows.Primary : _vm.CurrentViewModel;
        var money = key as PaywallViewModel;
        WatchMoneyScreen(money);
        MoneyScreen? moneyScreen = money?.Screen;
        // Two views are equal only if the key object and its money step both match, so a paywall
        // moving from one step to another rebuilds the view while the same VM stays current.
        if (ReferenceEquals(key, _currentKey) && moneyScreen == _currentMoneyScreen) return;
        _currentKey = key;
        _currentMoneyScreen = moneyScreen;

        if (_currentView is not null)
        {
            // The old workspace drops its onboarding anchors and is retired before it leaves the
            // host, so no coach card stays pinned to a widget that is gone.
            if (_currentView is DocumentWorkspaceView oldWorkspace)
            {
                UnregisterExperienceAnchors();
                oldWorkspace.Retire();
                _workspaceView = null;
            }
            _contentHost.Remove(_currentView);
            _currentView = null;
        }

        if (key is WelcomeViewModel welcome)
        {
            _currentView = new GalvorixWelcomeView(welcome);
        }
        else if (key is OnboardingViewModel onboarding)
        {
            _currentView = new GalvorixSignInView(onboarding);
        }
        else if (key is PaywallViewModel paywall)
        {
            _currentView = paywall.Screen switch
            {
                MoneyScreen.Offers => new GalvorixOffersView(paywall),
                MoneyScreen.Expiry => new GalvorixTrialExpiryView(paywall),
                MoneyScreen.FinalWall => new GalvorixFinalPaywallView(paywall),
                MoneyScreen.Nudge => new GalvorixTrialNudgeView(paywall),
                _ => (Widget)new GalvorixTrialChooserView(paywall)
            };
        }
        else if (key is DocumentWorkspace<DocumentSession> workspace && _vm.Documents is { } documents)
        {
            // The presenter must exist before the workspace view is built, because the view's
            // wiring and the closer both reach it through _presenter.
            EnsurePresenter();
            var view = new DocumentWorkspaceView(documents, workspace, () => this, (session, pdf) =>
            {
                WireDocumentView(session, pdf);
                WirePrimaryView(session, pdf);
            });
            view.ActiveViewChanged += () => RegisterExperienceAnchors(view.ActiveView);
            _workspaceView = view;
            _currentView = view;
            // Anchors register for the view that is active now; ActiveViewChanged re-registers
            // them whenever the active view changes later.
            RegisterExperienceAnchors(view.ActiveView);
        }
        else
        {
            // A key that matches no case leaves the content host empty.
            _currentView = null;
        }

        if (_currentView is not null)
            _contentHost.Append(_currentView);
    }

    /// <summary>Tells the view model the experience anchors are ready once the
    /// active primary view has mapped them.</summary>
    private void WirePrimaryView(DocumentSession session, GalvorixPdfView pdf)
    {
        pdf.AnchorsMapped += () =>
        {
            if (_workspaceView?.ActiveView == pdf)
                _vm.NotifyExperienceAnchorsReady();
        };
    }

    private void RegisterExperienceAnchors(GalvorixPdfView? pdf)
    {
        UnregisterExperienceAnchors();
        if (pdf is null) return;
        _onboardingHost.RegisterAnchor("highlight", pdf.HighlightAnchor, 6, true);
        _onboardingHost.RegisterAnchor("send_for_signature", pdf.SendForSignatureAnchor, 6, true);
        _onboardingHost.RegisterAnchor("signature_options", pdf.SignatureOptions, 0, false);
    }

    private void UnregisterExperienceAnchors()
    {
        _onboardingHost.UnregisterAnchor("highlight");
        _onboardingHost.UnregisterAnchor("send_for_signature");
        _onboardingHost.UnregisterAnchor("signature_options");
    }

    /// <summary>
    /// The offers/checkout exit is a small window of its own, shown by
    /// GalvorixOffersWindow. One at a time: a repeat request for the SAME VM
    /// focuses the open window.
    /// </summary>
    private void PresentOffersWindow(PaywallViewModel vm)
    {
        // A repeat request for the same VM focuses the open window; a request for a different VM
        // opens a new window and takes over the tracking fields.
        if (_offersWindow is { } open && ReferenceEquals(_offersWindowVm, vm))
        {
            open.Present();
            return;
        }
        _offersWindowVm = vm;
        // Sized from the monitor area and this window's current size.
        _offersWindow = GalvorixOffersWindow.Present(vm,
            GalvorixOffersWindow.SizingArea(WorkArea(), GetWidth(), GetHeight()),
            () =>
            {
                // A fresh request after the window is gone reopens it.
                if (ReferenceEquals(_offersWindowVm, vm)) { _offersWindow = null; _offersWindowVm = null; }
                // The view model is told of every close, even when a newer window for another VM
                // has already replaced the tracked one.
                _vm.OffersWindowClosed(vm);
            });
    }

    private void CloseOffersWindow(PaywallViewModel vm) => UiDispatcher.Post(() =>
    {
        // Only the window that belongs to this VM is closed.
        if (ReferenceEquals(_offersWindowVm, vm))
            CloseOffersWindowNow();
    });

    private void CloseOffersWindowNow()
    {
        // The fields are cleared before Close, so the close callback sees a different VM and does
        // not clear them a second time.
        if (_offersWindow is not { } open) return;
        _offersWindow = null;
        _offersWindowVm = null;
        open.Close();
    }

    // The main screen's natural size.
    private const double MainNaturalWidth = 1180;
    private const double MainNaturalHeight = 800;

    private void ApplyStepSize(ShellScreen screen)
    {
        // Each screen maps to a size class; an unchanged class is a no-op.
        ShellScreen? step = screen switch
        {
            ShellScreen.Welcome => ShellScreen.Welcome,
            ShellScreen.Onboarding => ShellScreen.Onboarding,
            ShellScreen.Money => ShellScreen.Money,
            ShellScreen.Main or ShellScreen.Settings => ShellScreen.Main,
            _ => null
        };
        // A screen that maps to no class, or to the class already applied, leaves the window size
        // as it is, so a user's own resize survives repeated notifications.
        if (step is not { } target || target == _appliedSizeClass) return;
        _appliedSizeClass = target;
        try
        {
            var (areaWidth, areaHeight) = WorkArea();
            var size = target switch
            {
                ShellScreen.Welcome => BravelyOfferWindowSizer.Preferred(areaWidth, areaHeight, OfferWindowStep.Main),
                ShellScreen.Onboarding => BravelyOfferWindowSizer.Preferred(areaWidth, areaHeight, OfferWindowStep.Onboarding),
                ShellScreen.Money => BravelyOfferWindowSizer.Preferred(areaWidth, areaHeight, _vm.CurrentViewModel is PaywallViewModel { Screen: MoneyScreen.Offers or MoneyScreen.Expiry } ? OfferWindowStep.Money : OfferWindowStep.FinalWall),
                ShellScreen.Main => new OfferWindowSize(
                    areaWidth > 0 ? Math.Min(MainNaturalWidth, areaWidth) : MainNaturalWidth,
                    areaHeight > 0 ? Math.Min(MainNaturalHeight, areaHeight) : MainNaturalHeight),
                _ => default,
            };
            SetDefaultSize((int)Math.Round(size.Width), (int)Math.Round(size.Height));
        }
        catch (Exception e)
        {
            // A sizing failure is only logged; the window keeps its previous default size.
            Console.Error.WriteLine($"[{DateTime.UtcNow:u}] step window sizing failed: {e.Message}");
        }
    }

    /// <summary>The current monitor's geometry in points; the first monitor
    /// when the window has no surface yet. (0, 0) when it cannot be read.</summary>
    private (double Width, double Height) WorkArea()
    {
        try
        {
            var display = GetDisplay();
            var surface = GetSurface();
            var monitor = surface is not null ? display?.GetMonitorAtSurface(surface) : null;
            if (monitor is null)
            {
                var monitors = display?.GetMonitors();
                if (monitors is not null && monitors.GetNItems() > 0)
                    monitor = monitors.GetObject(0) as Gdk.Monitor;
            }
            // Both (0, 0) returns mean "unknown", which the sizing code treats as no cap.
            if (monitor is null) return (0, 0);

            var rect = monitor.Geometry;
            return (rect.Width, rect.Height);
        }
        catch
        {
            return (0, 0);
        }
    }

    private static void ApplyAppCss()
    {
        GalvorixTheme.Install();
    }
}
