namespace GALVORIX.Services.Pdf.Fonts;

/// <summary>
/// Five script classes; Arabic, Hebrew and Devanagari share their names with NotoFace members.
/// </summary>
public enum NotoScriptClass
{
    Latin,
    Han,
    Arabic,
    Hebrew,
    Devanagari,
}
