namespace GALVORIX.ViewModels;

/// <summary>
/// Ten viewer tools; None is zero, so an unset tool reads as None.
/// </summary>
public enum ViewerTool
{
    None,
    Highlight,
    Freehand,
    TextNote,
    Signature,
    SignatureField,
    EditText,
    AddText,
    Shape,
    ReviewFields,
}
