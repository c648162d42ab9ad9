using System.Globalization;
using Galvorix.Core.Text;

namespace Galvorix.Core.Marks;

/// <summary>The pen's stroke thicknesses, in points: the three the pen offers. The file keeps the number; these are the names a preference and a menu use.</summary>
public static class InkWeights
{
    public const double Fine = 1;
    public const double Medium = 2.2;
    public const double Bold = 4;
    public const string PreferenceKey = "galvorix.ink.weight";

    public static readonly IReadOnlyList<double> All = [Fine, Medium, Bold];

    /// <summary>The name of the offered weight nearest to the given one.</summary>
    public static string Name(double weight) =>
        Math.Abs(weight - Fine) <= Math.Abs(weight - Medium) ? "fine"
        : Math.Abs(weight - Medium) <= Math.Abs(weight - Bold) ? "medium"
        : "bold";

    public static string Title(double weight) => Name(weight) switch
    {
        "fine" => "Fine",
        "bold" => "Bold",
        _ => "Medium",
    };

    /// <summary>The weight a stored value names, by name or by number; the medium weight when it names none.</summary>
    public static double FromStored(string? value)
    {
        switch (value?.Trim().ToLowerInvariant())
        {
            case "fine": return Fine;
            case "medium": return Medium;
            case "bold": return Bold;
            default:
                // The untrimmed value is parsed as a number; only a number within 0.001 of an
                // offered weight is accepted, so an arbitrary number falls back to medium.
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                {
                    foreach (var weight in All)
                        if (Math.Abs(number - weight) < 0.001) return weight;
                }
                break;
        }
        return Medium;
    }

    public static double Remembered(IPreferenceStore? store) => FromStored(store?.GetString(PreferenceKey));

    public static void Remember(IPreferenceStore store, double weight)
    {
        ArgumentNullException.ThrowIfNull(store);
        // The name is stored, not the number, so any weight is snapped to the nearest offered one.
        store.SetString(PreferenceKey, Name(weight));
    }
}
