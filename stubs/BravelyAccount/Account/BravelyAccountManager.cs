// Stands in for the maker account library's BravelyAccountManager. Sign-in is a local stand-in: it
// signs in a local account without any network and keeps the web-session token in the program's
// IBravelyStorage under "bas.v1". Billing always answers unpaid: no entitlements, an access state
// that opens nothing, no trial, no extension, no checkout, no portal. Only the test-only
// SetAccessStateForTesting changes the access state.
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace BravelyAccount;

public sealed class BravelyAccountManager : IAsyncDisposable
{
    public enum State
    {
        SignedOut,
        SignedIn,
    }

    /// <summary>The key the web-session token is kept under (the program reads it directly).</summary>
    internal const string SessionKey = "bas.v1";
    internal const string AccountKey = "account.v1";

    private readonly IBravelyStorage _storage;
    private readonly object _gate = new();
    private BravelyAccountInfo? _account;
    private AccessState _access = AccessState.Unknown;
    private IReadOnlyList<Entitlement>? _entitlements;

    private BravelyAccountManager(BravelyConfig config, IBravelyStorage storage)
    {
        Config = config;
        _storage = storage;
    }

    public static Task<BravelyAccountManager> CreateAsync(BravelyConfig config, IBravelyStorage storage,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(storage);
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new BravelyAccountManager(config, storage));
    }

    public BravelyConfig Config { get; }

    public State CurrentState
    {
        get { lock (_gate) return _account is null ? State.SignedOut : State.SignedIn; }
    }

    public BravelyAccountInfo? Account
    {
        get { lock (_gate) return _account; }
    }

    /// <summary>There is no offline mode: only a signed-in account counts.</summary>
    public bool IsSignedInOrOffline => CurrentState == State.SignedIn;

    public AccessState AccessState
    {
        get { lock (_gate) return _access; }
    }

    /// <summary>No trial is ever started here.</summary>
    public BravelyTrialInfo? Trial => null;

    public string InstallId { get; private set; } = string.Empty;

    public OfferSetupStore OfferSetup { get; } = new();

    public IReadOnlyList<Entitlement>? Entitlements
    {
        get { lock (_gate) return _entitlements; }
    }

    /// <summary>No entitlement read is ever resolved against a server.</summary>
    public bool LastEntitlementReadResolved => false;

    public event EventHandler<EntitlementsChangedEventArgs>? EntitlementsChanged;

    public async Task EnsureInstallIdAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        InstallId = await BravelyInstallMetrics.GetOrCreateInstallIdAsync(_storage).ConfigureAwait(false);
    }

    /// <summary>
    /// Signs in a local account (no browser, no network): mints an account id and a session token and
    /// stores both, so a restart restores the session.
    /// </summary>
    public async Task<BravelyAccountInfo> SignInAsync(CancellationToken ct = default, OAuthClient.ProviderHint? provider = null)
    {
        ct.ThrowIfCancellationRequested();
        var account = new BravelyAccountInfo("acct_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)), LocalEmail());
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        await _storage.SetSecretAsync(AccountKey, JsonSerializer.SerializeToUtf8Bytes(account), ct).ConfigureAwait(false);
        await _storage.SetSecretAsync(SessionKey, Encoding.UTF8.GetBytes(token), ct).ConfigureAwait(false);
        lock (_gate)
        {
            _account = account;
            _entitlements = null;
        }
        return account;
    }

    /// <summary>Removes the session token and the account record.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            _account = null;
            _entitlements = null;
        }
        await _storage.RemoveSecretAsync(SessionKey, ct).ConfigureAwait(false);
        await _storage.RemoveSecretAsync(AccountKey, ct).ConfigureAwait(false);
    }

    /// <summary>Restores the stored session: signed in when both the account record and the token are there.</summary>
    public async Task<RestoreResult> RestoreWithResultAsync(CancellationToken ct = default)
    {
        byte[]? token, record;
        try
        {
            token = await _storage.GetSecretAsync(SessionKey, ct).ConfigureAwait(false);
            record = await _storage.GetSecretAsync(AccountKey, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new RestoreResult(RestoreOutcome.HeldStorageUnavailable, StorageUnreadable: true);
        }

        if (token is not { Length: > 0 } || record is not { Length: > 0 })
            return new RestoreResult(RestoreOutcome.NoSession, StorageUnreadable: false);

        BravelyAccountInfo? account;
        try { account = JsonSerializer.Deserialize<BravelyAccountInfo>(record); }
        catch (JsonException) { account = null; }
        if (account is null || string.IsNullOrWhiteSpace(account.BravelyAccountId))
            return new RestoreResult(RestoreOutcome.NoSession, StorageUnreadable: false);

        lock (_gate) _account = account;
        return new RestoreResult(RestoreOutcome.Restored, StorageUnreadable: false);
    }

    /// <summary>The account's entitlements: always none.</summary>
    public Task<IReadOnlyList<Entitlement>> GetEntitlementsAsync(bool forceRefresh = false, CancellationToken ct = default,
        BravelyEntitlementReadKind readReason = BravelyEntitlementReadKind.Refresh)
    {
        ct.ThrowIfCancellationRequested();
        IReadOnlyList<Entitlement> none = Array.Empty<Entitlement>();
        lock (_gate) _entitlements = CurrentStateUnlocked == State.SignedIn ? none : null;
        return Task.FromResult(none);
    }

    private State CurrentStateUnlocked => _account is null ? State.SignedOut : State.SignedIn;

    public Task<AccessState> GetAccessStateAsync(BravelyEntitlementReadKind reason, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(AccessState);
    }

    /// <summary>A read of the local access state: fresh when signed in, with nothing new in it.</summary>
    public Task<ActivationPollRead> ReadForActivationPollAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(CurrentState == State.SignedIn ? ActivationPollRead.Fresh() : ActivationPollRead.Unavailable());
    }

    /// <summary>No checkout is available: always null.</summary>
    public Task<string?> OpenCheckoutAsync(PaddlePlan plan, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<string?>(null);
    }

    /// <summary>No subscription portal is available: always null.</summary>
    public Task<string?> GetSubscriptionPortalUrlAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<string?>(null);
    }

    /// <summary>No trial is granted.</summary>
    public Task<TrialGrantResult> StartTrialAsync(BravelyTrialKind kind, string idempotencyKey, string? offerId, string installId)
        => Task.FromResult(new TrialGrantResult(AlreadyEntitled: false));

    /// <summary>No extension is granted.</summary>
    public Task<TrialExtensionResult> ExtendTrialAsync(string idempotencyKey)
        => Task.FromResult(new TrialExtensionResult(Extended: false));

    /// <summary>
    /// TEST ONLY: sets the access state a test starts from and raises <see cref="EntitlementsChanged"/>.
    /// Nothing in the library or the program calls it; no setting, file or start option reaches it.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void SetAccessStateForTesting(AccessState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_gate) _access = state;
        EntitlementsChanged?.Invoke(this, new EntitlementsChangedEventArgs());
    }

    public ValueTask DisposeAsync()
    {
        EntitlementsChanged = null;
        return ValueTask.CompletedTask;
    }

    private static string LocalEmail()
    {
        var user = Environment.UserName;
        if (string.IsNullOrWhiteSpace(user)) user = "user";
        return user.ToLowerInvariant() + "@localhost";
    }
}
