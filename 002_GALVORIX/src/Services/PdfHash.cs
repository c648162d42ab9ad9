using System.Security.Cryptography;

namespace GALVORIX.Services;

/// <summary>
/// Integrity helper for downloaded PDFs: the client verifies the downloaded bytes against a
/// published SHA-256 before trusting the file.
/// </summary>
public static class PdfHash
{
    /// <summary>Lowercase hex SHA-256 of the exact bytes written to disk.</summary>
    public static string Sha256Hex(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Convert.ToHexString gives uppercase, so it is lowered to match the documented format.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>True when bytes are non-empty and the SHA-256 matches the expected lowercase/uppercase hex.</summary>
    public static bool Matches(byte[] bytes, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            return false;
        }

        // An empty file never matches, even against the SHA-256 of empty input.
        if (bytes is null || bytes.Length == 0)
        {
            return false;
        }

        // The expected hash is only trimmed, not validated; any string that is not the 64-digit
        // hash simply fails to match.
        return string.Equals(Sha256Hex(bytes), expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the downloaded bytes begin with %PDF- and match the expected SHA-256. Without an
    /// expected hash the integrity check cannot pass.
    /// </summary>
    public static bool VerifyDownloaded(byte[] bytes, string? expectedSha256)
    {
        // The cheap header check runs before hashing, so non-PDF data is rejected without
        // computing a hash.
        if (!HasPdfMagic(bytes))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            return false;
        }

        return Matches(bytes, expectedSha256);
    }

    /// <summary>
    /// Checks the five bytes "%PDF-" at offset zero only; leading whitespace or a byte-order mark
    /// fails.
    /// </summary>
    public static bool HasPdfMagic(byte[]? bytes) =>
        bytes is not null && bytes.Length >= 5 && bytes[0] == (byte)'%' && bytes[1] == (byte)'P' && bytes[2] == (byte)'D' && bytes[3] == (byte)'F' && bytes[4] == (byte)'-';

    /// <summary>Normalize a SHA-256 to trimmed lowercase hex; false when it is not 64 hex digits.</summary>
    public static bool TryNormalizeSha256Hex(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var t = value.Trim();

        // Reject null-ish/undefined markers.
        if (t.Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (t.Equals("undefined", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // SHA-256 is 32 bytes, which is 64 hex digits; a "0x" prefix or inner spaces make it fail.
        if (t.Length != 64)
        {
            return false;
        }

        foreach (var ch in t)
        {
            var ok = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
            if (!ok)
            {
                return false;
            }
        }

        normalized = t.ToLowerInvariant();
        return true;
    }
}
