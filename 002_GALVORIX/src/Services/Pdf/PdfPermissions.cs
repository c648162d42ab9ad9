namespace GALVORIX.Services.Pdf;

/// <summary>
/// The rights a PDF's security settings grant: change the content, add markup, fill form fields,
/// and insert, delete or rotate pages (assemble).
/// </summary>
public sealed record PdfPermissions(bool CanModify, bool CanAnnotate, bool CanFillForms, bool CanOrganizePages)
{
    /// <summary>An unrestricted document.</summary>
    public static PdfPermissions All { get; } = new(true, true, true, true);

    /// <summary>A document that may only be read.</summary>
    public static PdfPermissions ViewOnly { get; } = new(false, false, false, false);
}
