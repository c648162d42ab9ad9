using System.Text;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using SkiaSharp;
using UglyToad.PdfPig;
using Xunit;

namespace GALVORIX.Tests;

/// <summary>The markup jobs, through the view model as the shell builds it: each places, edits or
/// removes marks the way the view does, saves, and reopens the saved file in a fresh viewer.</summary>
public sealed class MarkupTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("markup-tests-").FullName;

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
        vm.SetCropKept(new Galvorix.Core.Geometry.RectD(full.MinX, full.MinY, full.Width, full.Height / 2));
        vm.CommitCrop();

        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);
        Assert.False(vm.HasUnsavedChanges);

        var reopened = await OpenAsync(keep: true);
        var back = Assert.Single(reopened.OverlaysForPage(0));
        Assert.Equal(OverlayKind.Image, back.Kind);
        Assert.Equal(picture.Height, back.Height, 3);
    }

    [Fact]
    public async Task ADrawnSignatureIsPlacedSavedAndReopened()
    {
        var vm = await OpenAsync();
        vm.CaptureSignatureProvider = () => Task.FromResult<(byte[], double, bool)?>((Png(300, 100), 3.0, false));
        vm.CaptureSignatureCommand.Execute(null);
        Assert.Equal(ViewerTool.Signature, vm.Tool);
        vm.PlaceSignatureAt(0.5, 0.7);

        Assert.True(await vm.SaveForExitAsync(), vm.StatusText);
        Assert.False(vm.HasUnsavedChanges);
        Assert.Single(vm.OverlaysForPage(0));

        var reopened = await OpenAsync(keep: true);
        Assert.Equal(OverlayKind.Signature, Assert.Single(reopened.OverlaysForPage(0)).Kind);
    }

    /// <summary>The viewer as the shell builds it (no account signed in), with the test PDF (or,
    /// with <paramref name="keep"/>, the file a test saved) opened from disk.</summary>
    private async Task<PdfViewerViewModel> OpenAsync(bool keep = false)
    {
        string path = Path.Combine(_dir, "doc.pdf");
        if (!keep) await File.WriteAllBytesAsync(path, OneLinePdf());
        var vm = new PdfViewerViewModel(new AnalyticsService("REPLACE_WITH_POSTHOG_PROJECT_KEY", "https://us.i.posthog.com"),
            null!, new DraftService(Path.Combine(_dir, "drafts")), new RecentDocuments(Path.Combine(_dir, "recent.json")));
        await vm.OpenPathAsync(path, "menu");
        Assert.True(vm.HasDocument);
        return vm;
    }

    /// <summary>A dark stroke on white, as a PNG.</summary>
    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var ink = new SKPaint { Color = SKColors.Black, StrokeWidth = 6, IsStroke = true };
            canvas.DrawLine(10, height - 10, width - 10, 10, ink);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>A one-page PDF whose only line is "Hello brave new world" in 48 pt Helvetica at
    /// 72, 600 (points, from the bottom left of a 612 x 792 page).</summary>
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
