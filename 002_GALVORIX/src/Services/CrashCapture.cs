using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;

namespace GALVORIX.Services;

/// <summary>
/// The crash-trail backstop. Unhandled managed exceptions (AppDomain,
/// unobserved tasks and GLib callbacks) are recorded to the shared
/// <see cref="DiagnosticLogBuffer"/> and written to a separate durable
/// `logs/crash.log` with `FileOptions.WriteThrough`, together with the most
/// recent log lines as crumbs. The file rotates at capture past a small cap,
/// so the trailing file is always the current crash's own incident entry.
///
/// <see cref="InstallDispatcherHandler"/> is accepted by the launcher and
/// kept, but intentionally records nothing.
/// </summary>
internal static class CrashCapture
{
    /// <summary>
    /// Overridden by tests to redirect output away from the real logs
    /// directory.
    /// </summary>
    internal static string? LogsDirectoryForTests;

    /// <summary>
    /// Dedicated, always-durable file for the *current* crash's incident entry.
    /// This file rotates at capture (see <see cref="MaxBytes"/>), so the
    /// trailing file is always the current crash's own incident entry.
    /// </summary>
    private static string CrashLogFile
        => Path.Combine(LogsDirectory, "crash.log");

    /// <summary>
    /// The test override wins whenever it is non-null, so every path below, including rotation,
    /// follows it.
    /// </summary>
    private static string LogsDirectory
        => LogsDirectoryForTests ?? DiagnosticPaths.LogsDirectory;

    /// <summary>
    /// Small cap for the *current* crash's entry, not historical retention: a
    /// pre-existing crash.log past this size is rolled to crash.log.1 before the
    /// current entry is appended.
    /// </summary>
    private const long MaxBytes = 256 * 1024;

    /// <summary>Format discriminator for a crumb line in <c>crash.log</c>.</summary>
    internal const string CrumbPrefix = "  crumb ";

    /// <summary>
    /// How many recent lines to attach under the incident entry. Bounded so a
    /// pathological log snapshot can't balloon a single crash event.
    /// </summary>
    private const int CrumbCount = 15;

    /// <summary>
    /// Serializes rotate-then-append across threads that crash at the same time, so two entries
    /// never interleave and rotation never moves a file mid-write.
    /// </summary>
    private static readonly object FileLock = new();

    /// <summary>Install gates, so a second install is a no-op instead of a
    /// double registration.</summary>
    private static int processHandlersInstalled;
    /// <summary>
    /// This gate is set but never read here; only the other two gates guard against double
    /// registration.
    /// </summary>
    private static int dispatcherHandlerInstalled;

    /// <summary>`detail=` value for a GLib unhandled exception (see
    /// <see cref="InstallGLibHandler"/>).</summary>
    internal const string GLibKind = "glib";

    /// <summary>
    /// Exit hook for the GLib handler. <c>Environment.Exit</c> in production; a
    /// seam so tests exercise the handler's behaviour without killing the test
    /// host.
    /// </summary>
    internal static Action<int> ExitProcess = Environment.Exit;

    /// <summary>
    /// Handler for <c>GLib.UnhandledException</c>: records the exception, keeps
    /// the session trail for the report, writes the exception to stderr and
    /// ends the process with exit code 1 instead of letting the app continue
    /// with inconsistent widget state.
    /// </summary>
    internal static void OnGLibUnhandled(Exception ex)
    {
        // Capture runs first so the durable file exists before anything that could fail or exit.
        Capture(GLibKind, ex);
        // Pin the trail so the report names this managed fault.
        SessionTrail.KeepForReport();
        // Caught-and-swallowed: a write failing on the way out must still
        // reach the termination.
        try
        {
            Console.Error.WriteLine($"UnhandledException - unhandled exception: {ex}");
        }
        catch (Exception) { }
        // Exit is last so capture, trail pinning and stderr all happen first; in tests the hook
        // returns and the method simply ends.
        ExitProcess(1);
    }

    /// <summary>Idempotent. Safe to call multiple times (tests, re-init).</summary>
    public static void InstallProcessHandlers()
    {
        // Exchange returns the old value, so only the first caller sees 0 and registers; later or
        // concurrent calls return at once.
        if (Interlocked.Exchange(ref processHandlersInstalled, 1) != 0) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Capture("appdomain", e.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Capture("task", e.Exception);
            e.SetObserved(); // do not re-raise; that would re-enter this handler
        };
    }

    /// <summary>
    /// Registers <see cref="OnGLibUnhandled"/> as the GLib unhandled-exception
    /// handler. Idempotent via its own gate.
    /// </summary>
    public static void InstallGLibHandler()
    {
        // This has its own gate, separate from the process handlers, so the two installs can run
        // in either order.
        if (Interlocked.Exchange(ref glibHandlerInstalled, 1) != 0) return;
        GLib.UnhandledException.SetHandler(OnGLibUnhandled);
    }

    private static int glibHandlerInstalled;

    /// <summary>
    /// Kept so app startup stays explicit about the Dispatcher seam. It is
    /// intentionally a no-op apart from setting its install gate.
    /// </summary>
    public static void InstallDispatcherHandler()
    {
        // Only sets the gate; nothing is subscribed, so calling it has no effect on crash capture.
        Interlocked.Exchange(ref dispatcherHandlerInstalled, 1);
    }

    /// <summary>
    /// The buffer write and the file write are guarded separately, so a failure in one never skips
    /// the other.
    /// </summary>
    private static void Capture(string kind, Exception? ex)
    {
        // Never let the capture path escape: a wedged log must not mask the
        // original event with a secondary throw out of a handler.
        var typeName = ex?.GetType().FullName ?? "(unknown)";
        var detail = "uncaught " + kind + ": " + typeName;
        try { DiagnosticLogBuffer.Shared.Error("crash", detail, ex); }
        catch (Exception) { /* the file capture below must still run */ }
        // WriteDurable swallows its own faults, so Capture never throws out of an exception
        // handler.
        WriteDurable(kind, typeName, ex);
    }

    /// <summary>
    /// Appends one <c>ERROR</c> incident line plus up to <see cref="CrumbCount"/>
    /// <c>crumb</c> lines to a small, dedicated, always-durable
    /// <c>logs/crash.log</c>, rolling it past <see cref="MaxBytes"/> first so the
    /// trailing file is always the current crash's own incident entry.
    ///
    /// The file is opened with <c>WriteThrough</c> and flushed to disk before
    /// the handler returns. Best-effort: never throws.
    /// </summary>
    private static void WriteDurable(string kind, string type, Exception? ex)
    {
        try
        {
            Directory.CreateDirectory(LogsDirectory);

            // Snapshot up to CrumbCount recent Shared entries for the crash-trail
            // attachment. The entries were already redacted when captured.
            IReadOnlyList<DiagnosticLogEntry> recent;
            // A failed snapshot still leaves an incident line with zero crumbs instead of dropping
            // the whole entry.
            try { recent = DiagnosticLogBuffer.Shared.SnapshotNewest(CrumbCount); }
            catch (Exception) { recent = Array.Empty<DiagnosticLogEntry>(); }

            // One timestamp is taken before the lock, so the entry time is when the crash was
            // captured, not when the lock was won.
            var at = DateTimeOffset.UtcNow;
            var block = FormatEntry(at, kind, type, ex, recent);

            lock (FileLock)
            {
                // Rotation runs under the same lock as the append, so the size check and the move
                // cannot race another writer.
                Rotate(CrashLogFile);
                // FileShare.ReadWrite lets a viewer or a concurrent reader hold the file open
                // without blocking this append.
                using var stream = new FileStream(
                    CrashLogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite,
                    bufferSize: 4096, FileOptions.WriteThrough);
                var bytes = Encoding.UTF8.GetBytes(block);
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes past the OS cache before the process may exit, for
                // example through ExitProcess(1).
                stream.Flush(flushToDisk: true);
            }
        }
        catch (Exception) { /* never let the handler itself fault */ }
    }

    /// <summary>
    /// Builds the durable terminal entry: one incident <c>ERROR</c> line whose
    /// message is the exception type plus redacted message and stack, followed
    /// by one <c>crumb</c>-prefixed line per recent log entry. The crumb grammar
    /// is `  crumb &lt;ts&gt; &lt;level&gt; &lt;category&gt; &lt;message&gt;`.
    /// </summary>
    internal static string FormatEntry(
        DateTimeOffset at,
        string kind,
        string type,
        Exception? ex,
        IReadOnlyList<DiagnosticLogEntry> crumbs)
    {
        // Fixed UTC millisecond format, e.g. 2024-01-02T03:04:05.678Z; it matches the buffer's Ts
        // so crumbs and incident sort together.
        var ts = at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        // The exception message can echo source text -- redact and collapse to
        // one line so the entry stays greppable.
        var msg = ex?.Message is { Length: > 0 } m
            ? LogRedaction.Redact(m).Replace('\n', ' ')
            : "-";
        // Stack traces are redacted but kept multi-line so the raw frames
        // survive.
        var stack = ex?.StackTrace is { Length: > 0 } st
            ? LogRedaction.Redact(st)
            : "-";
        // Only msg is collapsed; stack stays multi-line, so the incident can span several lines
        // before the first crumb.
        var sb = new StringBuilder(
            $"{ts} ERROR crash uncaught {kind} type={type} msg={msg} stack={stack}")
            .Append(Environment.NewLine);
        // Crumbs arrive oldest-first from SnapshotNewest, so the last crumb is the line logged
        // just before the crash.
        foreach (var crumb in crumbs)
        {
            // Collapse any embedded newline in the crumb message so a multi-line
            // log line can't spoof a sibling crumb line.
            sb.Append(CrumbPrefix).Append(crumb.Ts)
              .Append(' ').Append(crumb.Level)
              .Append(' ').Append(crumb.Category)
              .Append(' ').Append(crumb.Msg.Replace('\n', ' '))
              .Append(Environment.NewLine);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps <c>crash.log</c> small: a pre-existing file past
    /// <see cref="MaxBytes"/> is rolled to a single <c>crash.log.1</c>
    /// (overwriting any prior) before this crash is appended.
    /// Never throws.
    /// </summary>
    private static void Rotate(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Below 256 KiB (262144 bytes) the file is appended to as is; only a file already at
            // or past the cap is rolled.
            if (!info.Exists || info.Length < MaxBytes) return;

            var rolled = path + ".1";
            // Only one generation is kept: any older crash.log.1 is deleted before the move.
            if (File.Exists(rolled)) File.Delete(rolled);
            File.Move(path, rolled);
        }
        catch (Exception) { /* best-effort: losing the oldest crash trail beats dropping this one */ }
    }
}
