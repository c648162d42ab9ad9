// Stands in for the signing service's finishing step: writes the signer's name (and initials
// and the date) into the fields the sender placed, as text in the page content, with PDFsharp.
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace GalvorixServer;

public static class PdfStamp
{
    public static byte[] Sign(byte[] pdf, IReadOnlyList<SignFieldIn> fields, string signerName, DateTimeOffset at)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        // Helvetica is one of the standard fonts every reader has, so no font file is embedded.
        var font = new PdfDictionary(doc);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Helvetica");
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        doc.Internals.AddObject(font);

        var initials = string.Concat(signerName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0])));
        var date = at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var stamps = fields
            .Where(f => f.Page >= 1 && f.Page <= doc.PageCount)
            .Select(f => (Field: f, Text: f.Type switch { "signature" => signerName, "initials" => initials, "date" => date, _ => null }))
            .Where(s => s.Text is not null)
            .ToList();
        // Without a place for the name, it goes at the foot of the last page.
        if (stamps.Count == 0)
            stamps.Add((new SignFieldIn { Page = doc.PageCount, X = 0.08, Y = 0.92, W = 0.6, H = 0.04 }, $"Signed by {signerName} on {date}"));

        foreach (var group in stamps.GroupBy(s => s.Field.Page))
        {
            var page = doc.Pages[group.Key - 1];
            var fonts = page.Resources.Elements.GetDictionary("/Font");
            if (fonts is null)
            {
                fonts = new PdfDictionary(doc);
                page.Resources.Elements["/Font"] = fonts;
            }
            fonts.Elements["/GxSign"] = font.Reference;

            var box = page.MediaBox;
            double width = box.X2 - box.X1, height = box.Y2 - box.Y1;
            var ops = new StringBuilder();
            foreach (var (f, text) in group)
            {
                // Fields are page fractions from the top-left corner; PDF space starts bottom-left.
                var h = f.H * height;
                var size = Math.Clamp(h * 0.6, 6, 24);
                var x = box.X1 + f.X * width + 2;
                var y = box.Y2 - (f.Y + f.H) * height + (h - size) / 2 + size * 0.2;
                ops.Append(CultureInfo.InvariantCulture, $"BT /GxSign {size:0.##} Tf 0 0 0 rg {x:0.##} {y:0.##} Td ({Escape(text!)}) Tj ET\n");
            }
            // PDFsharp wraps the page's own drawing in q/Q, so a transform it leaves set can't move the stamp.
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(ops.ToString()));
        }

        // Plain streams: PDFsharp's compressed ones end without the zlib checksum some readers check.
        doc.Options.NoCompression = true;
        doc.Options.CompressContentStreams = false;
        using var output = new MemoryStream();
        doc.Save(output, false);
        return output.ToArray();
    }

    /// <summary>A PDF literal string in WinAnsi: brackets and backslashes escaped, characters
    /// outside Latin-1 shown as '?'.</summary>
    private static string Escape(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            if (c is '(' or ')' or '\\') sb.Append('\\').Append(c);
            else if (c < 32 || c > 255) sb.Append('?');
            else if (c > 126) sb.Append('\\').Append(Convert.ToString(c, 8).PadLeft(3, '0'));
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
