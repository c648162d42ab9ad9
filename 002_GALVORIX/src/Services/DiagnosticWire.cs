/*
 * Reads fields from server JSON replies and builds a multipart/form-data upload body. The two
 * extractors parse a response body and return a top-level string property, or null when parsing
 * fails or the property is absent. The builder writes a metadata text part and a zip blob part,
 * each opened by a boundary line.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace GALVORIX.Services;

internal static class DiagnosticWire
{
    public static string? ExtractServerError(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            // A non-object root or a non-string "error" value throws inside the try and ends as
            // null.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var value))
            {
                return value.GetString();
            }
        }
        catch
        {
            // Best-effort parse.
        }

        return null;
    }

    public static string? ExtractShortCode(string body)
    {
        try
        {
            // There is no blank check here; an empty or invalid body throws in Parse, is caught,
            // and yields null.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("short_code", out var value))
            {
                return value.GetString();
            }
        }
        catch
        {
            // Best-effort parse.
        }

        return null;
    }

    public static byte[] BuildMultipartBody(string boundary, string metadataJson, byte[] blob, string filename)
    {
        var metadataBytes = Encoding.UTF8.GetBytes(metadataJson);
        var crlf = new byte[] { 0x0D, 0x0A };
        // The initial capacity adds 256 bytes for headers and boundary lines to the two payload
        // sizes.
        using var bodyStream = new MemoryStream(256 + metadataBytes.Length + blob.Length);

        void WriteAscii(string text)
        {
            // Encoding.ASCII turns non-ASCII characters, such as those in a filename, into '?'.
            var bytes = Encoding.ASCII.GetBytes(text);
            bodyStream.Write(bytes, 0, bytes.Length);
        }

        WriteAscii("--" + boundary + "\r\n");
        WriteAscii("Content-Disposition: form-data; name=\"metadata\"\r\n");
        WriteAscii("Content-Type: text/plain\r\n");
        WriteAscii("\r\n");
        bodyStream.Write(metadataBytes, 0, metadataBytes.Length);
        bodyStream.Write(crlf, 0, crlf.Length);
        WriteAscii("--" + boundary + "\r\n");
        WriteAscii("Content-Disposition: form-data; name=\"blob\"; filename=\"" + filename + "\"\r\n");
        WriteAscii("Content-Type: application/zip\r\n");
        WriteAscii("\r\n");
        bodyStream.Write(blob, 0, blob.Length);
        bodyStream.Write(crlf, 0, crlf.Length);
        // The trailing "--" on the closing boundary ends the multipart body.
        WriteAscii("--" + boundary + "--\r\n");

        return bodyStream.ToArray();
    }
}
