/*
 * Round-trips each save writer through its reader with PdfSharp in memory: BlankPdf makes a
 * one-page file, Write opens bytes for change, runs a writer and saves, and Read reopens the
 * result for checking. Each test then writes the read-back models again to check how the writers
 * count unchanged, moved, created and removed items. Fonts come from the bundled-only catalog
 * throughout.
 */
using Galvorix.Core.Fonts;
using Galvorix.Core.Geometry;
using Galvorix.Core.Marks;
using Galvorix.Core.Pdf;
using Galvorix.Core.Shapes;
using Galvorix.Core.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace GALVORIX.Tests;

/// <summary>The save pipeline's writers against their readers: what is written reads back the same.</summary>
public class SavePipelineTests
{
    private static FontCatalog Catalog => FontCatalog.BundledOnly;

    private static byte[] BlankPdf()
    {
        using var doc = new PdfDocument();
        doc.AddPage();
        using var ms = new MemoryStream();
        // Passing false leaves the stream open, so ToArray still works after the save.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Opens <paramref name="bytes"/> for change, runs <paramref name="write"/>, returns the saved bytes.</summary>
    private static byte[] Write(byte[] bytes, Action<PdfDocument> write)
    {
        // The stream over the input is not writable, so the same saved bytes can feed several
        // Write calls, as the tests do.
        using var doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Modify);
        write(doc);
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// A page with no annotation array counts as 0.
    /// </summary>
    private static int AnnotCount(PdfPage page) => page.Elements.GetArray("/Annots")?.Elements.Count ?? 0;

    private static PdfDocument Read(byte[] bytes) => PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import);

    [Fact]
    public void PlacedTextReadsBackAsWritten()
    {
        var group = PlacedTextBuilder.Build(0, PlacedTextGroup.NewId(), "Hello\nworld",
            new PlacedTextStyle("Helvetica", 14, "#336699"), new TextLaneSpec(72, 300, null, 700),
            new RectD(0, 0, 595, 842), Catalog, TextBoxAlignment.Center, widthSet: true, border: new TextBorder("#ED4545", 2));
        // One group written to a blank page must be counted as created.
        var saved = Write(BlankPdf(), doc => Assert.Equal(1, PlacedTextWriter.Apply(doc, [group], Catalog).Created));

        using var back = Read(saved);
        var read = Assert.Single(PlacedTextReader.Read(back, Catalog));
        Assert.Equal(group.Id, read.Id);
        Assert.Equal(group.Text, read.Text);
        Assert.Equal(group.Style, read.Style);
        Assert.Equal(group.Lanes, read.Lanes);
        Assert.Equal(group.Border, read.Border);
        Assert.Equal(TextBoxAlignment.Center, read.Alignment);
        Assert.True(read.WidthSet);
        Assert.Equal(group.Members.Count, read.Members.Count);
        foreach (var (w, r) in group.Members.Zip(read.Members))
        {
            Assert.Equal((w.Line, w.Contents), (r.Line, r.Contents));
            // Member rects are compared on MinX and MaxY only, within 0.01 points.
            Assert.True(Math.Abs(w.Rect.MinX - r.Rect.MinX) < 0.01 && Math.Abs(w.Rect.MaxY - r.Rect.MaxY) < 0.01);
        }

        // Written back unchanged, the group is left alone; left out, it leaves the page with its border.
        Write(saved, doc => Assert.Equal(1, PlacedTextWriter.Apply(doc, [read], Catalog).Untouched));
        // Applying an empty list must count the one existing group as removed.
        var emptied = Write(saved, doc => Assert.Equal(1, PlacedTextWriter.Apply(doc, [], Catalog).Removed));
        using var gone = Read(emptied);
        Assert.Equal(0, AnnotCount(gone.Pages[0]));
    }

    /// <summary>
    /// Two quads on page 0, so one highlight mark spans two line rects.
    /// </summary>
    private static HighlightMark Highlight() => new()
    {
        Id = Mark.NewId(), PageIndex = 0, Ink = "#FFD60A", Opacity = 0.45,
        Quads = [Quad.Of(new RectD(100, 600, 200, 14)), Quad.Of(new RectD(100, 584, 120, 14))],
    };

    /// <summary>
    /// The second path has a single point, so a one-point stroke must survive the round trip too.
    /// </summary>
    private static InkMark Ink() => new()
    {
        Id = Mark.NewId(), PageIndex = 0, Ink = "#ED4545", Weight = 2.2,
        Paths = [[new PointD(100, 100), new PointD(150, 140), new PointD(200, 110)], [new PointD(120, 90)]],
    };

    [Fact]
    public void HighlightAndInkReadBackAsWrittenAndBindToTheirAnnotations()
    {
        Mark[] marks = [Highlight(), Ink()];
        var saved = Write(BlankPdf(), doc => MarkWriter.Apply(doc, marks, Catalog));

        using (var back = Read(saved))
        {
            var read = MarkReader.Read(back);
            Assert.Equal(2, read.Count);
            // Marks read back in the order written, so index 0 is the highlight and index 1 the
            // ink.
            Assert.True(read[0].SameContent(marks[0]), $"{read[0]} vs {marks[0]}");
            Assert.True(read[1].SameContent(marks[1]), $"{read[1]} vs {marks[1]}");
        }

        // AfterSave must give every written mark id a source in the saved bytes.
        var bound = MarkBinding.AfterSave(marks, saved);
        Assert.True(bound.Sources.ContainsKey(marks[0].Id) && bound.Sources.ContainsKey(marks[1].Id));

        // Rewriting with the highlight alone, read back with its source, keeps it and drops the ink.
        IReadOnlyList<Mark> again;
        using (var back = Read(saved)) again = MarkReader.Read(back);
        var kept = Write(saved, doc => MarkWriter.Apply(doc, [again[0]], Catalog));
        using var last = Read(kept);
        Assert.True(Assert.Single(MarkReader.Read(last)).SameContent(marks[0]));
    }

    [Fact]
    public void ShapesReadBackAsWrittenAndRewriteOnlyWhatChanged()
    {
        ShapeModel[] shapes =
        [
            ShapeModel.Make(0, ShapeKind.Rectangle, new RectD(50, 50, 100, 60), new ShapeStyle(true, "#338CF2", 3, 0.5)),
            ShapeModel.MakeLine(0, ShapeKind.Arrow, new PointD(300, 300), new PointD(400, 350), ShapeStyle.Fresh),
            ShapeModel.Make(0, ShapeKind.Star, new RectD(200, 400, 80, 80), new ShapeStyle(true, "#ED4545", 2, 1)),
        ];
        var saved = Write(BlankPdf(), doc => Assert.Equal(3, ShapeWriter.Apply(doc, shapes).Created));

        IReadOnlyList<ShapeModel> read;
        using (var back = Read(saved)) read = ShapeReader.Read(back);
        Assert.Equal(3, read.Count);
        for (var i = 0; i < shapes.Length; i++)
            Assert.True(read[i].Source.Describes(shapes[i]), $"{read[i]} vs {shapes[i]}");

        // The earlier models pair with the shapes read back, whatever their order.
        var paired = ShapeBinding.Pair([.. shapes.Reverse()], read);
        // Pairing the models in reverse order still matches all three, by id.
        Assert.Equal(3, paired.Sources.Count);
        Assert.Equal(read[0].Source, paired.Sources[shapes[0].Id]);

        // Moving one and dropping another rewrites those two and leaves the third alone.
        Write(saved, doc =>
        {
            // The translated rectangle counts as moved, the unchanged arrow as untouched, and the
            // star left out as removed, giving (1, 1, 0, 1).
            var result = ShapeWriter.Apply(doc, [read[0].Translated(10, 0), read[1]]);
            Assert.Equal((1, 1, 0, 1), (result.Untouched, result.Moved, result.Created, result.Removed));
        });
    }

    [Fact]
    public void FlattenDrawsTheMarksIntoThePageAndLeavesNoAnnotations()
    {
        var saved = Write(BlankPdf(), doc => MarkWriter.Apply(doc, [Highlight(), Ink()], Catalog));
        var flat = Write(saved, doc =>
        {
            // One mark without an appearance is drawn from its model first.
            doc.Pages[0].Elements.GetArray("/Annots")!.Elements.GetDictionary(1)!.Elements.Remove("/AP");
            // Both marks are drawn into the page and both annotations removed, including the one
            // whose appearance was taken away above.
            var summary = DocumentFlattener.Flatten(doc, Catalog);
            Assert.Equal((2, 2), (summary.Drawn, summary.Removed));
        });

        using var back = Read(flat);
        var page = back.Pages[0];
        Assert.Equal(0, AnnotCount(page));
        Assert.Empty(MarkReader.Read(back));
        var xobjects = page.Resources.Elements.GetDictionary("/XObject")!;
        // Each flattened mark leaves one page XObject whose name starts with /BravelyFlat.
        Assert.Equal(2, xobjects.Elements.Keys.Count(k => k.StartsWith("/BravelyFlat")));
    }
}
