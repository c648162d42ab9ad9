using PdfSharp.Pdf;

namespace Galvorix.Core.Pictures;

/// <summary>已有图章（从页面注释读回的引用）。</summary>
public sealed record SavedStamp(
    int PageIndex,
    int AnnotIndex,
    PdfDictionary Dict,
    string StampId,
    StampKind Kind,
    Core.Geometry.RectD Rect,
    PictureBorder? Border,
    string? SignatureColor,
    int Flags,
    StampImage? Image)
{
    /// <summary>是否为隐藏/NoView 图章（标注可能不显示，但对象层仍存在）。</summary>
    public bool Hidden => (Flags & (2 | 32)) != 0;

    /// <summary>能否重建为新的对象层条目。</summary>
    public bool Adoptable => !Hidden && Image != null && Rect.Width > 0 && Rect.Height > 0 && double.IsFinite(Rect.Width) && double.IsFinite(Rect.Height);
}
