using System.Text;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using UglyToad.PdfPig;
using Xunit;

namespace GALVORIX.Tests;

/// <summary>The viewer's jobs, through the view model as the shell builds it, on a one-page PDF
/// whose only line is "Hello brave new world" in 48 pt Helvetica at 72, 600 (points, from the
/// bottom left of a 612 x 792 page).</summary>
public sealed class ViewerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("viewer-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task SignatureFieldsArePlacedRelabelledAndRemoved()
    {
        var vm = await OpenAsync();
        vm.Tool = ViewerTool.SignatureField;
        vm.StageSignatureField(new PdfViewerViewModel.NormRect(0.1, 0.1, 0.3, 0.08), tap: false);
        vm.StageSignatureField(new PdfViewerViewModel.NormRect(0.5, 0.6, 0, 0), tap: true);
        Assert.Equal(2, vm.PlacedFieldsForPage(0).Count());

        vm.SelectPlacedField(0);
        vm.SetActiveFieldLabel("Buyer");
        vm.SelectPlacedField(1);
        vm.RemoveActiveField();

        var (_, kept) = Assert.Single(vm.PlacedFieldsForPage(0));
        Assert.Null(vm.ActiveField);
        Assert.True(vm.HasPendingSignatureField);
        var wire = Assert.Single(SignFieldWire.ToCreateFields([kept]));
        Assert.Equal(("Buyer", 1, "signature", 0), (wire.Label, wire.Page, wire.Type, wire.TabIndex));
    }

    [Fact]
    public async Task AClickedWordWidensToItsLine()
    {
        var vm = await OpenAsync();
        vm.Tool = ViewerTool.EditText;

        // "brave" spans about x 195..315 pt; the line's glyphs sit about 150..200 pt from the top.
        var word = await vm.SelectWordAtAsync(0, 250 / 612.0, 180 / 792.0);
        Assert.NotNull(word);
        Assert.Equal("brave", word.Text);
        Assert.False(word.IsLine);

        var line = await vm.ExpandTextEditSelectionToLineAsync();
        Assert.NotNull(line);
        Assert.Equal("Hello brave new world", line.Text);
        Assert.True(line.IsLine);
        Assert.True(line.Bbox.Width > word.Bbox.Width * 3);
        Assert.Same(line, vm.EditTextSelection);
    }

    [Fact]
    public async Task ASavedHighlightIsInTheFileReadBack()
    {
        var vm = await OpenAsync();
        vm.Tool = ViewerTool.Highlight;
        await vm.PrepareHighlightSnapAsync(0);
        var runs = vm.HighlightRunsFor(0, 80 / 612.0, 180 / 792.0, 540 / 612.0, 180 / 792.0);
        Assert.NotEmpty(runs);
        vm.PlaceHighlightRuns(runs);
        Assert.True(vm.HasUnsavedChanges);

        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);

        using var saved = PdfDocument.Open(await File.ReadAllBytesAsync(Path.Combine(_dir, "doc.pdf")));
        var page = saved.GetPage(1);
        Assert.Contains(page.GetAnnotations(),
            a => a.Type == UglyToad.PdfPig.Annotations.AnnotationType.Highlight);
        Assert.Contains("Hello brave new world", page.Text.Replace("  ", " "));
    }

    /// <summary>The viewer as the shell builds it (no account signed in), with the test PDF opened
    /// from disk.</summary>
    private async Task<PdfViewerViewModel> OpenAsync()
    {
        string path = Path.Combine(_dir, "doc.pdf");
        await File.WriteAllBytesAsync(path, OneLinePdf());
        var vm = new PdfViewerViewModel(new AnalyticsService("REPLACE_WITH_POSTHOG_PROJECT_KEY", "https://us.i.posthog.com"),
            null!, new DraftService(Path.Combine(_dir, "drafts")), new RecentDocuments(Path.Combine(_dir, "recent.json")));
        await vm.OpenPathAsync(path, "menu");
        Assert.True(vm.HasDocument);
        return vm;
    }

    /// <summary>A one-page PDF in Helvetica, one of the fonts every reader carries.</summary>
    private static byte[] OneLinePdf()
    {
        const string content = "BT /F1 48 Tf 72 600 Td (Hello brave new world) Tj ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
