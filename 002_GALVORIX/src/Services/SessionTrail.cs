using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GALVORIX.Services;

/// <summary>
/// Did the previous session end badly, and what was it doing at the end?
///
/// This keeps a small breadcrumb trail plus a liveness file so the next launch can say what
/// happened in one line.
/// </summary>
internal static class SessionTrail
{
    internal readonly record struct Sentinel(int Pid, DateTimeOffset Started, string Version);

    internal readonly record struct CrashEntry(DateTimeOffset At, string Kind, string Type, string Stack);

    private static readonly object Sync = new();
    private static readonly Queue<string> Pending = new();

    internal const int MaxReportLength = 256;
    private const int TrailKeepLines = 40;
    private const long TrailTrimBytes = 32 * 1024;
    private const int TrailLinesInBuffer = 8;
    private static bool _writerRunning;

    private static string? _trailFile;
    private static string? _sentinelFile;
    private static string? _report;
    private static IReadOnlyList<string> _reportTrail = [];
    private static bool _keepForReport;

    internal static string? PendingReport
    {
        get { lock (Sync) return _report; }
    }

    private static readonly Regex CrashHead =
        new(@"^(?<ts>\d{4}-\d\d-\d\dT[\d:.]+Z) ERROR crash uncaught (?<kind>\S+) type=(?<type>\S+) msg=.*? stack=(?<stack>.*)$",
            RegexOptions.CultureInvariant);
    private static readonly Regex Frame =
        new(@"^\s*at\s+(?<name>[^\s(]+)\(", RegexOptions.CultureInvariant);

    /// <summary>
    /// Record one step of the trail. Safe from any thread; before BeginSession only the diagnostics
    /// buffer gets it. The line is formatted on the caller's thread, while the file append -- and the
    /// trim back to the last TrailKeepLines lines once the file passes TrailTrimBytes -- runs on a
    /// background task.
    /// </summary>
    public static void Mark(string category, string message)
    {
        DiagnosticLogBuffer.Shared.Info(category, message);
        // Before BeginSession, or after EndSession, the file is null and the step stays only in
        // the in-memory buffer.
        string? file; lock (Sync) file = _trailFile;
        if (file == null) return;
        // Newlines are flattened so one step is always one line, which BuildReport relies on when
        // it cuts the timestamp at the first space.
        var line = $"{DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} {category} {LogRedaction.Redact(message)}"
            .Replace('\n', ' ');
        lock (Sync)
        {
            Pending.Enqueue(line);
            // Only one drain task runs at a time; later steps join the queue it is already
            // draining.
            if (_writerRunning) return;
            _writerRunning = true;
        }
        Task.Run(DrainTrail);
    }

    /// <summary>Process working set in MiB, for memory samples. 0 if unreadable.</summary>
    public static long ResidentMb()
    {
        try { return Environment.WorkingSet / (1024 * 1024); }
        catch { return 0; }
    }

    private static void DrainTrail()
    {
        while (true)
        {
            string[] lines; string? file;
            lock (Sync)
            {
                // Clearing the flag under the same lock as the empty check means a Mark racing
                // this exit either sees the flag set and is drained, or starts a new task.
                if (Pending.Count == 0 || _trailFile == null) { Pending.Clear(); _writerRunning = false; return; }
                lines = Pending.ToArray(); Pending.Clear(); file = _trailFile;
            }
            try
            {
                File.AppendAllLines(file, lines);
                // With TrailTrimBytes at 32 KiB, a file that grows past 32768 bytes is rewritten
                // to its last 40 lines, so it stays small without a trim on every append.
                if (new FileInfo(file).Length > TrailTrimBytes)
                    File.WriteAllLines(file, File.ReadAllLines(file).TakeLast(TrailKeepLines));
            }
            catch { }
        }
    }

    /// <summary>
    /// Startup, after diagnostics init: consume the previous session's state.
    /// Returns a one-line report when the previous session left its session file behind, else null.
    /// While another running instance owns the files, nothing is touched and null is returned.
    /// </summary>
    public static string? BeginSession(string logsDirectory, string version, int pid,
        Func<int, bool> isRunningInstance)
    {
        try
        {
            Directory.CreateDirectory(logsDirectory);
            var sentinelFile = Path.Combine(logsDirectory, "session.json");
            var trailFile = Path.Combine(logsDirectory, "trail.log");

            var previous = ReadSentinel(sentinelFile);
            // A session file left by another live instance belongs to it; reporting or overwriting
            // it would call a running session dead.
            if (previous is { } p && p.Pid != pid && isRunningInstance(p.Pid))
                return null;

            string? report = null;
            IReadOnlyList<string> trail = [];
            if (previous is { } q)
            {
                trail = [.. ReadLines(trailFile).TakeLast(TrailLinesInBuffer)];
                // Only crashes stamped at or after the previous start count, so older entries
                // still in crash.log are not blamed on it.
                var crash = LastCrashSince(ReadCrashLog(Path.Combine(logsDirectory, "crash.log")), q.Started);
                // Without a crash.log entry, a runtime line on stderr is the one short fact left.
                var fatal = crash == null ? StderrCapture.FatalLine(StderrCapture.PreviousSessionLines(logsDirectory, q.Pid)) : null;
                report = BuildReport(q.Version, crash, trail.LastOrDefault(), fatal);
            }
            // The new session file is written before the trail is emptied; a crash between them
            // still leaves a session file for the next start to report.
            File.WriteAllText(sentinelFile, JsonSerializer.Serialize(
                new Sentinel(pid, DateTimeOffset.UtcNow, version)));
            File.WriteAllText(trailFile, string.Empty); // fresh trail for this session
            lock (Sync) { _sentinelFile = sentinelFile; _trailFile = trailFile; _report = report; _reportTrail = trail; }
            return report;
        }
        catch { return null; } // a dead trail must never stop the app from starting
    }

    /// <summary>
    /// Orderly shutdown end: remove the session file. The file only stays behind when the process
    /// ended without running this, or when KeepForReport was called.
    /// </summary>
    public static void EndSession()
    {
        // Clearing both paths stops further Mark calls from reaching disk and lets a running drain
        // exit.
        string? sentinel; lock (Sync) { sentinel = _keepForReport ? null : _sentinelFile; _sentinelFile = null; _trailFile = null; }
        if (sentinel == null) return;
        try { File.Delete(sentinel); } catch { }
    }

    /// <summary>
    /// Leave session.json in place on exit so the next launch emits the same report a genuinely
    /// dead session gets.
    /// </summary>
    public static void KeepForReport()
    {
        lock (Sync) _keepForReport = true;
    }

    /// <summary>Emit the report through diagnostics, once.</summary>
    public static void EmitPreviousSessionReport()
    {
        string? report; IReadOnlyList<string> trail;
        // Taking and clearing under one lock makes the report go out at most once even with
        // concurrent callers.
        lock (Sync) { report = _report; trail = _reportTrail; _report = null; _reportTrail = []; }
        if (report == null) return;
        // The breadcrumbs before the death ride along so a bug report carries more than the one-liner.
        foreach (var line in trail) DiagnosticLogBuffer.Shared.Info("crash", "previous session step: " + line);
        DiagnosticLogBuffer.Shared.Error("crash", report);
    }

    /// <summary>crash.log -> entries; lines before the first header and crumb lines are skipped.</summary>
    internal static List<CrashEntry> ParseCrashLog(IEnumerable<string> lines)
    {
        var entries = new List<CrashEntry>();
        (DateTimeOffset At, string Kind, string Type, StringBuilder Stack)? open = null;
        void Close()
        {
            if (open is { } o) entries.Add(new CrashEntry(o.At, o.Kind, o.Type, o.Stack.ToString()));
            open = null;
        }
        foreach (var line in lines)
        {
            var match = CrashHead.Match(line);
            // AssumeUniversal reads the trailing Z timestamp as UTC, so it compares with the UTC
            // start time in the session file.
            if (match.Success && DateTimeOffset.TryParse(match.Groups["ts"].Value,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
            {
                Close();
                open = (at, match.Groups["kind"].Value, match.Groups["type"].Value, new StringBuilder(match.Groups["stack"].Value));
            }
            else if (open != null && !line.StartsWith("  crumb ", StringComparison.Ordinal))
            {
                open.Value.Stack.Append('\n').Append(line);
            }
        }
        Close();
        return entries;
    }

    /// <summary>
    /// The most recent crash at or after `since`, preferring an "appdomain" or "glib" entry over any
    /// other kind.
    /// </summary>
    internal static CrashEntry? LastCrashSince(IReadOnlyList<CrashEntry> entries, DateTimeOffset since)
    {
        var inWindow = entries.Where(e => e.At >= since).ToList();
        if (inWindow.Count == 0) return null;
        // Among several crashes in the window, an "appdomain" or "glib" entry wins even when a
        // different kind came later.
        var managed = inWindow.Where(e => e.Kind is "appdomain" or "glib").ToList();
        return managed.Count > 0 ? managed[^1] : inWindow[^1];
    }

    /// <summary>Top frames from an exception stack, ThrowHelper skipped: "Type.Method".</summary>
    internal static List<string> TopFrames(string stack, int max = 3)
    {
        var frames = new List<string>();
        foreach (var line in stack.Split('\n'))
        {
            var match = Frame.Match(line);
            if (!match.Success) continue;
            var name = match.Groups["name"].Value;
            if (name.StartsWith("System.ThrowHelper.", StringComparison.Ordinal)) continue;
            var parts = name.Split('.');
            // "A.B.C.Run" becomes "C.Run"; a name without dots is kept whole.
            var frame = parts.Length >= 2 ? parts[^2] + "." + parts[^1] : parts[^1];
            // "Svc.<Load>d__5.MoveNext" turns into "Svc.Load".
            frame = Regex.Replace(frame, @"<(?<m>[^>]+)>d__\d+\.MoveNext$", "${m}"); // compiler state machines
            if (frames.Count == 0 || frames[^1] != frame) // collapse re-entered loops
                frames.Add(frame);
            if (frames.Count == max) break;
        }
        return frames;
    }

    /// <summary>
    /// One line, naming the exception type and the frames it arrived at. Without a crash, a runtime
    /// stderr line stands in when known; the last trail step rides along when known.
    /// </summary>
    internal static string BuildReport(
        string previousVersion,
        CrashEntry? crash,
        string? lastTrailLine,
        string? fatal = null)
    {
        string report;
        if (crash is { } c)
        {
            var type = c.Type.Split('.')[^1];
            var frames = TopFrames(c.Stack);
            report = $"previous session ({previousVersion}) crashed: uncaught {c.Kind} {type}"
                   + (frames.Count > 0 ? " at " + string.Join(" < ", frames) : string.Empty);
        }
        else if (fatal is { Length: > 0 })
        {
            report = $"previous session ({previousVersion}) ended without a clean exit: {fatal}";
        }
        else
        {
            report = $"previous session ({previousVersion}) ended without a clean exit, no managed crash recorded";
        }
        // The trail line starts with a timestamp and a space; "2024-…Z ui open" yields "ui open".
        // A line with no space, or starting with one, gives no step.
        var step = lastTrailLine is { Length: > 0 } line && line.IndexOf(' ') is > 0 and var s
            ? line[(s + 1)..]
            : null;
        if (step != null) report += "; last step: " + step;
        // The result is never longer than 256 characters: 255 kept plus the ellipsis.
        return report.Length > MaxReportLength ? report[..(MaxReportLength - 1)] + "…" : report;
    }

    /// <summary>A corrupt sentinel still names a dead session: its last write time stands in for the start.</summary>
    private static Sentinel? ReadSentinel(string file)
    {
        if (!File.Exists(file)) return null;
        try { return JsonSerializer.Deserialize<Sentinel>(File.ReadAllText(file)); }
        catch
        {
            DateTimeOffset started;
            // The last write time is when the previous session last touched the file, close to its
            // start since the file is written once per session.
            try { started = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero); }
            catch { started = DateTimeOffset.UtcNow; }
            // Pid 0 is never treated as running, so a corrupt file is always reported rather than
            // skipped.
            return new Sentinel(0, started, "unknown");
        }
    }

    private static IReadOnlyList<CrashEntry> ReadCrashLog(string file)
    {
        // .1 first: the rotated file holds the older entries.
        var lines = new List<string>();
        // The rotated file is read first so entries stay in time order and LastCrashSince can take
        // the last match.
        lines.AddRange(ReadLines(file + ".1"));
        lines.AddRange(ReadLines(file));
        return ParseCrashLog(lines);
    }

    // Any read failure counts as an empty file.
    private static IEnumerable<string> ReadLines(string file)
    {
        try { return File.Exists(file) ? File.ReadAllLines(file) : System.Array.Empty<string>(); }
        catch { return System.Array.Empty<string>(); }
    }

    public static bool IsRunningGalvorix(int pid)
    {
        // Pids of zero or below never match a process.
        if (pid <= 0) return false;
        try
        {
            var cmdline = $"/proc/{pid}/cmdline";
            // Reads the Linux process table; where /proc is absent this is always false.
            return File.Exists(cmdline) && File.ReadAllText(cmdline).Contains("GALVORIX", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>Test hook: forget the process-wide session state.</summary>
    internal static void ResetForTests()
    {
        lock (Sync)
        {
            _trailFile = null; _sentinelFile = null; _report = null; _reportTrail = []; _keepForReport = false;
            Pending.Clear();
        }
    }
}
