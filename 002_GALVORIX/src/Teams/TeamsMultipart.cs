using System.Globalization;
using System.Text;

namespace GALVORIX.Teams;

/// <summary>
/// Multipart body for uploading a PDF: the file part first, then the text fields.
/// </summary>
internal static class TeamsMultipart
{
    /// <summary>
    /// Builds the whole body in memory: the PDF bytes followed by a part per field and a closing
    /// boundary. The boundary must not occur inside the PDF or any value, because nothing here
    /// checks for it.
    /// </summary>
    public static byte[] Build(string boundary, byte[] pdf, string filename, int pageCount,
        IReadOnlyDictionary<string, string>? extras)
    {
        // A blank or whitespace-only filename falls back to "Document.pdf", both in the header and
        // in the "filename" field.
        var name = string.IsNullOrWhiteSpace(filename) ? "Document.pdf" : filename;
        var safeName = SanitizeHeaderParameter(name);
        var crlf = new byte[] { 0x0D, 0x0A };
        // Capacity is the PDF size plus a 512-byte allowance for headers, so small bodies usually
        // avoid a regrow.
        using var body = new MemoryStream(512 + pdf.Length);

        void WriteAscii(string s)
        {
            var bytes = Encoding.ASCII.GetBytes(s);
            body.Write(bytes, 0, bytes.Length);
        }
        void WriteUtf8(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            body.Write(bytes, 0, bytes.Length);
        }

        // The file first, then the text fields.
        WriteAscii($"--{boundary}\r\n");
        // The header carries the sanitized name written as ASCII, so any non-ASCII character
        // becomes '?'. The untouched name travels as UTF-8 in the "filename" field below.
        WriteAscii($"Content-Disposition: form-data; name=\"file\"; filename=\"{safeName}\"\r\n");
        WriteAscii("Content-Type: application/pdf\r\n\r\n");
        body.Write(pdf, 0, pdf.Length);
        // Every part body ends with CRLF before the next boundary line, otherwise the boundary
        // would not start a line and would not be recognised.
        body.Write(crlf, 0, crlf.Length);

        WriteAscii($"--{boundary}\r\n");
        WriteAscii("Content-Disposition: form-data; name=\"filename\"\r\n\r\n");
        WriteUtf8(name);
        body.Write(crlf, 0, crlf.Length);

        // A page count of zero or below is left out entirely rather than sent as a value.
        if (pageCount > 0)
        {
            WriteAscii($"--{boundary}\r\n");
            WriteAscii("Content-Disposition: form-data; name=\"page_count\"\r\n\r\n");
            WriteAscii(pageCount.ToString(CultureInfo.InvariantCulture));
            body.Write(crlf, 0, crlf.Length);
        }

        if (extras is not null)
        {
            foreach (var kvp in extras)
            {
                // Entries with an empty key or a null value are skipped, so extras never produce a
                // nameless part.
                if (string.IsNullOrEmpty(kvp.Key) || kvp.Value is null) continue;
                WriteAscii($"--{boundary}\r\n");
                WriteAscii($"Content-Disposition: form-data; name=\"{SanitizeHeaderParameter(kvp.Key)}\"\r\n\r\n");
                WriteUtf8(kvp.Value);
                body.Write(crlf, 0, crlf.Length);
            }
        }

        // The trailing "--" marks the final boundary and must come after every part.
        WriteAscii($"--{boundary}--\r\n");
        return body.ToArray();
    }

    /// <summary>
    /// A filename goes into a quoted header parameter. Strip the bytes that could
    /// end it early or split the header, so a hostile name cannot forge a part.
    /// </summary>
    internal static string SanitizeHeaderParameter(string value)
        => value.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("\"", "'");
}
