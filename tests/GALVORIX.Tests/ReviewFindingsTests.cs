using GALVORIX.Services.Pdf.Ocr;
using PdfSharp.Pdf.IO;
using Xunit;

namespace GALVORIX.Tests;

/// <summary>Faults found by reading the session's new code against its callers.</summary>
public sealed class ReviewFindingsTests
{
    [Fact]
    public void MakeSearchablePlacesAWordOverItOnACroppedPage()
    {
        // The crop box leaves off the top 200 pt of the media box; PDFsharp draws from the media's height.
        byte[] pdf = TestFiles.Pdf(
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /CropBox [0 0 612 592] >>",
        ]);
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        // Halfway down the displayed page, 5% high: 266 to 296 pt up.
        Assert.True(OcrTextLayerWriter.AppendInvisibleText(doc.Pages[0],
            new OcrPageResult(0, 0, 300, [new OcrWord("Invoice", 0.1, 0.5, 0.3, 0.05, 0.9)])));
        using var saved = new MemoryStream();
        doc.Save(saved);

        using var read = UglyToad.PdfPig.PdfDocument.Open(saved.ToArray());
        var word = Assert.Single(read.GetPage(1).GetWords());
        Assert.InRange(word.BoundingBox.Bottom, 255, 300);
    }
}
