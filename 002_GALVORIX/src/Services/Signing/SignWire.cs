using System;
using System.IO;
using System.Text;

namespace GALVORIX.Services.Signing
{
    /// <summary>
    /// SignWire: byte-exact builder for the signing service's /v1/documents request body.
    /// Kept pure (no network) so the body can be asserted byte-for-byte.
    /// </summary>
    internal static class SignWire
    {
        // multipart/form-data POST /v1/documents. The three fields, in this exact order
        // and with these exact header lines, each terminated by CRLF, then the closing
        // "--<boundary>--": file (filename + application/pdf, then the raw PDF bytes
        // and CRLF), filename (the bare name UTF-8, and a CRLF), page_count (the PAYG
        // estimate, decimal digits, and a CRLF — omitted when the count is unknown).
        // Every boundary rule is "--<boundary>" with nothing on the line; the last one
        // closes with "--<boundary>--". The PDF bytes are written RAW between the
        // file header and its trailing CRLF (any transport charset transcoding would
        // corrupt them). filename is written verbatim (control chars and quotes
        // stripped so it can't break the quoted Content-Disposition parameter).
        public static byte[] BuildDocumentsMultipart(string boundary, byte[] pdf, string filename, int pageCount)
        {
            // A null, empty or whitespace filename falls back to "document.pdf" for both the file
            // part and the filename field.
            string fname = string.IsNullOrWhiteSpace(filename) ? "document.pdf" : filename;
            // Only the quoted Content-Disposition parameter gets the stripped name, so CR/LF
            // cannot end the header line and a double quote cannot close the parameter early; the
            // filename field below keeps the name as given.
            string safeFname = fname.Replace("\r", "").Replace("\n", "").Replace("\"", "'");
            var crLf = new byte[] { 0x0D, 0x0A };
            // Capacity is the PDF length plus 512 bytes of headroom for headers, so a 100,000-byte
            // PDF starts at 100,512 and usually needs no regrowth.
            using var body = new MemoryStream(512 + pdf.Length);
            void Ascii(string s) { byte[] b = Encoding.ASCII.GetBytes(s); body.Write(b, 0, b.Length); }
            void Utf8(string s) { byte[] b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); }
            Ascii("--" + boundary + "\r\n");
            // Encoded as ASCII, so any non-ASCII character in the name becomes '?' here; the
            // readable UTF-8 name travels in the filename field.
            Ascii("Content-Disposition: form-data; name=\"file\"; filename=\"" + safeFname + "\"\r\n");
            Ascii("Content-Type: application/pdf\r\n\r\n");
            body.Write(pdf, 0, pdf.Length);
            body.Write(crLf, 0, 2);
            // Multipart is the route that preserves the exact original bytes; keep the readable filename separately.
            Ascii("--" + boundary + "\r\n");
            Ascii("Content-Disposition: form-data; name=\"filename\"\r\n\r\n");
            Utf8(fname);
            body.Write(crLf, 0, 2);
            // Zero or a negative count means unknown, and the whole page_count part is left out
            // rather than sent empty.
            if (pageCount > 0)
            {
                Ascii("--" + boundary + "\r\n");
                Ascii("Content-Disposition: form-data; name=\"page_count\"\r\n\r\n");
                Ascii(pageCount.ToString());
                body.Write(crLf, 0, 2);
            }
            // The closing delimiter ends in "--" and is the only boundary line without a following
            // part.
            Ascii("--" + boundary + "--\r\n");
            return body.ToArray();
        }

    }
}
