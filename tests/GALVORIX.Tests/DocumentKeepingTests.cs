/*
 * Opens a one-line PDF, highlights its line, and then keeps or hands on the result in several
 * ways, checking the written bytes with PdfPig or PDFsharp. File, password, print and recovery
 * prompts are answered by provider delegates set on the view model, so each job runs without UI.
 * Commands that run in the background are polled with Until, some with 600 tries.
 */
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Pdf.Ocr;
using GALVORIX.ViewModels;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using UglyToad.PdfPig;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>Keeping and handing on a document: drafts, undo, save as, flattened and protected
/// copies, print, share and make searchable, through the view model built with the shell's arguments less the account.</summary>
public sealed class DocumentKeepingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("keeping-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task AnUnsavedHighlightComesBackFromItsDraftAfterARestart()
    {
        var vm = await OpenWithHighlightAsync();
        // The pending autosave is cancelled and the draft flushed directly, so the draft is on
        // disk before the next viewer looks for it.
        vm.CancelPendingAutosaveForTests();
        await vm.FlushDraftAsync();

        // The next start: a fresh viewer over the same drafts folder, no document open.
        var next = NewViewer(_dir);
        // The recovery prompt is answered Recover, so the draft opens as unsaved work that still
        // holds its highlight annotation.
        next.RecoverDraftProvider = _ => Task.FromResult(PdfViewerViewModel.DraftRecoveryChoice.Recover);
        await next.OfferDraftRecoveryAsync();

        Assert.True(next.HasDocument);
        Assert.True(next.HasUnsavedChanges);
        Assert.Contains(Annotations(next.WorkingBytesForTests), a => a == "Highlight");
    }

    [Fact]
    public async Task ADraftIndexThatWillNotParseLosesNoDraftAtTheNextAutosave()
    {
        var drafts = new DraftService(Path.Combine(_dir, "drafts"));
        await drafts.SaveDraftAsync("d_one", OnePagePdf(), "one.pdf", null, 1);
        await drafts.SaveDraftAsync("d_two", OnePagePdf(), "two.pdf", null, 1);
        // The index is overwritten with text that is not JSON after both drafts exist; saving
        // d_two again must still leave d_one listed.
        File.WriteAllText(Path.Combine(_dir, "drafts", "index.json"), "{ not json");

        await drafts.SaveDraftAsync("d_two", OnePagePdf(), "two.pdf", null, 1);
        Assert.Equal(["d_one", "d_two"], drafts.ListRecoverable().Select(d => d.DocId).Order());
    }

    [Fact]
    public void MarksKeepTheirStackingThroughAGroupDeleteAndAfterMarksReadFromTheFile()
    {
        // Z is the stacking order; these four marks start at the default.
        static PdfOverlay Mark(long z = 0) => new() { Kind = OverlayKind.Highlight, PageIndex = 0, Z = z };
        var overlays = new OverlayDocument();
        PdfOverlay[] marks = [Mark(), Mark(), Mark(), Mark()];
        foreach (var mark in marks) overlays.Add(mark);
        // Removing marks 1 and 3 as one group, then undo, redo and undo, must put them back in
        // their original places among the others.
        Assert.True(overlays.RemoveGroupWithUndo([marks[1].Id, marks[3].Id]));
        overlays.Undo();
        overlays.Redo();
        overlays.Undo();
        Assert.Equal(marks, overlays.All);

        var read = new OverlayDocument();
        // A mark read from a file keeps its Z of 7, and the next mark added must stack above it.
        read.AddFromFile([Mark(7)]);
        var added = Mark();
        read.Add(added);
        Assert.True(added.Z > 7);
    }

    [Fact]
    public async Task UndoTakesAHighlightAwayAndRedoPutsItBack()
    {
        var vm = await OpenWithHighlightAsync();
        Assert.Single(vm.OverlaysForTests);

        await vm.UndoForTestsAsync();
        Assert.Empty(vm.OverlaysForTests);
        Assert.True(vm.CanRedoDocumentForTests);

        await vm.RedoForTestsAsync();
        Assert.Single(vm.OverlaysForTests);
    }

    [Fact]
    public async Task SaveAsRebindsButAFlattenedCopyDoesNot()
    {
        var vm = await OpenWithHighlightAsync();
        string copy = Path.Combine(_dir, "flat.pdf"), moved = Path.Combine(_dir, "moved.pdf");

        vm.SaveFileProvider = _ => Task.FromResult<string?>(copy);
        // The flattened copy carries no annotations, and because it is only a copy the document
        // stays unsaved.
        await vm.SaveFlattenedCopyForTestsAsync();
        Assert.Empty(Annotations(await File.ReadAllBytesAsync(copy)));
        Assert.True(vm.HasUnsavedChanges);

        vm.SaveFileProvider = _ => Task.FromResult<string?>(moved);
        // Save as writes the highlight into the new file, clears the unsaved flag and takes the
        // new name.
        await vm.SaveAsForTestsAsync();
        Assert.False(vm.HasUnsavedChanges);
        Assert.Contains(Annotations(await File.ReadAllBytesAsync(moved)), a => a == "Highlight");
        Assert.Equal("moved.pdf", vm.DocumentName);
    }

    [Fact]
    public async Task AProtectedCopyOpensOnlyWithItsPassword()
    {
        var vm = await OpenWithHighlightAsync();
        string locked = Path.Combine(_dir, "locked.pdf");
        vm.ProtectPasswordProvider = () => Task.FromResult<string?>("s3cret");
        vm.SaveFileProvider = _ => Task.FromResult<string?>(locked);
        // The command runs in the background, so the test waits both for the file and for the busy
        // flag to drop.
        vm.ProtectWithPasswordCommand.Execute(null);
        await Until(() => File.Exists(locked) && !vm.IsBusy, tries: 600);

        // PdfPig cannot open the encrypted bytes without the password; the viewer asks once
        // through PasswordProvider and then opens.
        Assert.ThrowsAny<Exception>(() => PdfDocument.Open(File.ReadAllBytes(locked)));
        var reopened = NewViewer(_dir);
        var asked = 0;
        reopened.PasswordProvider = _ => { asked++; return Task.FromResult<string?>("s3cret"); };
        await reopened.OpenPathAsync(locked, "menu");
        Assert.True(reopened.HasDocument);
        Assert.Equal(1, asked);
    }

    [Fact]
    public async Task PrintHandsTheMarkedPagesToTheDialogAndTheyDraw()
    {
        var vm = await OpenWithHighlightAsync();
        PdfViewerViewModel.PrintRequest? request = null;
        // The print dialog is answered Printed, and the request is kept for inspection.
        vm.PrintProvider = r => { request = r; return Task.FromResult(PdfViewerViewModel.PrintOutcome.Printed); };
        await vm.PrintBytesForTestsAsync();

        Assert.NotNull(request);
        Assert.Equal(1, request.PageCount);
        var (w, h) = PrintPages.PageSizes(request.Pdf)[0];
        using var page = PrintPages.Render(request.Pdf, 0, w, h);
        // The highlight is drawn in: some pixel on its line is neither white nor black.
        int y = (int)(page.Height * 180 / 792.0);
        Assert.Contains(Enumerable.Range(0, page.Width).Select(x => page.GetPixel(x, y)),
            c => c.Blue < 200 && c.Red > 200);
    }

    [Fact]
    public async Task AnUnsavedDocumentIsSharedAsACopyWithItsMarksAndASavedOneInPlace()
    {
        var vm = await OpenWithHighlightAsync();
        // Unsaved work is shared as a separate file that holds the marks; once saved, the file
        // itself is shared.
        var shared = await vm.PrepareShareFileAsync();
        Assert.NotNull(shared);
        Assert.NotEqual(Path.Combine(_dir, "doc.pdf"), shared);
        Assert.Contains(Annotations(await File.ReadAllBytesAsync(shared)), a => a == "Highlight");

        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);
        Assert.Equal(Path.Combine(_dir, "doc.pdf"), await vm.PrepareShareFileAsync());
    }

    [Fact]
    public async Task AScannedPageMadeSearchableIsFound()
    {
        // A page that is only a picture of text, as a scanner gives it.
        using var bitmap = new SKBitmap(1700, 2200);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 90))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("Quarterly invoice", 150, 400, font, paint);
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        // The PNG becomes a one-page PDF that holds only the picture, so there is no text until
        // recognition adds it.
        var built = await new ImagesToPdfService().BuildAsync([new ImagesToPdfService.ImageInput(png.ToArray(), "scan.png")]);
        string path = Path.Combine(_dir, "scan.pdf");
        await File.WriteAllBytesAsync(path, built.Pdf!);

        var vm = NewViewer(_dir);
        await vm.OpenPathAsync(path, "menu");
        // Recognition must add text and so leave the document unsaved; StatusText is the failure
        // message otherwise.
        await vm.MakeSearchableForTestsAsync();
        Assert.True(vm.HasUnsavedChanges, vm.StatusText);
        // The recognized word lies over its picture: baseline 400 px of 2200 down the page, about
        // 144 pt from the top of 792, so about 648 pt up in PDF space.
        using (var ocrd = PdfDocument.Open(vm.WorkingBytesForTests))
        {
            var word = ocrd.GetPage(1).GetWords().First(w => w.Text.Contains("invoice"));
            // The range around the expected 648 pt allows some slack in the recognized box.
            Assert.InRange(word.BoundingBox.Bottom, 620, 680);
        }

        vm.OpenFindCommand.Execute(null);
        vm.FindText = "invoice";
        // Find must settle and offer a next match for the recognized word; recognition and search
        // can be slow, hence 600 tries.
        await Until(() => vm.FindSearchSettledForTests && vm.FindNextCommand.CanExecute(null), tries: 600);
    }

    [Fact]
    public void AMadeSearchableWordLiesOverItsPictureOnACroppedPage()
    {
        // The crop box leaves off the top 200 pt of the media box; PDFsharp draws from the media's height.
        byte[] pdf = Pdf(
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

        using var read = PdfDocument.Open(saved.ToArray());
        var word = Assert.Single(read.GetPage(1).GetWords());
        Assert.InRange(word.BoundingBox.Bottom, 255, 300);
    }

    /// <summary>The one-line test PDF opened from disk, its line highlighted.</summary>
    private async Task<PdfViewerViewModel> OpenWithHighlightAsync()
    {
        string path = Path.Combine(_dir, "doc.pdf");
        await File.WriteAllBytesAsync(path, OneLinePdf());
        var vm = await TestFiles.OpenAsync(_dir, path);
        vm.Tool = ViewerTool.Highlight;
        await vm.PrepareHighlightSnapAsync(0);
        vm.PlaceHighlightRuns(vm.HighlightRunsFor(0, 80 / 612.0, 180 / 792.0, 540 / 612.0, 180 / 792.0));
        Assert.True(vm.HasUnsavedChanges);
        return vm;
    }

    private static string[] Annotations(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        // PdfPig numbers pages from 1; each annotation is reported by its type name, such as
        // "Highlight".
        return doc.GetPage(1).GetAnnotations().Select(a => a.Type.ToString()).ToArray();
    }
}
