/*
 * Drives MainWindowViewModel through its screens. An unpaid user goes Welcome, sign-in, Money and
 * must never be routed to Main; a granted user lands on Main and an external PDF opens as the
 * active document. Each test starts from a fresh user home, and the collection definition keeps
 * every test in this collection from running in parallel.
 */
using BravelyAccount.Onboarding;
using GALVORIX.Services;
using GALVORIX.ViewModels;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>The shell's routing behind the licence gate, and opening a file once past it.</summary>
[Collection(nameof(ShellTests))]
public class ShellTests
{
    public ShellTests()
    {
        NewUserHome("galvorix-shell-");
    }

    [Fact]
    public async Task UnpaidUserReachesWelcomeSignInAndMoneyButNeverTheDocuments()
    {
        var shell = new MainWindowViewModel();
        var screens = new List<ShellScreen>();
        // Every Screen change is recorded, so a passing visit to Main is caught even though the
        // final screen is Money.
        shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(shell.Screen)) screens.Add(shell.Screen); };

        await shell.InitializeAsync();
        Assert.Equal(ShellScreen.Welcome, shell.Screen);
        Assert.False(shell.IsLoading);

        Assert.IsType<WelcomeViewModel>(shell.CurrentViewModel).GetStarted!();
        var signIn = Assert.IsType<OnboardingViewModel>(shell.CurrentViewModel);
        await signIn.SignInAsync(AuthProvider.Email);
        await Until(() => shell.Screen == ShellScreen.Money);

        Assert.IsType<PaywallViewModel>(shell.CurrentViewModel);
        Assert.DoesNotContain(ShellScreen.Main, screens);
        Assert.Null(shell.Documents);
    }

    [Fact]
    public async Task GrantedAccessReachesMainAndOpensAnExternalPdfInATab()
    {
        var shell = await GrantedAsync();
        Assert.Equal(ShellScreen.Main, shell.Screen);
        Assert.NotNull(shell.Viewer);

        var path = OnePagePdfFile();
        shell.OpenExternalFile(path);
        await Until(() => shell.Viewer!.HasDocument);
        Assert.Equal(path, shell.Documents!.Active.FilePath);
    }
}

/// <summary>The shell tests point the XDG folders elsewhere, so they run alone.</summary>
[CollectionDefinition(nameof(ShellTests), DisableParallelization = true)]
public class ShellTestsCollection;
