using System.Globalization;
using Galvorix.Core.Shapes;
using Galvorix.Core.Text;

namespace Galvorix.Core.Pictures;

/// <summary>
///     The picture tool's own remembered border defaults (<see cref="PictureBorder" />):
///     the next fresh picture's ink and weight. A store of two values, read at
///     click time and rewritten on every valid change of the "Border" options.
/// </summary>
public sealed class PictureBorderDefaults
{
    /// <summary>The store's key of the border ink's normalized value.</summary>
    public const string InkKey = "galvorix.pictureBorder.ink";

    /// <summary>The store's key of the border weight's value.</summary>
    public const string WeightKey = "galvorix.pictureBorder.weight";

    private readonly IPreferenceStore _store;

    public PictureBorderDefaults(IPreferenceStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>The remembered border, the fresh picture's own defaults where nothing is remembered.</summary>
    public PictureBorder Border
    {
        get
        {
            string ink = ShapeInk.Normalized(_store.GetString(InkKey)) ?? PictureBorder.FreshInk;
            double weight = PictureBorder.Fresh.Weight;
            // Only weights from 0.5 to 12 are accepted, so a malformed or out-of-range value falls
            // back to the fresh 2 pt.
            if (double.TryParse(_store.GetString(WeightKey), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out double stored)
                && double.IsFinite(stored) && stored >= ShapeStyleCatalog.MinimumWeight && stored <= ShapeStyleCatalog.MaximumWeight)
                weight = stored;
            return new PictureBorder(ink, weight);
        }
    }

    /// <summary>
    ///     Remembers <paramref name="border" /> as the fresh picture's new defaults.
    /// </summary>
    public void Remember(PictureBorder border)
    {
        ArgumentNullException.ThrowIfNull(border);
        _store.SetString(InkKey, border.Ink);
        // The "R" format with the invariant culture round-trips the exact double that the getter
        // parses back.
        _store.SetString(WeightKey, border.Weight.ToString("R",
            System.Globalization.CultureInfo.InvariantCulture));
    }
}
