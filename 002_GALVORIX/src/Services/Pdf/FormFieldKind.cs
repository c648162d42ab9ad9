namespace GALVORIX.Services.Pdf;

/// <summary>
/// Form field kinds, with Unsupported covering any field outside the five listed kinds.
/// </summary>
public enum FormFieldKind
{
    Text,
    CheckBox,
    Combo,
    List,
    Radio,
    Unsupported,
}
