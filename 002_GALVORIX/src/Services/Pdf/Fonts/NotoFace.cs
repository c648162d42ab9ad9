namespace GALVORIX.Services.Pdf.Fonts;

/// <summary>
/// Six font faces: regular and bold sans, plus four script-specific faces.
/// </summary>
public enum NotoFace
{
    SansRegular,
    SansBold,
    Cjk,
    Arabic,
    Hebrew,
    Devanagari,
}
