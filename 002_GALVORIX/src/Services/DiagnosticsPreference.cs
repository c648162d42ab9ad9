using System;
using Microsoft.Win32;

namespace GALVORIX.Services;

/// <summary>
/// Current-user (HKCU) opt-out for diagnostics ingestion. The preference is
/// ON by default.
/// </summary>
public static class DiagnosticsPreference
{
    private const string RegistryRoot = @"Software\Bravely\GALVORIX";
    private const string ThrottleRoot = @"Software\Bravely\GALVORIX\DiagnosticThrottle";
    private const string ValueName = "DiagnosticsEnabled";
    private const string VerboseValueName = "VerboseDiagnosticsEnabled";
    private const string VerboseEnabledAtValueName = "VerboseDiagnosticsEnabledAt";
    private static readonly TimeSpan VerboseWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// A static constructor runs once per process, so an expired switch is only swept on first use;
    /// later expiry needs an explicit CheckVerboseExpiry call.
    /// </summary>
    static DiagnosticsPreference()
    {
        // Sweep expired verbose state on the very first access of this
        // class so a stale switch self-clears before any code reads it.
        CheckVerboseExpiry();
    }

    /// <summary>
    /// Default ON. An absent value (or a read/parse failure) reports enabled;
    /// only an explicit 0 disables it.
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryRoot);
                var raw = key?.GetValue(ValueName);
                // The value is written as a DWord; any other kind, such as a string "0", falls
                // through and reads as enabled.
                if (raw is int enabled)
                {
                    return enabled != 0;
                }
            }
            catch
            {
                // Best-effort preference read.
            }

            return true;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryRoot);
            key?.SetValue(ValueName, enabled ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
            // Best-effort preference write.
        }
    }

    /// <summary>
    /// Opt-in, self-expiring verbose diagnostics switch (distinct from the
    /// default-on ingestion preference above). Absent value reports false.
    /// </summary>
    public static bool VerboseEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryRoot);
                var raw = key?.GetValue(VerboseValueName);
                if (raw is int enabled)
                {
                    return enabled != 0;
                }
            }
            catch
            {
                // Best-effort preference read.
            }

            return false;
        }
    }

    /// <summary>
    /// When verbose diagnostics were switched on (UTC), or null when the
    /// timestamp is missing or unreadable.
    /// </summary>
    public static DateTimeOffset? VerboseEnabledAt
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryRoot);
                if (long.TryParse(key?.GetValue(VerboseEnabledAtValueName) as string, out var raw))
                {
                    return DateTimeOffset.FromUnixTimeSeconds(raw);
                }
            }
            catch
            {
                // Best-effort preference read.
            }

            return null;
        }
    }

    /// <summary>
    /// Writes the verbose switch and its enable timestamp, and keeps the log
    /// buffer threshold in lockstep with the switch.
    /// </summary>
    public static void SetVerboseEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryRoot);
            key?.SetValue(VerboseValueName, enabled ? 1 : 0, RegistryValueKind.DWord);
            // Turning verbose off writes an empty string, which TryParse rejects, so
            // VerboseEnabledAt then returns null.
            key?.SetValue(VerboseEnabledAtValueName,
                enabled ? DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() : string.Empty,
                RegistryValueKind.String);
        }
        catch
        {
            // Best-effort preference write.
        }

        // Runs even when the registry write failed, so the buffer level can differ from what is
        // persisted until the next sweep.
        DiagnosticLogBuffer.SetMinLevel(enabled ? "debug" : "info");
    }

    /// <summary>
    /// Sweep: if the verbose switch is on but its timestamp is missing or
    /// older than the window (measured against wall clock), switch it off
    /// (which also persists that). Keeps the buffer threshold in lockstep
    /// either way.
    /// </summary>
    public static void CheckVerboseExpiry()
    {
        if (VerboseEnabled)
        {
            var enabledAt = VerboseEnabledAt;
            // A missing timestamp counts as expired, so a switch set to 1 by hand without a time
            // is turned off. Example: enabled 25 hours ago exceeds the 24-hour window and is
            // cleared.
            if (enabledAt is null || (DateTimeOffset.UtcNow - enabledAt.Value) > VerboseWindow)
            {
                // This call already sets the buffer level to info, hence the early return.
                SetVerboseEnabled(false);
                return;
            }
        }

        // Reached when verbose is off or still inside its window; re-reading the registry here
        // keeps the buffer level matching the stored switch.
        DiagnosticLogBuffer.SetMinLevel(VerboseEnabled ? "debug" : "info");
    }

    /// <summary>
    /// True if an automatic snapshot tagged with this classified
    /// termination reason already flushed within the window. Corrupt or
    /// missing cadence values fail open (not throttled).
    /// </summary>
    public static bool IsAutoThrottled(string terminateReason, TimeSpan window)
    {
        if (string.IsNullOrWhiteSpace(terminateReason))
        {
            return false;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(ThrottleRoot);
            // Each termination reason is its own value name under the throttle key, so reasons are
            // throttled independently.
            var raw = key?.GetValue(terminateReason) as string;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            if (!long.TryParse(raw, out var sentAt))
            {
                return false;
            }

            // A timestamp in the future gives a negative difference, which counts as throttled
            // until the clock passes it. Example: sent 10 minutes ago with a 1-hour window returns
            // true.
            return DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(sentAt) < window;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blank reasons are never stamped, matching IsAutoThrottled, which never throttles them.
    /// </summary>
    public static void StampAutoSent(string terminateReason)
    {
        if (string.IsNullOrWhiteSpace(terminateReason))
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(ThrottleRoot);
            key?.SetValue(terminateReason, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), RegistryValueKind.String);
        }
        catch
        {
            // Best-effort cadence write.
        }
    }
}
