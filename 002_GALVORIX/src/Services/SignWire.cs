using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace GALVORIX.Services;

/// <summary>
/// Pure wire builder for the documents upload. No I/O here; the caller
/// owns transport and lifetime.
/// </summary>
internal static class SignWire
{
    /// <summary>
    /// The multipart body for POST /documents: the pdf, then filename, then
    /// page_count ONLY when > 0, so at most 3 parts in that field order.
    /// RFC 7578: CRLF part terminators, headers then a blank line, closing
    /// boundary "--". The filename is caller-controlled, so CR/LF/quote are
    /// stripped from the part header lest it be split.
    /// </summary>
    public static byte[] BuildDocumentsMultipart(
        string boundary,
        byte[] pdf,
        string filename,
        int pageCount)
    {
        string safe = string.IsNullOrWhiteSpace(filename) ? "document.pdf" : filename;
        // Only the header copy is sanitised. The filename part keeps the original text, quotes and
        // line breaks included, because it sits in a part body.
        string headerSafe = safe.Replace("\r", "").Replace("\n", "").Replace("\"", "'");
        byte[] crlf = new byte[] { 13, 10 };
        using MemoryStream body = new MemoryStream(512 + pdf.Length);
        Ascii("--" + boundary + "\r\n");
        // Encoding.ASCII writes every non-ASCII character as '?', so "Ünïcode.pdf" arrives here as
        // "?n?code.pdf". The filename part below keeps the exact UTF-8 name.
        Ascii("Content-Disposition: form-data; name=\"file\"; filename=\"" + headerSafe + "\"\r\n");
        Ascii("Content-Type: application/pdf\r\n\r\n");
        body.Write(pdf, 0, pdf.Length);
        // The CRLF before each boundary belongs to the delimiter, not the PDF bytes, so it must
        // follow every part body.
        body.Write(crlf, 0, 2);
        Ascii("--" + boundary + "\r\n");
        Ascii("Content-Disposition: form-data; name=\"filename\"\r\n\r\n");
        Utf8(safe);
        body.Write(crlf, 0, 2);
        // Zero or negative counts omit the part entirely rather than sending an invalid value.
        if (pageCount > 0)
        {
            Ascii("--" + boundary + "\r\n");
            Ascii("Content-Disposition: form-data; name=\"page_count\"\r\n\r\n");
            // InvariantCulture keeps the digits plain ASCII under any user locale.
            Ascii(pageCount.ToString(CultureInfo.InvariantCulture));
            body.Write(crlf, 0, 2);
        }
        Ascii("--" + boundary + "--\r\n");
        return body.ToArray();

        void Ascii(string s)
        {
            byte[] b = Encoding.ASCII.GetBytes(s);
            body.Write(b, 0, b.Length);
        }

        void Utf8(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            body.Write(b, 0, b.Length);
        }
    }
}
