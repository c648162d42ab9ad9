// Stands in for the maker library's error firehose client and its consent record. It sends nothing
// anywhere: the consent choice is kept in the program's IBravelyStorage, and error lines stay in the
// in-memory DiagnosticLogBuffer.
using System.Text;

namespace BravelyAccount.Diagnostics;

public sealed class ErrorFirehoseClient
{
    private static ErrorFirehoseClient? _shared;

    private ErrorFirehoseClient(IBravelyStorage storage, string installId, string appSlug, string platform,
        string appVersion, string osDescription)
    {
        InstallId = installId;
        AppSlug = appSlug;
        Platform = platform;
        AppVersion = appVersion;
        OsDescription = osDescription;
        Consent = new FirehoseConsent(storage);
    }

    /// <summary>The shared client; null until <see cref="InitializeSharedAsync"/> ran.</summary>
    public static ErrorFirehoseClient? Shared => Volatile.Read(ref _shared);

    public static Task InitializeSharedAsync(IBravelyStorage storage, string installId, string appSlug,
        string platform, string appVersion, string osDescription)
    {
        ArgumentNullException.ThrowIfNull(storage);
        Volatile.Write(ref _shared, new ErrorFirehoseClient(storage, installId, appSlug, platform, appVersion, osDescription));
        return Task.CompletedTask;
    }

    public string InstallId { get; }
    public string AppSlug { get; }
    public string Platform { get; }
    public string AppVersion { get; }
    public string OsDescription { get; }

    public FirehoseConsent Consent { get; }
}

/// <summary>
/// The error-report consent: "on" or "off" in storage; with no record the default follows the region
/// (off in the EU, on elsewhere). A record that is neither reads as unreadable.
/// </summary>
public sealed class FirehoseConsent
{
    internal const string ConsentKey = "firehose_consent.v1";

    private readonly IBravelyStorage _storage;
    private volatile bool _isEu;

    internal FirehoseConsent(IBravelyStorage storage) => _storage = storage;

    public Task ResolveRegionAsync(GeoResult region)
    {
        ArgumentNullException.ThrowIfNull(region);
        _isEu = region.IsEu;
        return Task.CompletedTask;
    }

    public async Task<bool> IsUnreadableAsync(CancellationToken ct = default)
    {
        var raw = await _storage.GetSecretAsync(ConsentKey, ct).ConfigureAwait(false);
        return raw is not null && Parse(raw) is null;
    }

    public async Task<bool> IsEnabledAsync(CancellationToken ct = default)
    {
        var raw = await _storage.GetSecretAsync(ConsentKey, ct).ConfigureAwait(false);
        return raw is null ? !_isEu : Parse(raw) == true;
    }

    public Task EnableAsync(CancellationToken ct = default)
        => _storage.SetSecretAsync(ConsentKey, Encoding.UTF8.GetBytes("on"), ct);

    /// <summary>Records the opt-out (kept locally; there is no server to confirm it with).</summary>
    public Task ConfirmOptOutAsync(CancellationToken ct = default)
        => _storage.SetSecretAsync(ConsentKey, Encoding.UTF8.GetBytes("off"), ct);

    private static bool? Parse(byte[] raw) => Encoding.UTF8.GetString(raw).Trim() switch
    {
        "on" => true,
        "off" => false,
        _ => null,
    };
}
