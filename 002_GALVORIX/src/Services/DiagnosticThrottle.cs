using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GALVORIX.Services;

/// <summary>
/// Persisted "one upload per terminate reason per hour" gate.
///
/// The map of reason to last-upload epoch is kept in memory after the first
/// load and written back through the settings store on every recorded upload.
/// </summary>
public sealed class DiagnosticThrottle
{
    /// <summary>
    /// This key names the settings entry that holds the JSON map, so changing it orphans stored
    /// timestamps and resets every reason's window.
    /// </summary>
    public const string ThrottleKey = "diagnosticThrottle";
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly object sync = new();
    private readonly Func<string?> read;
    private readonly Action<string?> write;
    private readonly Func<DateTimeOffset> now;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// Last known map content (unix-seconds epoch per reason). Populated
    /// lazily on first access and updated on every persist.
    /// </summary>
    private Dictionary<string, long>? cache;

    public DiagnosticThrottle(
        Func<string?>? read = null,
        Action<string?>? write = null,
        Func<DateTimeOffset>? now = null)
    {
        // Tests replace read, write and now to avoid the real settings store and clock.
        this.read = read ?? (() => SettingsStore.GetString(ThrottleKey, null));
        this.write = write ?? (json => SettingsStore.SetString(ThrottleKey, json));
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Has <paramref name="terminateReason"/> not been uploaded within
    /// <see cref="Window"/>? Reasons are independent of each other.
    /// </summary>
    public bool ShouldUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            // A reason never seen before uploads immediately.
            if (!map.TryGetValue(terminateReason, out var lastEpoch)) return true;

            // Epoch ≥ 1 h old (or in the future, e.g. clock skew) → fresh.
            var elapsed = now() - DateTimeOffset.FromUnixTimeSeconds(lastEpoch);
            // Last upload at 10:00 gives elapsed 0:59 at 10:59, which is blocked, and 1:00 at
            // 11:00, which is allowed; a future stamp gives a negative elapsed and is allowed.
            return elapsed < TimeSpan.Zero || elapsed >= Window;
        }
    }

    /// <summary>
    /// Stamp <paramref name="terminateReason"/> with the current UTC
    /// epoch and persist the map.
    /// </summary>
    public void RecordUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            // Whole seconds only, so the window may open up to one second early.
            map[terminateReason] = now().ToUnixTimeSeconds();
            Persist(map);
        }
    }

    /// <summary>
    /// Called only under sync, so the lazy fill of cache cannot race.
    /// </summary>
    private Dictionary<string, long> Load()
    {
        // Once loaded (or persisted this process) the cached map is
        // authoritative.
        if (cache is not null) return cache;

        var json = read();
        if (string.IsNullOrWhiteSpace(json))
        {
            // Reason keys compare case-sensitively, so "Crash" and "crash" throttle separately.
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
            return cache;
        }
        try
        {
            // A map read from JSON uses the default comparer, not the explicit Ordinal one; for
            // string keys both compare the same way.
            cache = JsonSerializer.Deserialize<Dictionary<string, long>>(json, JsonOptions)
                ?? new Dictionary<string, long>(StringComparer.Ordinal);
        }
        catch
        {
            // Corrupt settings entry — never let a bad blob wedge the
            // diagnostics uploader. The next RecordUpload writes a fresh
            // map over the corrupt entry.
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
        }
        return cache;
    }

    private void Persist(Dictionary<string, long> map)
    {
        // The cache is updated before the write, so in-process throttling holds even when
        // persisting fails.
        cache = map;

        // Fail-open: a disk-write failure here costs at most one window's
        // throttling, never an upload.
        try
        {
            write(JsonSerializer.Serialize(map, JsonOptions));
        }
        catch
        {
        }
    }
}
