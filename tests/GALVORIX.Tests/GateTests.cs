/*
 * Checks that a trial lapsing while the nudge screen is up moves the paywall to its final wall,
 * keeps the shell on the money screen and leaves no documents open to reach; each test starts from
 * a fresh user home.
 */
using BravelyAccount.Onboarding;
using GALVORIX.ViewModels;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>The licence gate where access runs out while a money screen is up.</summary>
[Collection(nameof(ShellTests))]
public class GateTests
{
    public GateTests()
    {
        NewUserHome("galvorix-gate-");
    }

    [Fact]
    public async Task TrialLapsingOnTheNudgeTakesAwayItsKeepTryingDoorToTheDocuments()
    {
        var shell = await GrantedAsync(new AccessState(AccessStateKind.Trial, DateTimeOffset.UtcNow.AddHours(1)));
        var money = Assert.IsType<PaywallViewModel>(shell.CurrentViewModel);
        Assert.Equal(MoneyScreen.Nudge, money.Screen);

        shell.Account.Manager.SetAccessStateForTesting(new AccessState(AccessStateKind.Expired));
        // The screen changes after the new access state arrives, so the test polls up to 20 times.
        await Until(() => money.Screen != MoneyScreen.Nudge, tries: 20);

        Assert.Equal(MoneyScreen.FinalWall, money.Screen);
        Assert.Equal(ShellScreen.Money, shell.Screen);
        Assert.Null(shell.Documents);
    }
}
