using System.Globalization;
using System.Text.Json;

namespace GALVORIX.Teams;

/// <summary>
/// Reads the dates the team surfaces hand back raw. A date that will not parse is read as no
/// date at all.
/// </summary>
public static class TeamWire
{
    public static DateTimeOffset? Date(JsonElement? element)
    {
        if (element is not { } value) return null;
        switch (value.ValueKind)
        {
            case JsonValueKind.String: return Date(value.GetString());
            case JsonValueKind.Number:
                // A number is read as an epoch value, the same as a numeric string.
                if (!value.TryGetDouble(out double seconds)) return null;
                // Anything above 1e11 is taken as milliseconds. For example, 1700000000 is read as
                // seconds and 1700000000000 as milliseconds.
                return EpochOrNull(seconds);
            default: return null;
        }
    }

    public static DateTimeOffset? Date(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Numeric strings are tried first, so "1700000000" is read as epoch seconds and not as a
        // date string.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            return EpochOrNull(number);
        // A string with an offset keeps its instant. A string without one is read as UTC.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var offset))
            return offset;
        // A bare "2026-07-15 09:30:00" names no zone and is read as UTC.
        if (DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
            return new DateTimeOffset(date, TimeSpan.Zero);
        // A string no format accepts gives no date, never an exception.
        return null;
    }

    // Seconds or milliseconds, by magnitude.
    private static DateTimeOffset NormalizedEpoch(double value) => value > 1e11
        ? DateTimeOffset.FromUnixTimeMilliseconds((long)value)
        : DateTimeOffset.FromUnixTimeSeconds((long)value);

    // An epoch value that is not finite or falls outside the representable range gives no date.
    private static DateTimeOffset? EpochOrNull(double value)
    {
        if (!double.IsFinite(value)) return null;
        try { return NormalizedEpoch(value); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
