// Stands in for the maker onboarding library's access state and the policies read from it
// (AccessState, AccessStateKind, TrialChooserPolicy, MoneySurface, MoneySurfaceRouter).
namespace BravelyAccount.Onboarding;

public enum AccessStateKind
{
    /// <summary>Not known (no read yet, or nothing to read): opens nothing.</summary>
    Unknown = 0,
    /// <summary>Signed in without any access.</summary>
    None,
    Trial,
    NoCardTrialActive,
    Expired,
    Pro,
    EntitledPurchase,
    PurchasedStock,
}

/// <summary>What the account may do right now.</summary>
public sealed class AccessState
{
    public AccessState(AccessStateKind kind, DateTimeOffset? endsAt = null, bool extensionAvailable = false)
    {
        Kind = kind;
        EndsAt = endsAt;
        ExtensionAvailable = extensionAvailable;
    }

    public static AccessState Unknown { get; } = new(AccessStateKind.Unknown);

    public AccessStateKind Kind { get; }

    /// <summary>When a trial ends; null when no trial is running.</summary>
    public DateTimeOffset? EndsAt { get; }

    public bool ExtensionAvailable { get; }

    /// <summary>Time left until <see cref="EndsAt"/>; zero when none or past.</summary>
    public TimeSpan Remaining(DateTimeOffset now)
        => EndsAt is { } end && end > now ? end - now : TimeSpan.Zero;
}

public static class TrialChooserPolicy
{
    /// <summary>The no-card trial is offered only to a signed-in account that never had access.</summary>
    public static bool TryNowAvailable(AccessState access)
        => access is not null && access.Kind == AccessStateKind.None;
}

/// <summary>The money surfaces an access state routes to.</summary>
public enum MoneySurface
{
    Chooser,
    Nudge,
    ExtendAccount,
    FinalWall,
    None,
}

public static class MoneySurfaceRouter
{
    /// <summary>
    /// Paid access needs no money surface; a running trial gets the nudge; an expired trial gets the
    /// extension when one is left, else the final wall; everything else starts at the chooser.
    /// </summary>
    public static MoneySurface For(AccessState access) => access?.Kind switch
    {
        AccessStateKind.Pro or AccessStateKind.EntitledPurchase or AccessStateKind.PurchasedStock => MoneySurface.None,
        AccessStateKind.Trial or AccessStateKind.NoCardTrialActive => MoneySurface.Nudge,
        AccessStateKind.Expired => access.ExtensionAvailable ? MoneySurface.ExtendAccount : MoneySurface.FinalWall,
        _ => MoneySurface.Chooser,
    };
}
