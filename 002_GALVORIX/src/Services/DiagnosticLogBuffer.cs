using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace GALVORIX.Services;

/// <summary>
/// Process-wide ring buffer of the most recent log lines (at most
/// <see cref="Capacity"/> entries).
///
/// Redaction happens once, here, at capture time: every message and exception
/// message is pushed through <see cref="LogRedaction"/> before it is stored, so
/// every later reader sees the same safe text.
///
/// State lives on the instance (no hidden static mutable state), with
/// <see cref="Shared"/> as the app-wide singleton. Thread-safe: captures and
/// snapshots can race freely.
/// </summary>
public sealed class DiagnosticLogBuffer
{
    /// <summary>Fixed bound: the buffer never exceeds this many entries.</summary>
    public const int Capacity = 200;

    /// <summary>
    /// Live-log firehose seam: when set, WARN and ERROR entries are also
    /// passed to it.
    /// </summary>
    public static volatile Action<string, string, string, Exception?>? FirehoseBridge;

    /// <summary>
    /// Lazy defaults to thread-safe init, so racing first calls to Shared get the same instance.
    /// </summary>
    private static readonly Lazy<DiagnosticLogBuffer> Lazy =
        new(() => new DiagnosticLogBuffer());

    private readonly object sync = new();
    private readonly Queue<DiagnosticLogEntry> entries = new();
    private readonly int capacity;
    private readonly Func<DateTimeOffset> now;
    private int minLevelValue = (int)BravelyLogLevel.Info;

    public DiagnosticLogBuffer(int capacity = Capacity, Func<DateTimeOffset>? now = null)
    {
        // A capacity of zero or less is raised to 1 so the eviction loop always keeps the newest
        // entry.
        this.capacity = Math.Max(1, capacity);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>App-wide instance. Prefer injecting a buffer where practical.</summary>
    public static DiagnosticLogBuffer Shared => Lazy.Value;

    /// <summary>
    /// Lower bound for captured entries; entries below it are dropped at
    /// capture. Can be changed at runtime.
    /// </summary>
    public BravelyLogLevel MinLevel
    {
        // Stored as an int so it can be read and written with Volatile without a lock.
        get => (BravelyLogLevel)Volatile.Read(ref minLevelValue);
        set => Volatile.Write(ref minLevelValue, (int)value);
    }

    /// <summary>Captures a DEBUG entry.</summary>
    public void Debug(string category, string msg)
        => Add("debug", category, msg, exception: null);

    /// <summary>Captures an INFO entry.</summary>
    public void Info(string category, string msg)
        => Add("info", category, msg, exception: null);

    /// <summary>Captures a WARN entry.</summary>
    public void Warn(string category, string msg, Exception? exception = null)
        => Add("warn", category, msg, exception);

    /// <summary>Captures an ERROR entry.</summary>
    public void Error(string category, string msg, Exception? exception = null)
        => Add("error", category, msg, exception);

    /// <summary>
    /// Redacts and captures an entry, dropped below <see cref="MinLevel"/>, and
    /// evicts the oldest entry once the capacity is exceeded.
    /// </summary>
    public void Add(string level, string category, string msg, Exception? exception = null)
    {
        // Unknown level strings count as info for filtering but keep their own text in the stored
        // entry.
        var levelValue = level switch
        {
            "debug" => 0,
            "info" => 1,
            "warn" => 2,
            "error" => 3,
            _ => 1,
        };
        // Filtering happens before redaction, so dropped entries cost no redaction work.
        if (levelValue < Volatile.Read(ref minLevelValue)) return;

        var entry = new DiagnosticLogEntry(
            Ts: now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            Level: level,
            Category: category,
            Msg: LogRedaction.Redact(msg),
            ExceptionType: exception?.GetType().Name,
            ExceptionMessage: exception == null ? null : LogRedaction.Redact(exception.Message));
        lock (sync)
        {
            entries.Enqueue(entry);
            // A loop, not a single Dequeue, keeps the bound even though each call adds only one
            // entry.
            while (entries.Count > capacity)
            {
                entries.Dequeue();
            }
        }

        if (level == "warn" || level == "error")
        {
            // The bridge gets the same redacted text stored in the buffer, with the exception
            // replaced by one carrying only the redacted message.
            try { FirehoseBridge?.Invoke(level, category, entry.Msg, exception == null ? null : new Exception(entry.ExceptionMessage)); }
            catch { /* the sink must never break the host process */ }
        }
    }

    /// <summary>
    /// Oldest-to-newest copy of the current entries. Safe to call from any
    /// thread while captures continue.
    /// </summary>
    public IReadOnlyList<DiagnosticLogEntry> Snapshot()
    {
        lock (sync)
        {
            // ToArray copies under the lock, so callers can enumerate the result while captures
            // continue.
            return entries.ToArray();
        }
    }

    /// <summary>
    /// The newest <paramref name="max"/> entries, oldest-first. Safe to call
    /// from any thread while captures continue; a caller asking for fewer
    /// entries than are resident gets the most recent slice.
    /// </summary>
    public IReadOnlyList<DiagnosticLogEntry> SnapshotNewest(int max)
    {
        // Zero or a negative max returns an empty list rather than throwing.
        if (max <= 0) return Array.Empty<DiagnosticLogEntry>();
        lock (sync)
        {
            // With 200 resident and max 15, Skip(185) returns the newest 15 in oldest-first order.
            return entries.Count <= max
                ? entries.ToArray()
                : entries.Skip(entries.Count - max).ToArray();
        }
    }
}
