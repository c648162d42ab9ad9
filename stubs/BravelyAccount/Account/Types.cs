// Stands in for the maker account library's small value types: configuration, API errors,
// entitlements, read reasons, provider hints, checkout plans, restore and activation-poll results,
// trial results.
namespace BravelyAccount;

/// <summary>Which backend configuration the library runs against.</summary>
public sealed record BravelyConfig(string Environment, string AppSlug, string AppVersion, string LibraryVersion)
{
    public static BravelyConfig Production(string appSlug, string appVersion, string accountLibVersion)
        => new("production", appSlug, appVersion, accountLibVersion);
}

/// <summary>An account API call that failed with an HTTP status.</summary>
public sealed class BravelyApiException : Exception
{
    public BravelyApiException(int statusCode, string? serverError, string message) : base(message)
    {
        StatusCode = statusCode;
        ServerError = serverError;
    }

    public int StatusCode { get; }
    public string? ServerError { get; }
}

/// <summary>One entitlement of the signed-in account.</summary>
public sealed class Entitlement
{
    public bool Active { get; init; }
    public string? LookupKey { get; init; }
}

public sealed class EntitlementsChangedEventArgs : EventArgs
{
}

/// <summary>Why the entitlements or access state are read (kept for the read's bookkeeping).</summary>
public enum BravelyEntitlementReadKind
{
    StartupCheck,
    Durable,
    PaywallOpen,
    PurchaseReturn,
    Refresh,
    SheetGate,
    TrialStart,
}

/// <summary>The sign-in client; only its provider hint is used by the program.</summary>
public static class OAuthClient
{
    public enum ProviderHint
    {
        Apple,
        Google,
        Email,
    }
}

/// <summary>A checkout request for one plan.</summary>
public sealed class PaddlePlan
{
    public string Plan { get; init; } = string.Empty;
    public string? PriceId { get; init; }
    public Uri? ReturnUrl { get; init; }
}

public enum RestoreOutcome
{
    NoSession,
    Restored,
    HeldStorageUnavailable,
}

/// <summary>What restoring the saved session found.</summary>
public sealed record RestoreResult(RestoreOutcome Outcome, bool StorageUnreadable);

public enum ActivationPollOutcome
{
    Fresh,
    Stale,
    Degraded,
    Error,
    Throttle,
}

/// <summary>One activation poll: whether the access state was read fresh, or why not.</summary>
public sealed class ActivationPollRead
{
    public ActivationPollOutcome Outcome { get; init; }
    public TimeSpan RetryAfter { get; init; }
    public bool StorageUnavailable { get; init; }

    /// <summary>No read could be made (signed out, or nothing to read from).</summary>
    public static ActivationPollRead Unavailable() => new() { Outcome = ActivationPollOutcome.Error };

    internal static ActivationPollRead Fresh() => new() { Outcome = ActivationPollOutcome.Fresh };
}

public enum BravelyTrialKind
{
    NoCard,
}

public sealed record TrialGrantResult(bool AlreadyEntitled);

public sealed record TrialExtensionResult(bool Extended);

/// <summary>The signed-in account.</summary>
public sealed record BravelyAccountInfo(string BravelyAccountId, string? Email);

/// <summary>The account's trial, when one was started.</summary>
public sealed record BravelyTrialInfo(DateTimeOffset? StartedAt);
