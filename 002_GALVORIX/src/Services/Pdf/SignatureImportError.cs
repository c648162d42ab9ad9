namespace GALVORIX.Services.Pdf;

/// <summary>
/// Four reasons an imported signature image can be rejected.
/// </summary>
public enum SignatureImportError
{
    NotAnImage,
    Unreadable,
    NoInkFound,
    TooLarge,
}
