using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace GALVORIX.Services.Pdf;

/// <summary>
/// Encrypts a PDF with a single password and verifies the result before handing it back.
///
/// <para>The encrypted bytes are built in memory and must round-trip through
/// <see cref="PdfDecryptor.Unlock"/> with the same password, and with the same page count,
/// before <see cref="Protect"/> returns them.</para>
/// </summary>
public static class PdfProtectionService
{
    /// <summary>Shortest password this will accept.</summary>
    public const int MinimumPasswordLength = 4;

    public const string MismatchMessage = "Those passwords don't match.";
    public const string TooShortMessage = "Use at least 4 characters.";
    public const string SheetTitle = "Protect with password";
    public const string SheetBody =
        "Anyone who opens this PDF will have to type this password. Store it somewhere safe, " +
        "because it can't be recovered.";
    public const string SuccessMessage = "Protected. You'll need this password to open the file.";
    public const string FailureMessage = "Couldn't protect this document. Your original file is unchanged.";

    /// <summary>Why a password is not acceptable, or <c>null</c> when it is.</summary>
    public static string? Validate(string? password, string? confirm)
    {
        // Null is treated as empty, so a null and an empty entry count as matching and then fail
        // the length rule.
        string value = password ?? string.Empty;
        string check = confirm ?? string.Empty;
        // The comparison is ordinal, so case and accents must match exactly. A mismatch is
        // reported before length is checked.
        if (!string.Equals(value, check, StringComparison.Ordinal))
            return MismatchMessage;
        // Length counts UTF-16 code units, so a single emoji can count as two characters.
        if (value.Length < MinimumPasswordLength)
            return TooShortMessage;
        return null;
    }

    /// <summary>The name a protected copy of <paramref name="baseNameWithoutExtension"/> is
    /// saved under.</summary>
    public static string ProtectedCopyName(string baseNameWithoutExtension) =>
        (string.IsNullOrWhiteSpace(baseNameWithoutExtension) ? "document" : baseNameWithoutExtension)
        + " (Protected).pdf";

    /// <summary>
    /// Encrypts <paramref name="documentBytes"/> with
    /// <paramref name="password"/> as both the user and the owner password, so the
    /// file's open-password is the one that opens it and there is no separate
    /// permissions password to explain. Returns <c>null</c> rather than throwing, and
    /// nothing is written to disk because this only ever saves into a memory stream.
    /// </summary>
    public static byte[]? Protect(byte[] documentBytes, string password)
    {
        // Empty input returns null, as the method promises not to throw.
        if (documentBytes is not { Length: > 0 })
            return null;
        if (string.IsNullOrEmpty(password))
            return null;

        // source is declared outside the try so the finally block can dispose it on every path,
        // including a failed open.
        PdfDocument? source = null;
        try
        {
            using var inputStream = new MemoryStream(documentBytes, writable: false);
            source = PdfReader.Open(
                inputStream,
                PdfDocumentOpenMode.Modify,
                new PdfReaderOptions());
            int pageCount = source.PageCount;
            // The source page count is kept so the encrypted copy can be checked against it.
            if (pageCount <= 0)
                return null;

            // The encryption is set before the security settings are read.
            source.SecurityHandler.SetEncryption(PdfDefaultEncryption.V5);
            var settings = source.SecuritySettings;
            // The same password is used for both roles, so either one unlocks the file with full
            // rights.
            settings.UserPassword = password;
            settings.OwnerPassword = password;
            // Every permission is granted back: this feature's one promise is an open-password
            // gate, not a restricted document.
            settings.PermitPrint = true;
            settings.PermitFullQualityPrint = true;
            settings.PermitModifyDocument = true;
            settings.PermitExtractContent = true;
            settings.PermitAnnotations = true;
            settings.PermitFormsFill = true;
            settings.PermitAssembleDocument = true;

            using var outputStream = new MemoryStream();
            source.Save(outputStream, closeStream: false);
            byte[] encrypted = outputStream.ToArray();
            // Only bytes that pass the round-trip check are returned; anything else becomes null.
            return VerifyProtected(encrypted, password, pageCount) ? encrypted : null;
        }
        catch
        {
            // Any failure during open, encryption or save collapses to null, which keeps the
            // no-throw contract.
            return null;
        }
        finally
        {
            // Disposal runs on the early returns and the failure path as well.
            source?.Dispose();
        }
    }

    /// <summary>
    /// Round-trips the encrypted bytes through the decryptor with the exact password this was
    /// given: the file must open as <see cref="PdfOpenKind.PasswordRequired"/>, accept that
    /// password, yield decrypted bytes, and report the same page count the source had.
    /// </summary>
    private static bool VerifyProtected(byte[] encrypted, string password, int expectedPageCount)
    {
        if (encrypted is not { Length: > 0 })
            return false;
        // The output must demand a password just to open, which rules out a save that came out
        // unencrypted.
        if (PdfDecryptor.OpenBytes(encrypted).Kind != PdfOpenKind.PasswordRequired)
            return false;
        var unlocked = PdfDecryptor.Unlock(encrypted, password);
        if (unlocked.Kind != PdfOpenKind.Unencrypted)
            return false;
        byte[]? opened = unlocked.DecryptedBytes;
        if (opened is not { Length: > 0 })
            return false;
        // A page count that differs from the source means the copy is not accepted, even though it
        // opened.
        return unlocked.PageCount == expectedPageCount;
    }
}
