// Stands in for the maker library's geo probe. It sends nothing: the region is read from the
// process's own locale settings (LC_ALL / LC_MESSAGES / LANG, then the current culture).
using System.Globalization;

namespace BravelyAccount.Diagnostics;

/// <summary>A region: the two-letter country code ("" when unknown) and whether it is in the EU.</summary>
public sealed record GeoResult(string CountryCode, bool IsEu);

public sealed class GeoProbeClient
{
    private static readonly HashSet<string> EuCountries = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT", "LV",
        "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE",
    };

    public Task<GeoResult> ProbeAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var country = CountryFromLocale();
        return Task.FromResult(new GeoResult(country, country.Length > 0 && EuCountries.Contains(country)));
    }

    private static string CountryFromLocale()
    {
        foreach (var name in new[] { "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            // e.g. "de_DE.UTF-8" -> "DE"
            var value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value)) continue;
            var locale = value.Split('.', '@')[0];
            var underscore = locale.IndexOf('_');
            if (underscore > 0 && locale.Length - underscore - 1 == 2) return locale[(underscore + 1)..].ToUpperInvariant();
            return string.Empty;
        }

        var culture = CultureInfo.CurrentCulture.Name;
        var dash = culture.LastIndexOf('-');
        return dash > 0 && culture.Length - dash - 1 == 2 ? culture[(dash + 1)..].ToUpperInvariant() : string.Empty;
    }
}
