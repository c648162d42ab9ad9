using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using UglyToad.PdfPig;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>The viewer's jobs, through the view model built with the shell's arguments less the account, on a one-page PDF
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
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // Typed a letter at a time: the name entry must not be rewritten under the typing.
        vm.SetActiveFieldLabel("Buye");
        vm.SetActiveFieldLabel("Buyer");
        Assert.Equal("Buyer", vm.ActiveField!.Label);
        Assert.DoesNotContain(nameof(vm.ActiveField), raised);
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

    /// <summary>The viewer built with the shell's arguments less the account, with the test PDF opened
    /// from disk.</summary>
    private async Task<PdfViewerViewModel> OpenAsync()
    {
        string path = Path.Combine(_dir, "doc.pdf");
        await File.WriteAllBytesAsync(path, OneLinePdf());
        return await TestFiles.OpenAsync(_dir, path);
    }
}
