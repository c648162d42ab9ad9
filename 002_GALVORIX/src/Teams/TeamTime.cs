using System.Globalization;

namespace GALVORIX.Teams;

/// <summary>
/// The date shapes the team surfaces show.
/// </summary>
public static class TeamTime
{
    /// <summary>"4 days ago", "just now", "in 2 hours".</summary>
    public static string? Ago(DateTimeOffset? date)
    {
        if (date is not { } when) return null;

        // Both sides are compared in UTC. A negative delta means the date lies in the future.
        var delta = DateTimeOffset.UtcNow - when.ToUniversalTime();
        bool future = delta < TimeSpan.Zero;
        var abs = future ? -delta : delta;
        // Each unit truncates. 90 seconds gives "1 minute" and 45 days gives "1 month". Months are
        // 30-day blocks, so 360 to 364 days read "12 months".
        string phrase = abs.TotalMinutes < 1 ? "just now"
            : abs.TotalMinutes < 60 ? Plural((int)abs.TotalMinutes, "minute")
            : abs.TotalHours < 24 ? Plural((int)abs.TotalHours, "hour")
            : abs.TotalDays < 30 ? Plural((int)abs.TotalDays, "day")
            : abs.TotalDays < 365 ? Plural((int)(abs.TotalDays / 30), "month")
            : Plural((int)(abs.TotalDays / 365), "year");
        // "just now" takes neither "in" nor "ago", in either direction.
        return phrase == "just now" ? phrase : future ? "in " + phrase : phrase + " ago";
    }

    /// <summary>"17 November 2025" in the machine's own culture.</summary>
    public static string? Day(DateTimeOffset? date) =>
        date is not { } value ? null : value.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.CurrentCulture);

    internal static string Plural(int count, string unit)
    {
        // The count is clamped to at least 1, so no phrase reads "0 units".
        int n = Math.Max(1, count);
        return n == 1 ? "1 " + unit : $"{n} {unit}s";
    }
}

/// <summary>Byte sizes for display: "412 MB", "2 GB". Binary units, with at most one decimal
/// place from megabytes up.</summary>
public static class TeamByteFormat
{
    public static string String(long bytes)
    {
        // Negative sizes show as "0 bytes".
        long value = Math.Max(0, bytes);
        if (value < 1024) return $"{value} bytes";
        // Math.Round rounds halves to even. 1536 bytes (1.5) gives "2 KB", and 2560 bytes (2.5)
        // also gives "2 KB".
        if (value < 1_048_576) return $"{Math.Round(value / 1024.0)} KB";
        if (value < 1_073_741_824) return Scaled(value / 1_048_576.0, "MB");
        if (value < 1_099_511_627_776L) return Scaled(value / 1_073_741_824.0, "GB");
        return Scaled(value / 1_099_511_627_776.0, "TB");
    }

    /// <summary>
    /// The invariant culture keeps "." as the separator. "0.#" drops a zero tenth, so 1_610_612_736
    /// bytes gives "1.5 GB" and 2 GiB gives "2 GB".
    /// </summary>
    internal static string Scaled(double scaled, string unit) =>
        string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", scaled, unit);
}
