/*
 * Exercises the markup jobs on a viewer view model, calling the same methods the view would call.
 * Each test writes a one-line PDF into a folder owned by this test instance and edits it. It saves
 * with SaveForExitAsync, then opens the saved file in a new viewer through OpenAsync(keep: true)
 * to check what came back. All viewers of one instance share the in-memory preferences, so
 * favourites and guide settings carry between them. Png supplies the pictures and signatures, and
 * PlacedSignatureAsync is the common start for the signature tests.
 */
using Galvorix.Core.Geometry;
using Galvorix.Core.Guides;
using Galvorix.Core.Marks;
using Galvorix.Core.Shapes;
using Galvorix.Core.Text;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using SkiaSharp;
using UglyToad.PdfPig;
using Xunit;
using static GALVORIX.Tests.TestFiles;

namespace GALVORIX.Tests;

/// <summary>The markup jobs, through the view model built with the shell's arguments less the account: each places, edits or
/// removes marks the way the view does, saves, and reopens the saved file in a fresh viewer.</summary>
public sealed class MarkupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder and doc.pdf.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("markup-tests-").FullName;

    /// <summary>
    /// Shared by every viewer this instance opens, so a favourite set in one viewer is visible to
    /// the next.
    /// </summary>
    private readonly MemoryPreferences _preferences = new();

    /// <summary>
    /// The recursive delete removes the saved PDF along with the drafts folder and the recent-files
    /// list kept beside it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ACroppedPictureIsSavedAndComesBackAsAPicture()
    {
        var vm = await OpenAsync();
        Assert.True(await vm.InsertPictureBytesAsync(Png(200, 120), (0, 0.5, 0.5), "test"));
        var picture = Assert.Single(vm.OverlaysForPage(0));
        vm.SelectOverlay(picture);
        Assert.True(vm.BeginCrop());
        var full = vm.CropLimit()!.Value;
        // Keeps the full width and the upper half of the crop limit: same MinX and MinY, with the
        // height halved.
        vm.SetCropKept(new Galvorix.Core.Geometry.RectD(full.MinX, full.MinY, full.Width, full.Height / 2));
        vm.CommitCrop();

        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);
        Assert.False(vm.HasUnsavedChanges);

        // keep: true opens the file the first viewer saved, instead of writing a fresh copy over
        // it.
        var reopened = await OpenAsync(keep: true);
        var back = Assert.Single(reopened.OverlaysForPage(0));
        Assert.Equal(OverlayKind.Image, back.Kind);
        // Comparing to 3 decimals shows the cropped height, not the full picture's, was written
        // out.
        Assert.Equal(picture.Height, back.Height, 3);
    }

    [Fact]
    public async Task ADrawnSignatureIsPlacedSavedAndReopened()
    {
        var vm = await OpenAsync();
        vm.CaptureSignatureProvider = () => Task.FromResult<(byte[], double, bool)?>((Png(300, 100), 3.0, false));
        // Running the command asks the provider for a drawing and arms the Signature tool.
        vm.CaptureSignatureCommand.Execute(null);
        Assert.Equal(ViewerTool.Signature, vm.Tool);
        vm.PlaceSignatureAt(0.5, 0.7);

        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);
        Assert.False(vm.HasUnsavedChanges);
        Assert.Single(vm.OverlaysForPage(0));

        var reopened = await OpenAsync(keep: true);
        Assert.Equal(OverlayKind.Signature, Assert.Single(reopened.OverlaysForPage(0)).Kind);

        // A drawing taller than the page at the placing width is still placed, from the top.
        reopened.CaptureSignatureProvider = () => Task.FromResult<(byte[], double, bool)?>((Png(40, 300), 0.2, false));
        reopened.CaptureSignatureCommand.Execute(null);
        reopened.PlaceSignatureAt(0.5, 0.5);
        Assert.Equal(0, reopened.SelectedOverlay!.Y);
    }

    [Fact]
    public async Task APlacedSignatureIsRecolouredAndUndoBringsBackTheBlack()
    {
        var (vm, signature) = await PlacedSignatureAsync();
        // The original array is kept so Assert.Same after undo shows undo restores that exact
        // array, not a re-encoded copy.
        var black = signature.ImagePng;

        // Returns true because the placed signature is still selected.
        Assert.True(vm.RecolorSelectedSignature(SignatureColors.Blue));
        Assert.NotEqual(black, signature.ImagePng);
        Assert.Equal(SignatureColors.Blue, vm.SelectedSignatureColor);

        await vm.UndoForTestsAsync();
        Assert.Same(black, signature.ImagePng);
        Assert.Equal(SignatureColors.Black, vm.SelectedSignatureColor);
    }

    [Fact]
    public async Task ReplaceSwapsTheSelectedSignatureInPlaceAndUndoBringsTheOldOneBack()
    {
        var (vm, signature) = await PlacedSignatureAsync();
        // Position and width are recorded to show that a replacement keeps the placement. Height
        // is not compared.
        var (old, x, y, width) = (signature.ImagePng, signature.X, signature.Y, signature.Width);
        var drawn = Png(200, 100);
        vm.CaptureSignatureProvider = () => Task.FromResult<(byte[], double, bool)?>((drawn, 2.0, false));

        await vm.ReplaceSelectedSignatureAsync();
        // The same overlay object stays on the page, so its image is swapped instead of the
        // overlay being removed and added again.
        Assert.Same(signature, Assert.Single(vm.OverlaysForPage(0)));
        Assert.Same(drawn, signature.ImagePng);
        Assert.Equal((x, y, width), (signature.X, signature.Y, signature.Width));
        Assert.Same(signature, vm.SelectedOverlay);

        await vm.UndoForTestsAsync();
        Assert.Same(old, signature.ImagePng);
    }

    [Fact]
    public async Task AMovedMarkSnapsToItsNeighbourIsNudgedAndTheOtherDeleted()
    {
        var vm = await OpenAsync();
        await vm.InsertPictureBytesAsync(Png(200, 120), (0, 0.3, 0.4), "test");
        await vm.InsertPictureBytesAsync(Png(200, 120), (0, 0.62, 0.7), "test");
        // First and Last follow the page's overlay order, taken here as insertion order.
        var (first, second) = (vm.OverlaysForPage(0).First(), vm.OverlaysForPage(0).Last());
        // Guides are on by default, since the in-memory preferences start empty.
        Assert.True(vm.AlignmentGuidesEnabled);

        // Dragged left, to 2 pt right of the first picture's left edge: the guide pulls it in line.
        vm.SelectOverlay(second);
        vm.BeginSelectedOverlayMutation();
        // The press is at the second picture's centre, converted from page fractions to points on
        // a 612 by 792 page.
        double pressX = (second.X + second.Width / 2) * 612, pressY = (second.Y + second.Height / 2) * 792;
        var move = vm.StartGuidedMarkMove(0, (second.X, second.Y, second.Width, second.Height), pressX, pressY,
            612, 792, second.Id, snaps: PdfViewerViewModel.OverlaySnapsWhenMoved(second), GuideModifiers.None);
        // For example, with lefts at 0.3 and 0.62, dx is -0.32 * 612 + 2 = -193.84 pt, which
        // leaves the left edge 2 pt right of the first picture's.
        double dx = (first.X - second.X) * 612 + 2;
        move.Sample(pressX + dx, pressY, GuideModifiers.None);
        Assert.NotEmpty(move.Guides);
        // Release returns the snapped box, and UpdateSelectedOverlayRect writes it back between
        // the begin and end of the mutation.
        var r = move.Release(pressX + dx, pressY, GuideModifiers.None);
        vm.UpdateSelectedOverlayRect(r.X, r.Y, r.W, r.H);
        vm.EndSelectedOverlayMutation();
        // At 4 decimals a leftover 2 pt (2 / 612, about 0.0033) would fail, so only a snapped edge
        // passes.
        Assert.Equal(first.X, second.X, 4);

        Assert.True(vm.NudgeSelection(NudgeArrow.Down, coarse: true));
        // Y is read after the coarse nudge, so the reopened file is checked against the nudged
        // position.
        double y = second.Y;
        vm.SelectOverlay(first);
        vm.RemoveSelectedOverlay();
        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);

        // Only the moved picture remains once the first has been removed.
        var back = Assert.Single((await OpenAsync(keep: true)).OverlaysForPage(0));
        Assert.Equal(first.X, back.X, 3);
        Assert.Equal(y, back.Y, 3);
    }

    [Fact]
    public async Task AnInkStrokeIsSavedAndReopened()
    {
        var vm = await OpenAsync();
        vm.Tool = ViewerTool.Freehand;
        // Points are page fractions, four in one stroke.
        vm.PlaceInkStroke([(0.2, 0.6), (0.3, 0.65), (0.4, 0.6), (0.5, 0.7)]);
        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);

        var ink = Assert.Single((await OpenAsync(keep: true)).OverlaysForPage(0));
        Assert.Equal(OverlayKind.Freehand, ink.Kind);
        Assert.Equal(4, Assert.Single(ink.InkPaths!).Count);
        // Ink points are stored relative to the overlay box, so page x = point.X * Width + X,
        // which gives back the first point's 0.2.
        Assert.Equal(0.2, ink.InkPaths![0][0].X * ink.Width + ink.X, 2);
    }

    [Fact]
    public async Task AFilledRectangleIsSavedAndReopened()
    {
        var vm = await OpenAsync();
        vm.ArmShape(ShapeKind.Rectangle);
        // Drawing must be begun on page 0 before PlaceShape will place a shape there.
        Assert.True(vm.BeginShapeDraw(0));
        vm.PlaceShape(new ShapeModel
        {
            Id = Guid.NewGuid(), PageIndex = 0, Kind = ShapeKind.Rectangle,
            Rect = new RectD(100, 200, 150, 80), Style = vm.NewShapeStyle(ShapeKind.Rectangle),
        }, dragged: true);
        // The style change applies to the shape just placed.
        vm.ApplyShapeStyleChange(new ShapeStyleChange.Filled(true));
        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);

        var shape = Assert.Single((await OpenAsync(keep: true)).Shapes);
        Assert.Equal(ShapeKind.Rectangle, shape.Kind);
        Assert.True(shape.Style.Filled);
        Assert.Equal(150, shape.Rect.Width, 1);
    }

    [Fact]
    public async Task AnEditedNoteIsSavedAndReopened()
    {
        var vm = await OpenAsync();
        vm.TextNoteProvider = _ => Task.FromResult("Call me");
        vm.Tool = ViewerTool.TextNote;
        await vm.AddTextNoteAtAsync(0, 0.5, 0.5);
        var note = Assert.Single(vm.OverlaysForPage(0));
        // The provider receives the current text, so the edit appends " back" to give "Call me
        // back".
        vm.TextNoteProvider = old => Task.FromResult(old + " back");
        await vm.EditTextNoteAsync(note);
        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);

        var back = Assert.Single((await OpenAsync(keep: true)).OverlaysForPage(0));
        Assert.Equal((OverlayKind.TextNote, "Call me back"), (back.Kind, back.NoteText));

        // Drawn with no page height in hand (a tool's render), the text starts at the box's left edge.
        (back.Height, back.NoteBackgroundArgb) = (0.2, 0);
        // One pixel per point on a 612 by 792 page.
        using var bitmap = new SKBitmap(612, 792);
        using (var canvas = new SKCanvas(bitmap))
            OverlayCompositor.DrawPlacedOverlays(canvas, [back], 612, 792);
        // The leftmost column holding any non-transparent pixel is where the note's text begins.
        int ink = Enumerable.Range(0, 612).First(x => Enumerable.Range(0, 792).Any(y => bitmap.GetPixel(x, y).Alpha > 0));
        // The text must start within 4 px of the box's left edge, 612 * X.
        Assert.InRange(ink - back.X * 612, 0, 4);
    }

    [Fact]
    public async Task PlacedTextIsSavedAndAFavouriteCompletesTheNextBox()
    {
        var vm = await OpenAsync();
        vm.Tool = ViewerTool.AddText;
        Assert.True(vm.BeginNewPlacedText(0, 100, 300));
        vm.Editor!.InsertText("Placed words");
        // The favourite is written to the shared in-memory preferences, so the next box can
        // complete from it.
        Assert.True(vm.ToggleFavorite(vm.Editor.Text));
        vm.CommitLiveEdit();
        Assert.True(vm.BeginNewPlacedText(0, 100, 500));
        vm.Editor!.InsertText("Pla");
        // After "Pla" is typed, the ghost suffix is the rest of the favourite.
        Assert.Equal("ced words", vm.Editor.GhostSuffix());
        Assert.True(vm.Editor.AcceptCompletion());
        vm.CommitLiveEdit();
        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);

        var back = (await OpenAsync(keep: true)).PlacedTexts;
        Assert.Equal(["Placed words", "Placed words"], back.Select(g => g.Text));
    }

    [Fact]
    public async Task EditedAndDeletedPageTextIsSavedAndReopened()
    {
        var vm = await OpenAsync();
        vm.Tool = ViewerTool.EditText;
        // The baseline at 600 pt from the bottom is 192 pt from the top, so 180 / 792 falls on the
        // 48 pt glyphs, and x 250 pt is past the text start at 72.
        Assert.NotNull(await vm.SelectWordAtAsync(0, 250 / 612.0, 180 / 792.0));
        vm.CommitTextEdit("bold");
        Assert.NotNull(await vm.SelectWordAtAsync(0, 100 / 612.0, 180 / 792.0));
        // Committing null removes the word instead of replacing it.
        vm.CommitTextEdit(null!);
        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);

        var back = (await OpenAsync(keep: true)).OverlaysForPage(0).ToList();
        // Each touched word leaves a whiteout. Only the replaced word also has a TextEdit overlay
        // holding its new text.
        Assert.Equal(2, back.Count(o => o.Kind == OverlayKind.Whiteout));
        Assert.Equal("bold", Assert.Single(back, o => o.Kind == OverlayKind.TextEdit).NoteText);
    }

    /// <summary>The viewer built with the shell's arguments less the account, with the test PDF (or,
    /// with <paramref name="keep"/>, the file a test saved) opened from disk.</summary>
    /// <summary>A viewer with a drawn signature placed, and so selected, on its first page.</summary>
    private async Task<(PdfViewerViewModel Vm, PdfOverlay Signature)> PlacedSignatureAsync()
    {
        var vm = await OpenAsync();
        vm.CaptureSignatureProvider = () => Task.FromResult<(byte[], double, bool)?>((Png(300, 100), 3.0, false));
        vm.CaptureSignatureCommand.Execute(null);
        vm.PlaceSignatureAt(0.5, 0.7);
        return (vm, Assert.Single(vm.OverlaysForPage(0)));
    }

    private async Task<PdfViewerViewModel> OpenAsync(bool keep = false)
    {
        string path = Path.Combine(_dir, "doc.pdf");
        // Without keep, any earlier save is overwritten with the one-line PDF.
        if (!keep) await File.WriteAllBytesAsync(path, OneLinePdf());
        // setUp runs before the file opens, so the viewer reads the shared preferences from the
        // start.
        return await TestFiles.OpenAsync(_dir, path, vm => vm.PlacedTextPreferences = _preferences);
    }

    /// <summary>A dark stroke on white, as a PNG.</summary>
    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var ink = new SKPaint { Color = SKColors.Black, StrokeWidth = 6, IsStroke = true };
            // One diagonal stroke from bottom left to top right, 10 px in from each edge, so the
            // image is not blank.
            canvas.DrawLine(10, height - 10, width - 10, 10, ink);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Preferences kept in memory, so favourites and guide settings stay in the test.</summary>
    private sealed class MemoryPreferences : IPreferenceStore
    {
        private readonly Dictionary<string, string> _values = new();
        /// <summary>
        /// A missing key returns null, hidden by the null-forgiving operator.
        /// </summary>
        public string GetString(string key) => _values.GetValueOrDefault(key)!;
        public void SetString(string key, string value) => _values[key] = value;
    }
}
