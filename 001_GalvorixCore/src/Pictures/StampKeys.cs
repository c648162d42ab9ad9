using System.Globalization;
using Galvorix.Core.Shapes;

namespace Galvorix.Core.Pictures;

// The annotation keys and values a picture stamp carries.
public static class StampKeys
{
    public const string KeyId = "/BravelyStamp";
    public const string KeyKind = "/BravelyStampKind";
    public const string KeyBorder = "/BravelyPictureBorder";
    public const string KeyColor = "/BravelySignatureColor";

    public const string KindImage = "image";
    public const string KindSignature = "signature";
    public const string DefaultSignatureColor = "black";

    /// <summary>
    /// An upper-case GUID with hyphens, 36 characters long.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();

    /// <summary>
    /// Any kind other than Signature is written as an image.
    /// </summary>
    public static string RawValue(StampKind kind) => kind == StampKind.Signature ? KindSignature : KindImage;

    /// <summary>
    /// Matching is exact and case-sensitive; an unknown value gives null, not a default.
    /// </summary>
    public static StampKind? KindOf(string raw) => raw switch
    {
        KindImage => StampKind.Picture,
        KindSignature => StampKind.Signature,
        _ => null
    };

    public static IReadOnlyList<string> Keys { get; } =
        new string[]
        {
            KeyId,
            KeyKind,
            KeyBorder,
            KeyColor
        };

    public static IReadOnlyList<string> SignatureColors { get; } =
        new string[] { "black", "blue", "red" };

    /// <summary>
    /// Case-sensitive, so "Blue" is not a signature colour.
    /// </summary>
    public static bool IsSignatureColor(string color) => color is not null && SignatureColors.Contains(color);

    // "ink width", the width in MacNumber's form.
    public static string BorderText(PictureBorder border)
    {
        ArgumentNullException.ThrowIfNull(border);
        return border.Ink + " " + MacNumber(border.Weight);
    }

    // Two fields split on the one space, the ink checked by ShapeInk, the width
    // finite and above zero; anything else is no border at all.
    public static PictureBorder? ParseBorder(string? text)
    {
        if (text is null) return null;
        // Split on one space: a double space or a trailing space gives more than two parts and
        // means no border.
        string[] parts = text.Split(' ');
        if (parts.Length != 2 || !ShapeInk.IsValid(parts[0])) return null;
        // NumberStyles.Float accepts an exponent, so "1e0" is read as 1.
        if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double weight)) return null;
        if (!double.IsFinite(weight) || weight <= 0) return null;
        return PictureBorder.Create(parts[0], weight);
    }

    // Six fixed decimals with the trailing zeros and a bare decimal point removed;
    // "0" for -0 and for anything not finite.
    public static string MacNumber(double value)
    {
        if (!double.IsFinite(value)) return "0";
        // Values are rounded to six places first, so 1.5 gives "1.5", 2.0 gives "2", and
        // -0.0000001 gives "-0", which then becomes "0".
        string text = value.ToString("F6", CultureInfo.InvariantCulture).TrimEnd('0');
        if (text.EndsWith('.')) text = text[..^1];
        return text == "-0" ? "0" : text;
    }
}
