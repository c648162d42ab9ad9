namespace GALVORIX.Services.Pdf;

/// <summary>
/// Four results of opening a file: unencrypted, password required, not a PDF, or damaged.
/// </summary>
public enum PdfOpenKind
{
    Unencrypted,
    PasswordRequired,
    NotAPdf,
    Damaged,
}
