/*
 * Builds viewers over a temporary folder and a hand-written three-page PDF, then runs the document
 * jobs one test at a time. Most tests open that file through OpenAsync, while a few start empty or
 * from pictures. Points on a page are passed as fractions measured from the top left, so each test
 * divides its point values by 612 and 792.
 */
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using SkiaSharp;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>Opening and reading a document: recent files, a dropped file, a new blank document,
/// pictures made into a PDF, paging, zoom, thumbnails, find, copied text, links, rename and
/// closing with unsaved changes, through the view model built with the shell's arguments less the account. The test PDF has
/// three 612 x 792 pages of 24 pt Helvetica; page 1 reads "Page one hello world findme" at
/// baseline 700 and "Go to page three" at 600 under a link to page 3; page 2 also holds "findme".</summary>
public sealed class DocumentJobsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("document-jobs-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ARecentFileReopensAndAMissingOneLeavesTheList()
    {
        // The missing file is recorded as recent; opening it must fail and drop it, leaving the
        // existing file as the only entry.
        string path = await WritePdfAsync("doc.pdf");
        string gone = Path.Combine(_dir, "gone.pdf");
        var vm = NewViewer(_dir);
        vm.Recents!.Record(gone);

        await vm.OpenRecentAsync(path);
        await vm.OpenRecentAsync(gone);

        Assert.True(vm.HasDocument);
        Assert.Equal("doc.pdf", vm.DocumentName);
        Assert.Equal([path], vm.Recents.All.Select(r => r.Path));
    }

    [Fact]
    public async Task ADroppedFileUriOpensThePdf()
    {
        string path = await WritePdfAsync("a b.pdf");
        var vm = NewViewer(_dir);

        // The drop text is a file URI ending in CRLF; the space in "a b.pdf" is escaped in the
        // URI, so getting the plain name back shows it was decoded.
        var dropped = PictureImport.LocalPaths(new Uri(path).AbsoluteUri + "\r\n");
        await vm.OpenDroppedPdfAsync(Assert.Single(dropped));

        Assert.True(vm.HasDocument);
        Assert.Equal("a b.pdf", vm.DocumentName);
        Assert.Equal(3, vm.PageCount);
    }

    [Fact]
    public async Task ANewDocumentIsOneBlankPageNotYetSaved()
    {
        var vm = NewViewer(_dir);
        await vm.NewDocumentForTestsAsync();

        Assert.True(vm.HasDocument);
        Assert.Equal(1, vm.PageCount);
        Assert.True(vm.IsUnsavedNewDocument);
    }

    [Fact]
    public async Task EachPictureBecomesAPage()
    {
        var vm = NewViewer(_dir);
        // Two PNGs, one landscape and one portrait, must give one page each; StatusText is the
        // failure message if the import did not work.
        await vm.ImportPickedImagesHereAsync([new(Png(400, 300), "a.png"), new(Png(300, 400), "b.png")]);

        Assert.True(vm.HasDocument, vm.StatusText);
        Assert.Equal(2, vm.PageCount);
    }

    [Fact]
    public async Task GoingToAPageShowsItAndItsThumbnailDraws()
    {
        var vm = await OpenAsync();
        vm.GoToPage(2);
        // Page indexes are zero-based, so 2 is the third page; its corner pixel is white page
        // background, and the thumbnail takes the requested width of 120.
        Assert.Equal(2, vm.PageIndex);

        using var page = SKBitmap.Decode(await vm.RenderRawPageAsync(2));
        Assert.Equal(SKColors.White, page.GetPixel(1, 1));
        using var thumbnail = SKBitmap.Decode(await vm.RenderThumbnailPageAsync(2, 120));
        Assert.Equal(120, thumbnail.Width);
    }

    [Fact]
    public async Task ZoomStepsAndFitsTheWidth()
    {
        var vm = await OpenAsync();
        vm.ZoomInCommand.Execute(null);
        // The zoom command runs asynchronously, so the label is polled until one step in reaches
        // 125%.
        await Until(() => vm.ZoomLabel == "125%");

        await vm.SetZoomAsync(PdfViewerViewModel.FitMode.FitWidth, 1000, 600);
        Assert.Equal(vm.ZoomFor(PdfViewerViewModel.FitMode.FitWidth, 1000, 600), vm.Zoom);
        // For a 612 x 792 page in a 1000 x 600 area, the width scales by about 1.63 but the height
        // by about 0.76, so fitting the width zooms further than fitting the whole page.
        Assert.True(vm.Zoom > vm.ZoomFor(PdfViewerViewModel.FitMode.FitPage, 1000, 600));
    }

    [Fact]
    public async Task FindStepsToTheMatchOnTheNextPage()
    {
        var vm = await OpenAsync();
        vm.OpenFindCommand.Execute(null);
        vm.FindText = "findme";
        // Both matches, on pages 1 and 2, must be counted before submitting; the first is current,
        // and submitting moves to the second, on zero-based page 1.
        await Until(() => vm.FindSearchSettledForTests && vm.SearchTotalCount == 2);

        Assert.Equal("1 of 2", vm.SearchCountLabel);
        vm.SubmitFind();
        Assert.Equal("2 of 2", vm.SearchCountLabel);
        Assert.Equal(1, vm.PageIndex);
    }

    [Fact]
    public async Task ADragAcrossALineSelectsItsText()
    {
        var vm = await OpenAsync();
        await vm.TextLayerAsync(0);

        // Across the first line, 84 pt from the top of the page.
        Assert.True(vm.SelectPageText(0, vm.PageUserPoint(0, 60 / 612.0, 84 / 792.0),
            vm.PageUserPoint(0, 500 / 612.0, 84 / 792.0), 2));
        Assert.Equal("Page one hello world findme", vm.SelectedPageText);
    }

    [Fact]
    public async Task AnInternalLinkJumpsToItsPage()
    {
        var vm = await OpenAsync();
        await vm.LinksAsync();

        // The link box is 70..300 x 590..620 pt from the bottom left.
        var link = vm.LinkAt(0, 150 / 612.0, 187 / 792.0);
        Assert.NotNull(link);
        Assert.Equal(2, vm.FollowLink(link));
        Assert.Equal(2, vm.PageIndex);
        Assert.Null(vm.LinkAt(0, 150 / 612.0, 300 / 792.0));
    }

    [Fact]
    public async Task RenamingMovesTheFileAndItsRecentEntry()
    {
        var vm = await OpenAsync();
        // Only the stem is given: the .pdf extension is kept, the file is moved within its folder,
        // and the recent entry follows it.
        Assert.True(vm.RenameDocument("renamed").Accepted);

        string moved = Path.Combine(_dir, "renamed.pdf");
        Assert.True(File.Exists(moved));
        Assert.False(File.Exists(Path.Combine(_dir, "doc.pdf")));
        Assert.Equal("renamed.pdf", vm.DocumentName);
        Assert.Equal([moved], vm.Recents!.All.Select(r => r.Path));
    }

    [Fact]
    public async Task ClosingWithUnsavedChangesAsksAndCancelKeepsTheDocument()
    {
        var vm = await OpenAsync();
        vm.Tool = ViewerTool.Highlight;
        await vm.PrepareHighlightSnapAsync(0);
        vm.PlaceHighlightRuns(vm.HighlightRunsFor(0, 60 / 612.0, 84 / 792.0, 500 / 612.0, 84 / 792.0));
        Assert.True(vm.HasUnsavedChanges);
        // The close prompt is answered through the provider: Cancel keeps the document, then
        // DontSave closes it, so the prompt is shown twice.
        var answer = CloseUnsavedChoice.Cancel;
        int asked = 0;
        vm.ConfirmCloseUnsavedProvider = () => { asked++; return Task.FromResult(answer); };

        await vm.CloseDocumentForTestsAsync();
        Assert.True(vm.HasDocument);
        answer = CloseUnsavedChoice.DontSave;
        await vm.CloseDocumentForTestsAsync();

        Assert.False(vm.HasDocument);
        Assert.Equal(2, asked);
    }

    private async Task<PdfViewerViewModel> OpenAsync() => await TestFiles.OpenAsync(_dir, await WritePdfAsync("doc.pdf"));

    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SkyBlue);
        return bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>Writes the three-page test PDF described above.</summary>
    private async Task<string> WritePdfAsync(string name)
    {
        // Each string is one page's content stream; every text block sets F1 at 24 pt, moves to x
        // 72 at the given baseline and shows its text.
        string[] contents =
        [
            "BT /F1 24 Tf 72 700 Td (Page one hello world findme) Tj ET BT /F1 24 Tf 72 600 Td (Go to page three) Tj ET",
            "BT /F1 24 Tf 72 700 Td (Page two second findme) Tj ET",
            "BT /F1 24 Tf 72 700 Td (Page three target) Tj ET",
        ];
        // The references assume list order gives the object numbers (1 catalog, 2 page tree, 3 to
        // 5 pages, 6 font, 7 to 9 contents, 10 the link), so the order must not change.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 >>",
        };
        for (int i = 0; i < 3; i++)
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 6 0 R >> >> /Contents {7 + i} 0 R{(i == 0 ? " /Annots [10 0 R]" : "")} >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        // Length counts characters, which equals bytes because the content is ASCII.
        objects.AddRange(contents.Select(c => $"<< /Length {c.Length} >>\nstream\n{c}\nendstream"));
        // Only page 1 lists this link, and its destination, object 5, is the third page.
        objects.Add("<< /Type /Annot /Subtype /Link /Rect [70 590 300 620] /Border [0 0 0] /Dest [5 0 R /XYZ null null null] >>");

        string path = Path.Combine(_dir, name);
        await File.WriteAllBytesAsync(path, Pdf(objects));
        return path;
    }
}
