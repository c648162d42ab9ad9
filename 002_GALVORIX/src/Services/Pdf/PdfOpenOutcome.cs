namespace GALVORIX.Services.Pdf;

/// <summary>
/// What <see cref="PdfDecryptor"/> found when it opened a document: the kind, the plaintext bytes
/// to load, the page count and the permissions the file grants.
/// </summary>
/// <param name="IsInformationOnly">True for a copy <see cref="PdfDecryptor.Unlock"/> decrypted: the
/// encryption that enforced <paramref name="Permissions"/> is gone, so they are only information.</param>
public sealed record PdfOpenOutcome(
    PdfOpenKind Kind,
    byte[]? DecryptedBytes,
    int PageCount,
    PdfPermissions Permissions,
    bool IsInformationOnly = false)
{
    public static PdfOpenOutcome PasswordRequired { get; } = new(PdfOpenKind.PasswordRequired, null, 0, PdfPermissions.All);
    public static PdfOpenOutcome NotAPdf { get; } = new(PdfOpenKind.NotAPdf, null, 0, PdfPermissions.All);
    public static PdfOpenOutcome Damaged { get; } = new(PdfOpenKind.Damaged, null, 0, PdfPermissions.All);

    /// <summary>The bytes came from an encrypted file (only unlocked copies are information-only).</summary>
    public bool WasEncrypted => IsInformationOnly;
}
