using System.Globalization;

namespace Galvorix.Core.Forms;

/// <summary>
/// Hands out field names no other field of the document has. A label is numbered on from " 2" until it
/// is free. Without a label, the first free "Field n" is taken.
/// </summary>
public sealed class FieldNames
{
    private readonly HashSet<string> _taken;
    private int _next = 1;

    public FieldNames(IEnumerable<string>? taken = null)
    {
        // Ordinal comparison, so names differing only in case or culture are distinct fields.
        _taken = new HashSet<string>(StringComparer.Ordinal);
        if (taken is null)
        {
            return;
        }
        foreach (var name in taken)
        {
            // Null and empty names are skipped; they never block a label.
            if (!string.IsNullOrEmpty(name))
            {
                _taken.Add(name);
            }
        }
    }

    public IReadOnlyCollection<string> Taken => _taken;

    public string Claim(string? label)
    {
        if (label is null)
        {
            // _next only moves forward, so a name freed later is not reused; taken names are
            // stepped over, e.g. with "Field 1" taken the first call gives "Field 2".
            while (_taken.Contains(FieldN(_next)))
            {
                _next++;
            }
            var generated = FieldN(_next);
            _taken.Add(generated);
            _next++;
            return generated;
        }
        var candidate = label;
        var number = 2;
        // An empty label is still a label: "" if free, else " 2", " 3" and so on.
        while (_taken.Contains(candidate))
        {
            // "Name" taken gives "Name 2"; if that is taken too, "Name 3".
            candidate = label + " " + number.ToString(CultureInfo.InvariantCulture);
            number++;
        }
        _taken.Add(candidate);
        return candidate;
    }

    private static string FieldN(int n) => "Field " + n.ToString(CultureInfo.InvariantCulture);
}
