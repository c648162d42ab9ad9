/*
 * Drives the shell view model from the welcome screen through sign-in to the paywall, and checks
 * that for an unpaid user the trial, purchase and purchase-sync actions leave the shell on the
 * money screen with no documents opened. The other tests start from a shell that has passed the
 * gate, or use the services directly, and cover settings, tabs, the default PDF app, the theme,
 * analytics opt-out, diagnostics upload, crash capture, the update check and shortcut keys.
 * Membership of the ShellTests collection keeps xUnit from running these tests in parallel with
 * each other or with that collection, while several of them change static state such as the theme
 * and the crash hooks.
 */
using BravelyAccount.Onboarding;
using GALVORIX.Gtk;
using GALVORIX.Services;
using GALVORIX.Services.Updates;
using GALVORIX.Tabs;
using GALVORIX.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>
/// The account and app jobs: the money screens an unpaid user reaches (nothing there opens the
/// documents), and behind the gate (the billing stand-in's test-only call) settings, tabs and the
/// app's services.
/// </summary>
[Collection(nameof(ShellTests))]
public class AccountJobsTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so this setup runs before each test
    /// and each one begins with its own NewUserHome call.
    /// </summary>
    public AccountJobsTests()
    {
        NewUserHome("galvorix-account-");
    }

    // Welcome → sign in → the money screen, as a new unpaid user.
    private static async Task<(MainWindowViewModel Shell, PaywallViewModel Money)> SignedInUnpaidAsync()
    {
        var shell = new MainWindowViewModel();
        await shell.InitializeAsync();
        // GetStarted is a nullable delegate, forced with the bang here; each IsType cast also
        // fails the test at once if the shell is on a different screen than expected.
        Assert.IsType<WelcomeViewModel>(shell.CurrentViewModel).GetStarted!();
        await Assert.IsType<OnboardingViewModel>(shell.CurrentViewModel).SignInAsync(AuthProvider.Email);
        // Sign-in moves the shell on asynchronously, so the screen is polled before the paywall
        // view model is read.
        await Until(() => shell.Screen == ShellScreen.Money);
        return (shell, Assert.IsType<PaywallViewModel>(shell.CurrentViewModel));
    }

    private static async Task<MainWindowViewModel> GrantedMainAsync()
    {
        // Asserting Main here makes a test that relies on the documents area fail at this point,
        // rather than with a null reference later.
        var shell = await GrantedAsync();
        Assert.Equal(ShellScreen.Main, shell.Screen);
        return shell;
    }

    /// <summary>
    /// The offer flag is already false, and calling the trial anyway must change nothing.
    /// </summary>
    [Fact]
    public async Task NoCardTrialIsNotOfferedAndGrantsNothing()
    {
        var (shell, money) = await SignedInUnpaidAsync();
        Assert.False(money.TryNowAvailable);

        money.StartNoCardTrial();
        // Success would show as a screen change, and no change can be awaited when none is
        // expected, so a fixed 200 ms wait comes before the checks on the screen and on the
        // missing documents object.
        await Task.Delay(200);
        Assert.Equal(ShellScreen.Money, shell.Screen);
        Assert.Null(shell.Documents);
    }

    [Fact]
    public async Task BuyingAPlanNeverActivates()
    {
        var (shell, money) = await SignedInUnpaidAsync();
        // The offers view is chosen first, as a user would, before the first slot is bought; Slots
        // must not be empty at that point.
        money.ChooseSeeOffers();

        await money.BuySlotAsync(money.Slots[0]);

        Assert.Equal("Checkout is unavailable right now. Please try again.", money.StatusMessage);
        // The failed checkout must also clear the busy flag.
        Assert.False(money.IsBusy);
        Assert.Equal(ShellScreen.Money, shell.Screen);
    }

    [Fact]
    public async Task SyncPurchasesFindsNoPurchase()
    {
        var (shell, money) = await SignedInUnpaidAsync();

        // Executing the command does not await the sync, so the test polls for the final message.
        money.SyncPurchasesCommand.Execute(null);

        await Until(() => money.StatusMessage == "No active purchase found on this account.");
        Assert.Equal(ShellScreen.Money, shell.Screen);
    }

    [Fact]
    public async Task SignOutReturnsToWelcomeAndQuitAsksTheWindowToClose()
    {
        var (shell, money) = await SignedInUnpaidAsync();
        var quit = false;
        shell.QuitRequested += () => quit = true;

        // Quit is checked with no wait, so QuitRequested must have fired by the time these
        // synchronous calls return; the move to Welcome after sign-out is awaited.
        money.Quit();
        money.SignOut();

        Assert.True(quit);
        await Until(() => shell.Screen == ShellScreen.Welcome);
        Assert.False(shell.Account!.IsSignedIn);
    }

    [Fact]
    public async Task SettingsChoiceOfWindowsOpensTheNextDocumentInANewWindow()
    {
        var shell = await GrantedMainAsync();
        SettingsViewModel? settings = null;
        // The settings view model is caught from the event the shell raises for the settings
        // window.
        shell.SettingsWindowRequested += vm => settings = vm;
        shell.OpenSettingsCommand.Execute(null);
        await Until(() => settings is not null);
        // With Windows placement the second external open must add a workspace rather than a tab,
        // which gives the count of 2.
        settings!.NewDocumentPlacement = NewDocumentPlacement.Windows;

        shell.OpenExternalFile(OnePagePdfFile());
        await Until(() => shell.Viewer!.HasDocument);
        shell.OpenExternalFile(OnePagePdfFile());
        await Until(() => shell.Documents!.Windows.Workspaces.Count == 2 && shell.Viewer!.HasDocument);
    }

    [Fact]
    public async Task NewTabOpensAndAnEmptyTabCloses()
    {
        var shell = await GrantedMainAsync();
        var windows = shell.Documents!.Windows;

        var tab = windows.NewTab();
        Assert.Same(tab, windows.Active);
        // The granted shell starts with one tab, so the new tab makes two and becomes the active
        // one.
        Assert.Equal(2, windows.AllTabs.Count);

        // The new tab holds no document, so closing the empty tab in front succeeds and leaves
        // one.
        Assert.True(windows.CloseEmptyTabInFront());
        Assert.Single(windows.AllTabs);
    }

    [Fact]
    public async Task MakeDefaultSetsTheUsersPdfDefaultThroughXdgMime()
    {
        var defaultApp = new DefaultPdfAppViewModel(null);

        await defaultApp.MakeDefaultAsync(false);

        Assert.Equal(DefaultPdfAppStatus.IsDefault, defaultApp.Status);
        // Path.Combine throws if XDG_CONFIG_HOME is unset, so the test needs that variable to
        // point at a writable folder whose mimeapps.list the call edits.
        Assert.Contains("application/pdf=dev.bravely.galvorix.desktop",
            File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "mimeapps.list")));
    }

    [Fact]
    public void LightDarkToggleFlipsTheAppearanceAndKeepsIt()
    {
        // Theme state is static, so the test compares against whatever mode it finds on entry
        // rather than a fixed start.
        var wasLight = GalvorixTheme.IsLight;
        var changed = 0;
        GalvorixTheme.Changed += () => changed++;

        GalvorixTheme.Toggle();

        Assert.NotEqual(wasLight, GalvorixTheme.IsLight);
        Assert.Equal(1, changed);
        // The stored mode is the new one: starting light, the toggle stores "dark", and starting
        // dark it stores "light".
        Assert.Equal(wasLight ? "dark" : "light", SettingsStore.GetString("themeMode", null));
    }

    [Fact]
    public async Task AnalyticsOptOutStopsCapture()
    {
        // The app-events mirror (the program ships no analytics key) at the loopback address the
        // tests give it, served by the local server.
        var mirror = new Uri(Environment.GetEnvironmentVariable("GALVORIX_APP_EVENTS_URL")!);
        // The server listens on the port of the mirror address, so events the service tracks
        // arrive in its state.
        await using var server = await StartLocalServerAsync($"http://127.0.0.1:{mirror.Port}");
        var state = server.Services.GetRequiredService<GalvorixServer.State>();
        // Captured events are read under state.Gate, the same lock the clear below takes.
        bool Captured() { lock (state.Gate) return state.CapturedEvents.Contains("text_lines_aligned_left"); }
        var analytics = new AnalyticsService("REPLACE_WITH_POSTHOG_PROJECT_KEY", "https://us.i.posthog.com");

        analytics.Track("text_lines_aligned_left");
        // Tracking sends in the background, so the first event is polled for before opting out.
        await Until(Captured);

        analytics.TelemetryEnabled = false;
        lock (state.Gate) state.CapturedEvents.Clear();
        analytics.Track("text_lines_aligned_left");
        // An absence cannot be awaited, so after opting out the test waits one second and checks
        // that the cleared list still lacks the event.
        await Task.Delay(1000);
        Assert.False(Captured());
        // A new instance also reports telemetry off, so the opt-out outlives the instance that set
        // it.
        Assert.False(new AnalyticsService("REPLACE_WITH_POSTHOG_PROJECT_KEY", "https://us.i.posthog.com").TelemetryEnabled);
    }

    [Fact]
    public async Task DiagnosticReportUploadsAndGetsAShortCode()
    {
        // A free port gives each run its own origin, and ToLocalServer routes the uploader's
        // requests there.
        var origin = $"http://localhost:{FreePort()}";
        await using var server = await StartLocalServerAsync(origin);
        using var http = new HttpClient(new ToLocalServer(origin));
        // The uploader gets a fixed account id and a check that always allows the upload.
        var uploader = new DiagnosticUploader(_ => Task.FromResult<string?>("account-a"), () => true, httpClient: http);

        // The returned code must be exactly eight characters drawn from A to Z and 2 to 9.
        Assert.Matches("^[A-Z2-9]{8}$", await uploader.UploadManualAsync());
    }

    [Fact]
    public async Task CrashIsWrittenToCrashLogAndOfferedAtTheNextStart()
    {
        var logs = Directory.CreateTempSubdirectory("galvorix-crash-").FullName;
        // Crash output goes to the temporary folder and the exit hook does nothing, so the
        // simulated GLib crash below does not end the test process; finally restores both hooks
        // and ends the session.
        CrashCapture.LogsDirectoryForTests = logs;
        CrashCapture.ExitProcess = _ => { };
        try
        {
            // The first session, number 1, finds no earlier crash and returns null.
            Assert.Null(SessionTrail.BeginSession(logs, "1.0.0", 1, _ => false));
            CrashCapture.OnGLibUnhandled(new InvalidOperationException("boom"));
            Assert.Contains("type=System.InvalidOperationException", await File.ReadAllTextAsync(Path.Combine(logs, "crash.log")));

            // Session 2 finds the crash written during session 1 and returns a report naming the
            // exception.
            var report = SessionTrail.BeginSession(logs, "1.0.0", 2, _ => false);
            Assert.Contains("InvalidOperationException", report);
        }
        finally
        {
            SessionTrail.EndSession();
            CrashCapture.LogsDirectoryForTests = null;
            CrashCapture.ExitProcess = Environment.Exit;
        }
    }

    [Fact]
    public async Task UpdateCheckOnABuildVelopackDidNotInstallSaysSo()
    {
        // An empty argument list is a plain start; the test run was not installed by the updater,
        // so the check reports NotInstalled.
        UpdateProviderRegistry.HandleStartup([]);
        var result = await UpdateProviderRegistry.Create().CheckInteractiveAsync();

        Assert.Equal(UpdateCheckStatus.NotInstalled, result.Status);
    }

    [Fact]
    public void HelpAndShortcutListKeys()
    {
        // F1 with no modifier flags maps to Help; the question key with the first two flags set
        // maps to the shortcut list.
        Assert.Equal(AppCommand.Help, AppShortcuts.For((uint)Gdk.Key.F1, false, false, false));
        Assert.Equal(AppCommand.ShortcutList, AppShortcuts.For((uint)Gdk.Key.question, true, true, false));
    }
}
