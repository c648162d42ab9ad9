using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace GALVORIX.Services;

// Sends the process's stderr into a log file so crash output survives the session.
// The previous session's file is kept as stderr.1.log, and the current file is bounded in size.
internal static class StderrCapture
{
    internal const string FileName = "stderr.log";
    internal const string PreviousFileName = "stderr.1.log";

    // Size at which the watchdog truncates the current file; only the tail is read back.
    internal const long MaxBytes = 2 * 1024 * 1024;
    private const int TailBytes = 64 * 1024;
    internal const int MaxFatalLength = 160;

    private static readonly object Sync = new();
    private static string? _file;
    private static int _fd = -1;
    private static Timer? _watchdog;

    // Redirects the target descriptor (stderr by default) into the log file, unless it is a terminal.
    public static bool Begin(string logsDirectory, int pid, Func<bool>? isTerminal = null, int targetFd = 2)
    {
        try
        {
            // A failing check counts as a terminal, so capture is skipped rather than hiding
            // output from an interactive user.
            if ((isTerminal ?? StderrIsTerminal)()) return false;
            Directory.CreateDirectory(logsDirectory);
            var file = Path.Combine(logsDirectory, FileName);
            var previous = Path.Combine(logsDirectory, PreviousFileName);

            // Rollover before open: last session becomes stderr.1.log.
            if (File.Exists(file)) File.Move(file, previous, overwrite: true);

            // Collected before the swap, while fd 2 still points at its original target.
            var linkedToTarget = targetFd == 2 ? CopiesOf(2, LinkTarget, OpenDescriptors()) : [];

            // O_APPEND makes every write land at the current end, so after ftruncate in Trim
            // writers continue from offset 0 instead of leaving a hole of zeros.
            var fd = Native.open(file, Native.O_WRONLY | Native.O_CREAT | Native.O_TRUNC | Native.O_APPEND | Native.O_CLOEXEC, Native.Mode0600);
            if (fd < 0) return false;
            WriteHeader(fd, pid);

            if (Native.dup2(fd, targetFd) < 0)
            {
                Native.close(fd);
                return false;
            }
            // Descriptors that shared the old target are pointed at the log file too.
            foreach (var alias in linkedToTarget) Native.dup2(fd, alias);
            // The log descriptor is closed only after every dup2, since the duplicates keep the
            // file open on their own.
            Native.close(fd);

            lock (Sync)
            {
                _file = file;
                _fd = targetFd;
                _watchdog?.Dispose();
                // Any earlier watchdog is disposed first, so calling Begin twice leaves only one
                // timer trimming the file.
                _watchdog = new Timer(_ => Trim(pid), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Every other descriptor above 2 whose link target is the same pipe or file as fd.
    // Targets under /dev/ are ignored.
    internal static int[] CopiesOf(int fd, Func<int, string?> linkTarget, IEnumerable<int> descriptors)
    {
        var target = linkTarget(fd);
        // Shared targets under /dev/ such as a tty are left alone, so unrelated descriptors on the
        // same device keep their own output.
        if (string.IsNullOrEmpty(target) || target.StartsWith("/dev/", StringComparison.Ordinal)) return [];
        return descriptors
            .Where(n => n > 2 && n != fd && linkTarget(n) == target)
            .OrderBy(n => n)
            .ToArray();
    }

    private static string? LinkTarget(int fd)
    {
        try { return new FileInfo($"/proc/self/fd/{fd}").LinkTarget; }
        catch { return null; }
    }

    private static IEnumerable<int> OpenDescriptors()
    {
        try
        {
            return Directory.GetFiles("/proc/self/fd")
                .Select(p => int.TryParse(Path.GetFileName(p), out var n) ? n : -1)
                .Where(n => n >= 0)
                .ToList();
        }
        catch { return []; }
    }

    // Truncates the capture file in place once it grows past MaxBytes and writes a fresh header.
    internal static bool Trim(int pid)
    {
        string? file;
        int fd;
        lock (Sync) { file = _file; fd = _fd; }
        if (file == null || fd < 0) return false;
        try
        {
            // The size is checked through the path while truncation goes through the descriptor;
            // both refer to the same file because Begin never reopens it.
            if (new FileInfo(file).Length <= MaxBytes) return false;
            // ftruncate on the descriptor keeps the same file; with O_APPEND the writer continues at the new end.
            if (Native.ftruncate(fd, 0) != 0) return false;
            WriteHeader(fd, pid);
            return true;
        }
        catch { return false; }
    }

    // The header identifies which process wrote the file.
    private static void WriteHeader(int fd, int pid)
    {
        var header = Encoding.UTF8.GetBytes($"{HeaderPrefix}{pid} started={DateTimeOffset.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}\n");
        Native.write(fd, header, header.Length);
    }

    /// <summary>
    /// Both WriteHeader and LinesIfWrittenBy rely on this prefix, so changing it makes files from
    /// older runs unreadable as sessions.
    /// </summary>
    private const string HeaderPrefix = "# galvorix stderr pid=";

    // Lines of the first file (rotated one first, then current) whose header names the given pid.
    internal static IReadOnlyList<string> PreviousSessionLines(string logsDirectory, int pid)
    {
        // The rotated file is tried first because after a restart the crashed session's output has
        // already been moved there.
        foreach (var name in new[] { PreviousFileName, FileName })
        {
            var lines = LinesIfWrittenBy(Path.Combine(logsDirectory, name), pid);
            if (lines != null) return lines;
        }
        return [];
    }

    private static IReadOnlyList<string>? LinesIfWrittenBy(string path, int pid)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var first = reader.ReadLine();
            // The trailing space stops pid 12 from matching a header for pid 123.
            if (first == null || !first.StartsWith(HeaderPrefix + pid + " ", StringComparison.Ordinal))
                return null;
            // Only the tail of a large file is read.
            if (stream.Length > TailBytes)
            {
                // With a 64 KiB tail of a 2 MiB file, only the last 65536 bytes are scanned for
                // the crash line.
                stream.Seek(-TailBytes, SeekOrigin.End);
                reader.DiscardBufferedData();
                reader.ReadLine(); // the partial line we landed in the middle of
            }
            var crash = new List<string>();
            while (reader.ReadLine() is { } line) crash.Add(line);
            return crash;
        }
        catch { return null; }
    }

    // Picks the most telling line, last occurrence first:
    // "Process terminated." > "Fatal error." > unhandled exception > GLib ERROR > CRITICAL > WARNING.
    internal static string? FatalLine(IReadOnlyList<string> lines)
    {
        string? picked = null;
        // Each pass runs only while nothing is picked, so a later, weaker line never replaces an
        // earlier, stronger category.
        for (int i = lines.Count - 1; i >= 0 && picked == null; i--)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("Process terminated.", StringComparison.Ordinal))
                picked = WithFirstFrame(line, lines, i);
        }
        for (int i = lines.Count - 1; i >= 0 && picked == null; i--)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("Fatal error.", StringComparison.Ordinal))
                picked = WithFirstFrame(line, lines, i);
        }
        for (int i = lines.Count - 1; i >= 0 && picked == null; i--)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("Unhandled exception.", StringComparison.Ordinal) ||
                line.StartsWith("UnhandledException - unhandled exception:", StringComparison.Ordinal))
                picked = WithFirstFrame(line, lines, i);
        }
        if (picked == null)
        {
            string? critical = null;
            string? warning = null;
            // An ERROR stops the scan at once; CRITICAL and WARNING only keep the most recent
            // match and yield to any ERROR found further back.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                var m = GLibLine.Match(lines[i].Trim());
                if (!m.Success) continue;
                var sig = $"{m.Groups["domain"].Value}-{m.Groups["level"].Value}: {m.Groups["msg"].Value}";
                if (m.Groups["level"].Value == "ERROR") { picked = sig; break; }
                if (m.Groups["level"].Value == "CRITICAL") critical ??= sig;
                else warning ??= sig;
            }
            picked ??= critical ?? warning;
        }
        if (picked == null) return null;
        // The message is redacted, keeping .NET exception type names readable.
        var fatal = RedactKeepingTypeNames(picked).Replace('\n', ' ').Trim();
        // The cut keeps 159 characters plus the ellipsis, so the result is at most 160 characters
        // long.
        return fatal.Length <= MaxFatalLength ? fatal : fatal[..(MaxFatalLength - 1)] + "…";
    }

    private static readonly Regex GLibLine = new(
        @"^(?:\([^)]*\):\s*)?(?<domain>[\w-]+)-(?<level>ERROR|CRITICAL|WARNING)\s*\*\*:\s*(?:\d\d:\d\d:\d\d\.\d+:\s*)?(?<msg>.*)$",
        RegexOptions.CultureInvariant);

    private static readonly Regex Frame = new(
        @"^\s*at\s+(?<name>[^\s(]+)",
        RegexOptions.CultureInvariant);

    private static readonly Regex ExceptionTypeName = new(
        @"\b(?:[A-Za-z_][A-Za-z0-9_]*\.)*[A-Za-z_][A-Za-z0-9_]*Exception\b",
        RegexOptions.CultureInvariant);

    private static string RedactKeepingTypeNames(string line)
    {
        var sb = new StringBuilder();
        int last = 0;
        // Text between type names is redacted piece by piece, so a name like System.IO.IOException
        // is never masked.
        foreach (Match m in ExceptionTypeName.Matches(line))
        {
            sb.Append(LogRedaction.Redact(line[last..m.Index])).Append(m.Value);
            last = m.Index + m.Length;
        }
        return sb.Append(LogRedaction.Redact(line[last..])).ToString();
    }

    // Appends the first stack frame within the next 12 lines, as Type.Method only.
    private static string WithFirstFrame(string line, IReadOnlyList<string> lines, int index)
    {
        // Only the 12 lines after the message are searched, so a frame from an unrelated later
        // trace is not attached.
        for (int i = index + 1; i < lines.Count && i <= index + 12; i++)
        {
            var match = Frame.Match(lines[i]);
            if (!match.Success) continue;
            var name = match.Groups["name"].Value;
            var parts = name.Split('.');
            // "at A.B.C.Run(...)" yields "C.Run"; a name without dots is kept whole.
            var method = parts.Length >= 2 ? parts[^2] + "." + parts[^1] : parts[^1];
            return line + " at " + method;
        }
        return line;
    }

    // A terminal keeps its stderr; on failure, assume a terminal.
    private static bool StderrIsTerminal() { try { return Native.isatty(2) == 1; } catch { return true; } }

    internal static void ResetForTests()
    {
        lock (Sync) { _watchdog?.Dispose(); _watchdog = null; _file = null; _fd = -1; }
    }

    private static class Native
    {
        public const int O_WRONLY = 1, O_CREAT = 64, O_TRUNC = 512, O_APPEND = 1024, O_CLOEXEC = 0x80000;
        public const uint Mode0600 = 384; // 0o600

        [DllImport("libc", SetLastError = true, EntryPoint = "open")]
        public static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mode);

        [DllImport("libc", SetLastError = true)] public static extern int dup2(int oldfd, int newfd);
        [DllImport("libc", SetLastError = true)] public static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int isatty(int fd);
        [DllImport("libc", SetLastError = true)] public static extern int ftruncate(int fd, long length);
        [DllImport("libc", SetLastError = true)] public static extern nint write(int fd, byte[] buffer, nint count);
    }
}
