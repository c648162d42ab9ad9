using System;
using System.IO;

namespace GALVORIX.Services;

/// <summary>
/// Shared filesystem paths for diagnostics and incident logs. Kept internal so
/// both the auth failure logger and the crash capture resolve the same GALVORIX
/// data + logs locations under $XDG_DATA_HOME (or ~/.local/share).
/// </summary>
internal static class DiagnosticPaths
{
    public static string DataDir
    {
        get
        {
            // An unset or whitespace-only XDG_DATA_HOME falls back to ~/.local/share, as the XDG
            // spec prescribes.
            var xdgDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            var dataHome = string.IsNullOrWhiteSpace(xdgDataHome)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                : xdgDataHome;
            // Resolved on every access, so an environment change at runtime moves later log
            // writes.
            return Path.Combine(dataHome, "GALVORIX");
        }
    }

    public static string LogsDirectory => Path.Combine(DataDir, "logs");

    /// <summary>
    /// Append-only JSONL stream of auth/sign-in failure records (one
    /// timestamped, redacted object per line), in the logs directory.
    /// </summary>
    public static string AuthFailuresLogFile => Path.Combine(LogsDirectory, "auth-failures.jsonl");
}
