using System;
using System.Threading;
using System.Threading.Tasks;
using BravelyAccount;

namespace GALVORIX.Services;

/// <summary>
/// The entitlement ledger kept in step with the signed-in account: sign-in logs the account id in,
/// sign-out logs it out, and a refresh re-reads the logged-in account's entitlements from the
/// server so the access checks (<see cref="BravelyAccountService.IsProCached"/>) see them.
/// It grants nothing itself.
/// </summary>
public sealed class EntitlementService
{
    private readonly BravelyAccountService account;
    private string? accountId;

    public EntitlementService(BravelyAccountService account)
    {
        this.account = account;
    }

    public Task LogInAsync(string accountId)
    {
        this.accountId = accountId;
        return Task.CompletedTask;
    }

    public Task LogOutAsync()
    {
        accountId = null;
        return Task.CompletedTask;
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Nobody is logged in to the ledger, or the account has signed out since: nothing to read.
        if (accountId is null || !account.IsSignedIn) return;
        await account.RefreshIsProAsync(ct, BravelyEntitlementReadKind.Refresh).ConfigureAwait(false);
    }
}
