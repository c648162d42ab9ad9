using System;
using BravelyAccount.Onboarding;

namespace GALVORIX.Onboarding;

/// <summary>
/// Decisions about letting the guided tour's send-for-signature step run for a signed-in account.
/// </summary>
internal static class DemoSendAccess
{
    /// <summary>
    /// The header stamped on the forced verification request after a grant.
    /// </summary>
    internal const string GrantJustLandedHeader = "X-Bravely-Activation-Poll";

    /// <summary>How new the grant's own confirmation has to be to count as proof — see
    /// <see cref="GrantIsFresh"/>.</summary>
    internal static readonly TimeSpan GrantFreshness = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Does the send step need the demonstration help? True exactly when the tour is running,
    /// the account is signed in, and access is not already usable.
    /// </summary>
    internal static bool NeedsPass(bool demoRunning, bool signedIn, bool accessIsUsable)
        => demoRunning && signedIn && !accessIsUsable;

    /// <summary>
    /// True only when the grant was confirmed no earlier than <see cref="GrantFreshness"/> ago
    /// and not in the future.
    /// </summary>
    internal static bool GrantIsFresh(DateTimeOffset? grantedAt, DateTimeOffset now)
        => grantedAt is { } at
           && now - at is { } age && age >= TimeSpan.Zero && age < GrantFreshness;
}
