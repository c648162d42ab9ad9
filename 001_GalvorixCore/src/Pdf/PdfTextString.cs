using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Galvorix.Core.Pdf;

/// <summary>
/// PDF text strings (ISO 32000 §7.9.2.2): read from and written to PDF items, in PDFDocEncoding
/// where the text allows it and in UTF-16BE with its byte order mark otherwise.
/// </summary>
public static class PdfTextString
{
    /// <summary>The text of a string item, following a reference; null for anything else.</summary>
    public static string? Read(PdfItem? item)
    {
        if (item is PdfReference reference) item = reference.Value;
        return item switch
        {
            PdfString s => s.Value,
            PdfStringObject so => so.Value,
            _ => null,
        };
    }

    /// <summary>A string item holding <paramref name="value"/>.</summary>
    public static PdfItem Create(string value) =>
        value.All(c => c < 0x80)
            ? new PdfString(value)
            : new PdfString(value, PdfStringEncoding.Unicode);

    /// <summary>Raw string bytes as text: UTF-16BE or UTF-8 by their byte order mark, else PDFDocEncoding.</summary>
    public static string Decode(byte[] raw)
    {
        if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            return Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
        // PDFDocEncoding agrees with Latin-1 outside a few punctuation codes.
        return Encoding.Latin1.GetString(raw);
    }
}
