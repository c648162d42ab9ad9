namespace Galvorix.Core.Pictures;

/// <summary>A stamp's appearance/interaction class.</summary>
public enum StampKind
{
    Picture,
    Text,
    Signature,
}

/// <summary>
/// A picture stamp at value level: its id, its interaction class, the bake that gets
/// placed on the page, an optional signature color, and the border it may be wearing
/// (a Picture's own; Text/Signature never wear one).
/// </summary>
public sealed record PictureStamp(string StampId, StampKind Kind, PictureBake Bake, string? SignatureColor = null)
{
    /// <summary>A Picture's border, or null: Text and Signature stamps have no border.</summary>
    public PictureBorder? Border => Kind == StampKind.Picture ? Bake.Border : null;

    /// <summary>
    /// The original source JPEG behind the stamp, or null when there is none.
    /// </summary>
    public StampJpegSource? Jpeg { get; init; }
}
