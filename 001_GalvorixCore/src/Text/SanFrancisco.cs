/*
 * Looks up per-code-point advance widths in a JSON table embedded in the assembly and scales them
 * by font size. The table is parsed once, on first use, and then kept; TextFont.RectWidth uses it
 * for system faces.
 */
using System.Text.Json;

namespace Galvorix.Core.Text;

public static class SanFrancisco
{
    static readonly Lazy<Dictionary<int, int[]>> Table = new(Load);

    public static double? Advance(int codePoint, double size)
    {
        if (!Table.Value.TryGetValue(codePoint, out var advances)) return null;
        // Each code point stores one advance per whole-number size, and the quantized size picks
        // the entry: size 13 reads entry 12, and sizes past the end of the array reuse its last
        // entry.
        var index = (int)Math.Clamp(TextFont.Quantize(size), 1, advances.Length) - 1;
        // Entries are in ten-thousandths of the size, so a stored 6000 at size 13 gives 0.6 × 13 =
        // 7.8.
        return advances[index] / 10000.0 * size;
    }

    static Dictionary<int, int[]> Load()
    {
        using var stream = typeof(SanFrancisco).Assembly
            .GetManifestResourceStream("Galvorix.Core.Fonts.sf-advances.json")
            ?? throw new InvalidOperationException("sf-advances.json is missing.");
        using var document = JsonDocument.Parse(stream);
        var table = new Dictionary<int, int[]>();
        foreach (var entry in document.RootElement.GetProperty("advances").EnumerateObject())
        {
            // Property names are hexadecimal code points; if a code point appears twice, the later
            // entry overwrites the earlier one.
            var code = int.Parse(entry.Name, System.Globalization.NumberStyles.HexNumber);
            table[code] = entry.Value.EnumerateArray().Select(e => e.GetInt32()).ToArray();
        }
        return table;
    }
}
