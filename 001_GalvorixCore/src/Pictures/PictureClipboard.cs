using System.Text;
using System.Text.Json;
using Galvorix.Core.Geometry;
namespace Galvorix.Core.Pictures;

/// <summary>
/// The framed-picture stamp clipboard: a PNG bake plus its crop/border/size spec, carried
/// as a fixed-format JSON payload on the native picture-stamp clipboard type.
/// </summary>
public sealed record PictureClipboard(byte[] Png, RectD Crop, SizeD Size, PictureBorder? Border)
{
    /// <summary>
    /// The clipboard type name under which this payload is placed; a paste under any other type is
    /// not treated as a picture stamp.
    /// </summary>
    public const string FormatName = "dev.bravely.galvorix.image-stamp";

    /// <summary>The fixed-format JSON payload: the base64 PNG, the crop rectangle, the
    /// size and, when present, the border's ink and weight.</summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        // The writer sits in its own block so it is disposed, and so flushed into the stream,
        // before the bytes are read back below.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("png", Convert.ToBase64String(Png));
            json.WriteStartArray("crop");
            json.WriteNumberValue(Crop.X);
            json.WriteNumberValue(Crop.Y);
            json.WriteNumberValue(Crop.Width);
            json.WriteNumberValue(Crop.Height);
            json.WriteEndArray();
            json.WriteStartArray("size");
            json.WriteNumberValue(Size.Width);
            json.WriteNumberValue(Size.Height);
            json.WriteEndArray();
            // With no border the "border" key is left out entirely; FromJson treats a missing key
            // the same as null.
            if (Border is { } border)
            {
                json.WriteStartObject("border");
                json.WriteString("ink", border.Ink);
                json.WriteNumber("weight", border.Weight);
                json.WriteEndObject();
            }
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Null for any malformed payload (wrong shape, bad base64, non-positive
    /// size): a paste of garbage is ignored, same as a foreign clipboard.</summary>
    public static PictureClipboard? FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) { return null; }
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { return null; }
            if (!root.TryGetProperty("png", out var pngValue) ||
                pngValue.ValueKind != JsonValueKind.String) { return null; }
            // Bad base64 throws FormatException, which the catch below turns into a null result.
            var png = Convert.FromBase64String(pngValue.GetString()!);
            if (!Numbers(root, "crop", 4, out var crop) || !Numbers(root, "size", 2, out var size)) { return null; }
            // Written as "not greater than zero" so a NaN would also be rejected, though Numbers
            // already excludes non-finite values.
            if (!(size[0] > 0) || !(size[1] > 0)) { return null; }
            PictureBorder? border = null;
            if (root.TryGetProperty("border", out var borderValue) &&
                borderValue.ValueKind != JsonValueKind.Null)
            {
                if (borderValue.ValueKind != JsonValueKind.Object ||
                    !borderValue.TryGetProperty("ink", out var ink) || ink.ValueKind != JsonValueKind.String ||
                    !borderValue.TryGetProperty("weight", out var weight) ||
                    weight.ValueKind != JsonValueKind.Number) { return null; }
                border = PictureBorder.Create(ink.GetString()!, weight.GetDouble());
            }
            return new PictureClipboard(png, new(crop[0], crop[1], crop[2], crop[3]),
                new(size[0], size[1]), border);
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Equal when the PNG bytes match byte-for-byte and crop, size and border agree.</summary>
    public bool Equals(PictureClipboard? other) =>
        other is not null && Png.AsSpan().SequenceEqual(other.Png) && Crop == other.Crop &&
        Size == other.Size && object.Equals(Border, other.Border);

    /// <summary>
    /// Hashes the PNG length rather than its bytes, which is cheap and still consistent with
    /// Equals: equal payloads have equal lengths. Border is left out, which is allowed because
    /// equal records have equal borders.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Png.Length, Crop, Size);

    /// <summary>Exactly <paramref name="count"/> finite numbers under
    /// <paramref name="name"/>: NaN or Infinity would poison the crop math.</summary>
    private static bool Numbers(JsonElement root, string name, int count, out double[] values)
    {
        values = [];
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() != count) { return false; }
        var number = new double[count];
        var index = 0;
        foreach (var element in value.EnumerateArray())
        {
            // The length check above guarantees index stays below count here.
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetDouble(out number[index]) ||
                !double.IsFinite(number[index])) { return false; }
            index++;
        }
        values = number;
        return true;
    }
}
