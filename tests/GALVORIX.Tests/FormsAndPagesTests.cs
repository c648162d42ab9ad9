/*
 * Each test writes a hand-built PDF into its own temp folder, opens it in the viewer view model,
 * runs one page or form job, then saves and reopens the file with PdfPig to check what reached
 * disk. The Pdf builder numbers objects by list position from 1, as its references assume: catalog
 * 1, page tree 2, font 3, each page i at 4 + 2i with its content stream right after, then any
 * extra objects. SaveAndReadAsync saves back to the opened path, and SavedTextsAsync joins page
 * texts with single spaces, so a blank page shows as two spaces in a row.
 */
using Galvorix.Core.Pages;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Pdf.Fonts;
using GALVORIX.ViewModels;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms.Fields;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>The form and page jobs, through the view model built with the shell's arguments less the account, each ending in
/// a save read back from disk. "pages.pdf" has four 612 x 792 pages reading P1..P4; "form.pdf" has
/// the text fields Name and City and the check box Agree; "flat.pdf" has "Name:" and "Address:" over
/// ruled lines and "Phone: ____".</summary>
public sealed class FormsAndPagesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and saved files
    /// never meet.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("forms-pages-").FullName;

    /// <summary>
    /// Dispatched UI actions run inline on the calling thread, so view model updates finish before
    /// the awaited call returns; fonts are registered before any view model is built.
    /// </summary>
    public FormsAndPagesTests()
    {
        // As the program's start does.
        BravelyAccountGtk.UiDispatcher.Initialize(action => action());
        BravelyNotoFontResolver.EnsureRegistered();
    }

    /// <summary>
    /// The recursive delete also takes the saved copies and any split piece written into the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task FilledFieldsAndATickedBoxAreInTheSavedForm()
    {
        var vm = await OpenAsync("form.pdf", FormPdf());
        // Name is typed on the page; the dialog (More > Fill form) ticks Agree.
        Assert.True(vm.BeginEditingField(vm.FieldStackFor(0).FillableAt(200, 700)!));
        // BeginEditingField returned true for the field at (200, 700), which lies inside Name's
        // widget rect [140 690 400 715], so Editor is set; the commit ends the live edit so the
        // typed value is part of the save.
        vm.Editor!.InsertText("Alice");
        vm.CommitLiveEdit();
        // The provider answers for the dialog with a single edit, ticking Agree only.
        vm.FillFormProvider = (_, _) => Task.FromResult<IReadOnlyList<FormFieldEdit>>(
            [new FormFieldEdit { Name = "Agree", Kind = FormFieldKind.CheckBox, BoolValue = true }]);
        vm.FillFormCommand.Execute(null);

        using var saved = await SaveAndReadAsync(vm, "form.pdf");
        Assert.True(saved.TryGetForm(out var form));
        // Only Name's value is checked; City is not inspected.
        Assert.Equal("Alice", form.Fields.OfType<AcroTextField>().Single(f => f.Information.PartialName == "Name").Value);
        Assert.True(form.Fields.OfType<AcroCheckboxField>().Single().IsChecked);
    }

    [Fact]
    public async Task DetectedLinesBecomeFieldsAndARemovedOneIsNotSaved()
    {
        var vm = await OpenAsync("flat.pdf", FlatPdf());
        await vm.DetectFieldsAsync();
        Assert.Equal(3, vm.DetectedFields.Count);
        // Ordering by Rect.Y makes the choice of field to remove repeatable; after it, two of the
        // three detected fields should remain.
        Assert.True(vm.RemoveDetectedField(vm.DetectedFields.OrderBy(f => f.Rect.Y).First().Id));

        using var saved = await SaveAndReadAsync(vm, "flat.pdf");
        // PdfPig numbers pages from 1, so this is the only page; only Widget annotations are
        // counted.
        Assert.Equal(2, saved.GetPage(1).GetAnnotations().Count(a => a.Type == UglyToad.PdfPig.Annotations.AnnotationType.Widget));
    }

    [Fact]
    public async Task ARotatedPageIsSavedTurned()
    {
        var vm = await OpenAsync("pages.pdf", PagesPdf("P", 4));
        await vm.RotatePageAsync(RotateDirection.Right, "menu", 0);
        using var saved = await SaveAndReadAsync(vm, "pages.pdf");
        // One right turn on page index 0 must be stored as a page rotation of 90.
        Assert.Equal(90, saved.GetPage(1).Rotation.Value);
    }

    [Fact]
    public async Task ADeletedPageIsGoneFromTheFile()
    {
        var vm = await OpenAsync("pages.pdf", PagesPdf("P", 4));
        // The index is 0-based: 1 selects P2, which the delete removes, as the expected "P1 P3 P4"
        // shows.
        vm.GoToPage(1);
        await vm.RunPageActionAsync(PageAction.Delete);
        Assert.Equal("P1 P3 P4", await SavedTextsAsync(vm));
    }

    [Fact]
    public async Task APageDraggedInTheSidebarKeepsItsNewPlace()
    {
        var vm = await OpenAsync("pages.pdf", PagesPdf("P", 4));
        // P1 leaves index 0, leaving P2 P3 P4, and is placed at index 2, giving P2 P3 P1 P4.
        await vm.MovePageToAsync(0, 2);
        Assert.Equal("P2 P3 P1 P4", await SavedTextsAsync(vm));
    }

    [Fact]
    public async Task ABlankPageGoesAfterTheCurrentOne()
    {
        var vm = await OpenAsync("pages.pdf", PagesPdf("P", 4));
        // Right after opening, the current page is the first, so the blank page becomes second;
        // its empty text makes the double space.
        await vm.RunPageActionAsync(PageAction.InsertBlank);
        Assert.Equal("P1  P2 P3 P4", await SavedTextsAsync(vm));
    }

    [Fact]
    public async Task AnUndoneBlankPageLeavesTheNextPageItsOwnSize()
    {
        using var doc = new PdfSharp.Pdf.PdfDocument();
        doc.AddPage();
        var wide = doc.AddPage();
        (wide.Width, wide.Height) = (PdfSharp.Drawing.XUnit.FromPoint(792), PdfSharp.Drawing.XUnit.FromPoint(612));
        using var bytes = new MemoryStream();
        doc.Save(bytes);
        // The second page is 792 wide by 612 tall; the check below is that undoing a blank page
        // inserted before it leaves index 1 with its own width.
        var vm = await OpenAsync("sizes.pdf", bytes.ToArray());

        await vm.RunPageActionAsync(PageAction.InsertBlank);
        await vm.UndoForTestsAsync();
        Assert.Equal(2, vm.PageCount);
        Assert.Equal(792, vm.PlacedTextPageBox(1).Box.Width);
    }

    [Fact]
    public async Task MergedPdfsAreAppended()
    {
        var vm = await OpenAsync("pages.pdf", PagesPdf("P", 4));
        vm.PickNamedPdfsProvider = () => Task.FromResult<IReadOnlyList<(string, byte[])>>([("m.pdf", PagesPdf("M", 2))]);
        vm.MergePdfsCommand.Execute(null);
        // The merge finishes in the background, so the test polls for six pages and an idle view
        // model, with more tries than the default.
        await Until(() => vm.PageCount == 6 && !vm.IsBusy, tries: 300);
        Assert.Equal("P1 P2 P3 P4 M1 M2", await SavedTextsAsync(vm));
    }

    [Fact]
    public async Task SplittingSavesTheRestAsANewPdfAndLeavesTheDocument()
    {
        var vm = await OpenAsync("pages.pdf", PagesPdf("P", 4));
        string piece = Path.Combine(_dir, "piece.pdf");
        // The save provider returns the piece path, so the split writes there rather than asking.
        vm.SaveFileProvider = _ => Task.FromResult(piece);
        vm.GoToPage(2);
        // With page index 2 (P3) current, the piece holds P3 and P4 while the open document keeps
        // all four pages.
        await vm.RunPageActionAsync(PageAction.Split);

        using var split = PdfDocument.Open(await File.ReadAllBytesAsync(piece));
        Assert.Equal(["P3", "P4"], split.GetPages().Select(p => p.Text));
        Assert.Equal(4, vm.PageCount);
    }

    [Fact]
    public async Task TheOrganizerRebuildsTheDocumentInItsOrder()
    {
        var vm = await OpenAsync("pages.pdf", PagesPdf("P", 4));
        // The organizer moves Pages[3] (P4) to the front, and the test waits for the status text
        // that reports the rebuild.
        vm.OrganizePagesProvider = panel => panel.MovePageToAsync(panel.Pages[3], 0);
        vm.OrganizePagesCommand.Execute(null);
        await Until(() => vm.StatusText.StartsWith("Pages updated"), tries: 300);
        Assert.Equal("P4 P1 P2 P3", await SavedTextsAsync(vm));
    }

    [Fact]
    public async Task PagesFromThePhoneReplaceTheCurrentPage()
    {
        // The view model's client talks to the local server through ToLocalServer, while the phone
        // client posts straight to the scan URL the server hands out.
        string origin = $"http://localhost:{FreePort()}";
        await using var server = await StartLocalServerAsync(origin);
        using var http = new HttpClient(new ToLocalServer(origin));
        using var phone = new HttpClient();

        var vm = await OpenAsync("pages.pdf", PagesPdf("P", 4));
        var session = new TaskCompletionSource<ScanSessionViewModel>();
        // The provider starts the session and passes it out through the completion source, so the
        // test learns the scan URL.
        vm.ScanSessionProvider = async scan => { await scan.StartAsync(); session.SetResult(scan); };
        await vm.ScanFromPhoneAsync(new ScanSessionClient(_ => Task.FromResult("account-a"), http), (1, true));
        // The 15-second bound makes the test fail instead of hanging when the provider never runs.
        var scan = await session.Task.WaitAsync(TimeSpan.FromSeconds(15));
        (await phone.PostAsync(scan.ScanUrl, new ByteArrayContent(PagesPdf("M", 2)))).EnsureSuccessStatusCode();

        await Until(() => vm.PageCount == 5 && !vm.IsBusy, tries: 300);
        // The two scanned pages replace P2, so five pages remain.
        Assert.Equal("P1 M1 M2 P3 P4", await SavedTextsAsync(vm));
    }

    private async Task<PdfViewerViewModel> OpenAsync(string name, byte[] pdf)
    {
        string path = Path.Combine(_dir, name);
        await File.WriteAllBytesAsync(path, pdf);
        // The file is written under the same name SaveAndReadAsync reads, since the save goes back
        // to the opened path.
        return await TestFiles.OpenAsync(_dir, path);
    }

    private async Task<PdfDocument> SaveAndReadAsync(PdfViewerViewModel vm, string name)
    {
        // A failed save shows the view model's status text as the assertion message.
        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);
        return PdfDocument.Open(await File.ReadAllBytesAsync(Path.Combine(_dir, name)));
    }

    private async Task<string> SavedTextsAsync(PdfViewerViewModel vm)
    {
        // Reads "pages.pdf", so it suits only tests that opened that name.
        using var saved = await SaveAndReadAsync(vm, "pages.pdf");
        return string.Join(" ", saved.GetPages().Select(p => p.Text));
    }

    /// <summary>
    /// Each page shows its label and 1-based number at 96 points; there are no annotations and no
    /// catalog extras.
    /// </summary>
    private static byte[] PagesPdf(string label, int count) =>
        Pdf(count, i => $"BT /F1 96 Tf 200 400 Td ({label}{i + 1}) Tj ET", _ => "", "");

    /// <summary>
    /// One page with two stroked horizontal lines, 130..400 at y 698 and 140..500 at y 648, and an
    /// underscored Phone label, but no form fields.
    /// </summary>
    private static byte[] FlatPdf() =>
        Pdf(1, _ => "BT /F1 14 Tf 72 700 Td (Name:) Tj ET 1 w 130 698 m 400 698 l S BT /F1 14 Tf 72 650 Td (Address:) Tj ET "
            + "140 648 m 500 648 l S BT /F1 14 Tf 72 600 Td (Phone: ______________________) Tj ET", _ => "", "");

    /// <summary>
    /// Traced for one page: Pdf passes the content object number 5 to the annots function, giving
    /// /Annots [6 7 8]; extra(4) gets page object 4 for /P, and the check box points its
    /// appearances at 9 and 10; the catalog text gets 6, 7 and 8 through string.Format.
    /// </summary>
    private static byte[] FormPdf() =>
        Pdf(1, _ => "BT /F1 14 Tf 72 700 Td (Name:) Tj ET BT /F1 14 Tf 72 650 Td (City:) Tj ET",
            page => $"/Annots [{page + 1} 0 R {page + 2} 0 R {page + 3} 0 R]",
            " /AcroForm << /Fields [{0} 0 R {1} 0 R {2} 0 R] /DA (/Helv 12 Tf 0 g) /DR << /Font << /Helv 3 0 R >> >> >>",
            page =>
            [
                $"<< /Type /Annot /Subtype /Widget /FT /Tx /T (Name) /Rect [140 690 400 715] /P {page} 0 R /DA (/Helv 12 Tf 0 g) >>",
                $"<< /Type /Annot /Subtype /Widget /FT /Tx /T (City) /Rect [140 640 400 665] /P {page} 0 R /DA (/Helv 12 Tf 0 g) >>",
                $"<< /Type /Annot /Subtype /Widget /FT /Btn /T (Agree) /Rect [140 595 158 613] /P {page} 0 R /V /Off /AS /Off /AP << /N << /Yes {page + 5} 0 R /Off {page + 6} 0 R >> >> >>",
                "<< /Type /XObject /Subtype /Form /BBox [0 0 18 18] /Length 18 >>\nstream\n0 g 3 3 12 12 re f\nendstream",
                "<< /Type /XObject /Subtype /Form /BBox [0 0 18 18] /Length 0 >>\nstream\n\nendstream",
            ]);

    /// <summary>A PDF of <paramref name="count"/> pages in Helvetica: catalog, pages, font, then each
    /// page and its content, then the one-page form's widget objects (numbered from page + 1).</summary>
    private static byte[] Pdf(int count, Func<int, string> content, Func<int, string> annots, string catalogExtra,
        Func<int, string[]>? extra = null)
    {
        // The empty first entry keeps the catalog at object 1 until it is filled in at the end;
        // the Kids list for four pages is 4, 6, 8, 10.
        var objects = new List<string>
        {
            "", "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, count).Select(i => $"{4 + 2 * i} 0 R")) + $"] /Count {count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        for (int i = 0; i < count; i++)
        {
            int page = 4 + 2 * i;
            string stream = content(i);
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {page + 1} 0 R {annots(page + 1)} >>");
            // The length is the character count of the ASCII content.
            objects.Add($"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream");
        }
        // The fixed 4 is the first page's object number, so the extra objects fit one-page
        // documents only.
        if (extra is not null) objects.AddRange(extra(4));
        // Placeholders {0}..{2} in the catalog text become 6, 7 and 8; an empty string stays
        // empty.
        objects[0] = "<< /Type /Catalog /Pages 2 0 R" + string.Format(catalogExtra, 6, 7, 8) + " >>";
        return TestFiles.Pdf(objects);
    }
}
