namespace GALVORIX.Services.Pdf;

/// <summary>
/// Validates that a byte array is a structurally well-formed PNG – header signature, IHDR length
/// and chunk type, IHDR CRC, and sane 8192×8192 dimensions – WITHOUT decoding any pixels.
/// Returns false on any inconsistency rather than throwing.
/// </summary>
internal static class PngValidator
{
    /// <summary>Reject dimensions above this in either axis – a malformed header can claim
    /// 2³¹-1 and seduce a downstream renderer into a multi-GB bitmap allocation.</summary>
    public const int MaxDimension = 8192;

    private static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    /// <summary>True when the bytes are a structurally well-formed PNG – header signature, valid
    /// IHDR length, valid IHDR CRC, and sane dimensions (1..<see cref="MaxDimension"/> on both
    /// axes). Returns false on any inconsistency; never throws.</summary>
    public static bool IsValidPng(byte[]? bytes)
    {
        // Minimum is signature(8) + IHDR length(4) + type(4) + data(13) + CRC(4) = 33 bytes, so
        // every fixed offset below stays in range.
        if (bytes == null || bytes.Length < 8 + 4 + 4 + 13 + 4) return false;
        for (int i = 0; i < Signature.Length; i++) if (bytes[i] != Signature[i]) return false;
        // IHDR chunk: length(4) type(4) data(13) crc(4). Length must be exactly 13.
        if (ReadBE32(bytes, 8) != 13) return false;
        if (bytes[12] != 0x49 || bytes[13] != 0x48 || bytes[14] != 0x44 || bytes[15] != 0x52) return false; // "IHDR"
        // Casting through uint keeps a header value with the top bit set as a large positive
        // number, rejected by the upper bound rather than wrapping negative.
        long width = (uint)ReadBE32(bytes, 16);
        long height = (uint)ReadBE32(bytes, 20);
        if (width <= 0 || height <= 0) return false;
        if (width > MaxDimension || height > MaxDimension) return false;
        // The CRC sits after the 13 data bytes that start at 16, hence offset 29.
        int storedCrc = ReadBE32(bytes, 29);
        // The PNG CRC covers the chunk type and data but not the length field, so it starts at
        // offset 12 and runs 17 bytes.
        uint computedCrc = Crc32(bytes, 12, 17); // type(4) + data(13)
        if (storedCrc != (int)computedCrc) return false;
        return true;
    }

    private static int ReadBE32(byte[] b, int offset)
        => (b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3];

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static uint Crc32(byte[] data, int offset, int length)
    {
        // Standard CRC-32 with an all-ones start and a final inversion, as PNG requires.
        uint crc = 0xFFFFFFFFu;
        int end = offset + length;
        for (int i = offset; i < end; i++)
            crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }
}
