/*
 * Describes one item laid over a PDF page, such as an image, a note, ink or a highlight, with its
 * page, position, size and drawing settings. Its kind is fixed once the object is built, while its
 * page, placement and the other values can change afterward. Detached builds a new instance that
 * carries every property across and keeps the same Id and StampId. IsPicture and IsNativeMark are
 * derived from the kind and from the fields that kind depends on.
 */
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Pictures;

namespace GALVORIX.Services.Pdf;

public sealed class PdfOverlay
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string StampId { get; init; } = StampKeys.NewId();
    public string? SignatureColor { get; init; }
    public StampJpegSource? SourceJpeg { get; init; }

    /// <summary>
    /// Passing null keeps the current SignatureColor. ImagePng, InkPaths and HighlightQuads are
    /// assigned by reference, so the copy shares them with the original; replace them rather than
    /// mutating them when the two must differ.
    /// </summary>
    public PdfOverlay Detached(string? signatureColor = null) => new()
    {
        Id = Id,
        StampId = StampId,
        SignatureColor = signatureColor ?? SignatureColor,
        SourceJpeg = SourceJpeg,
        Kind = Kind,
        PageIndex = PageIndex,
        X = X, Y = Y, Width = Width, Height = Height,
        ImagePng = ImagePng,
        HighlightColor = HighlightColor,
        NoteText = NoteText,
        NoteFontFraction = NoteFontFraction,
        NoteDisplayText = NoteDisplayText,
        NoteArgb = NoteArgb,
        NoteBackgroundArgb = NoteBackgroundArgb,
        IsText = IsText,
        PictureCrop = PictureCrop,
        PictureBorder = PictureBorder,
        PixelWidth = PixelWidth,
        PixelHeight = PixelHeight,
        Z = Z,
        NativeSource = NativeSource,
        NativeState = NativeState,
        PairId = PairId,
        NoteFace = NoteFace,
        NoteAlignment = NoteAlignment,
        NoteUserSized = NoteUserSized,
        InkPaths = InkPaths,
        InkWeight = InkWeight,
        InkArgb = InkArgb,
        HighlightQuads = HighlightQuads,
        HighlightOpacity = HighlightOpacity,
    };

    /// <summary>
    /// Kind is init-only, so an overlay of another kind has to be built anew, while PageIndex stays
    /// settable so the overlay can move between pages.
    /// </summary>
    public required OverlayKind Kind { get; init; }
    public required int PageIndex { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public byte[]? ImagePng { get; set; }
    public uint HighlightColor { get; set; } = 0x66FFE14Du;
    public MarkSource? NativeSource { get; set; }
    public OverlayDocument.OverlayState? NativeState { get; set; }
    public string? PairId { get; set; }
    public string? NoteText { get; set; }
    public string? NoteFace { get; set; }
    public int NoteAlignment { get; set; }
    public bool NoteUserSized { get; set; }
    public double NoteFontFraction { get; set; }
    public string? NoteDisplayText { get; set; }
    public uint NoteArgb { get; set; } = 0xFF000000u;
    public uint NoteBackgroundArgb { get; set; }
    public bool IsText { get; set; }
    public IReadOnlyList<IReadOnlyList<PointD>>? InkPaths { get; set; }
    public double InkWeight { get; set; } = 2.2;
    public uint InkArgb { get; set; } = 0xFF1A1A1Au;
    public IReadOnlyList<PointD[]>? HighlightQuads { get; set; }
    public double HighlightOpacity { get; set; } = 0.45;
    public RectD PictureCrop { get; set; } = ImageCrop.Unit;
    public PictureBorder? PictureBorder { get; set; }
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public bool IsPicture => Kind == OverlayKind.Image;
    /// <summary>
    /// Freehand counts only when it has ink paths, and TextEdit only with non-empty NoteText and a
    /// PairId. A TextEdit with empty NoteText is therefore not a native mark, while Whiteout and
    /// Highlight always are.
    /// </summary>
    public bool IsNativeMark => (Kind is OverlayKind.TextNote or OverlayKind.Whiteout or OverlayKind.Highlight or OverlayKind.Freehand or OverlayKind.TextEdit)
        && (Kind != OverlayKind.Freehand || InkPaths is not null)
        && (Kind != OverlayKind.TextEdit || (!string.IsNullOrEmpty(NoteText) && PairId is not null));
    public long Z { get; set; }
}
