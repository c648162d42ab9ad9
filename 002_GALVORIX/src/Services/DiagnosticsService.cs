using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GALVORIX.Services;

/// <summary>
/// App-wide diagnostics service. Holds the one <see cref="Uploader"/> the
/// whole process shares, so manual and automatic upload triggers go through
/// the same uploader.
/// </summary>
public sealed class DiagnosticsService
{
    /// <summary>
    /// Written only under InitGate; reads through Shared are unlocked and may see null before
    /// Initialize.
    /// </summary>
    private static DiagnosticsService? _shared;
    private static readonly object InitGate = new();

    private readonly DiagnosticUploader _uploader;

    /// <summary>
    /// Optional extra-snapshot provider, set after construction by the
    /// caller. Null = no extra fields in the snapshot.
    /// </summary>
    private volatile Func<IReadOnlyDictionary<string, object?>?>? _extraSnapshotProvider;

    private DiagnosticsService(DiagnosticUploader uploader)
    {
        _uploader = uploader;
    }

    /// <summary>App-wide service. Null until <see cref="Initialize"/>.</summary>
    public static DiagnosticsService? Shared => _shared;

    /// <summary>
    /// Creates and caches the shared service. Pass:
    /// <list type="bullet">
    ///   <item><paramref name="basAccessor"/> – async accessor returning the
    ///   cached account token, or null when there is none.</item>
    ///   <item><paramref name="diagnosticsEnabled"/> – live source for the
    ///   opt-out toggle.</item>
    ///   <item><paramref name="analyticsTrack"/> – optional analytics event
    ///   sink.</item>
    /// </list>
    /// Idempotent: a second call returns the first instance.
    /// </summary>
    public static DiagnosticsService Initialize(
        Func<CancellationToken, Task<string?>> basAccessor,
        Func<bool> diagnosticsEnabled,
        Action<string, IDictionary<string, object?>?>? analyticsTrack)
    {
        // The lock makes concurrent first calls build exactly one uploader; later arguments are
        // ignored once set.
        lock (InitGate)
        {
            if (_shared is not null) return _shared;
            // The uploader closure needs the service instance, which does not exist until after
            // the uploader, so it captures this variable and reads it lazily.
            DiagnosticsService? instance = null;
            var uploader = new DiagnosticUploader(
                basAccessor,
                diagnosticsEnabled,
                extraProvider: () => instance?._extraSnapshotProvider?.Invoke(),
                analyticsTrack: analyticsTrack);
            instance = new DiagnosticsService(uploader);
            _shared = instance;
            return _shared;
        }
    }

    /// <summary>The shared uploader.</summary>
    public DiagnosticUploader Uploader => _uploader;

    /// <summary>
    /// Replace the "extra fields" provider post-construction.
    /// Pass `null` to clear it.
    /// </summary>
    public void SetExtraSnapshotProvider(Func<IReadOnlyDictionary<string, object?>?>? provider)
    {
        // Volatile field, so the uploader's next snapshot sees the new provider without a lock.
        _extraSnapshotProvider = provider;
    }

    /// <summary>
    /// Starts an automatic upload for <paramref name="terminateReason"/>.
    /// Returns the underlying task so the app can choose to fire-and-forget
    /// or wait briefly for the upload to drain before the process exits.
    /// </summary>
    public Task UploadAutoAsync(string terminateReason, CancellationToken ct = default)
        => _uploader.UploadAutoAsync(terminateReason, ct);
}
