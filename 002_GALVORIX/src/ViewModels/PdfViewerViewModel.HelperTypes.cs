using System.Buffers;
using System.Net.Http.Headers;
using GALVORIX.Services.Pdf;
using GALVORIX.Teams;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    public sealed partial record FieldPaint;

    /// <summary>The ingested signature mark, with the ink's right/bottom margins.</summary>
    internal sealed record SignatureImage(byte[] Png, int Width, int Height, double Margin);

    /// <summary>
    /// Forwards each report straight to the delegate on the calling thread, unlike
    /// Progress&lt;T&gt;, which posts to a captured context.
    /// </summary>
    private sealed class PostedProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
    private sealed record HistoryFacts(string OpenedSha256, bool FileIsProtected,
        string? FileSha256, Galvorix.Core.Documents.DocumentHistoryStore.FileStamp? FileStamp);

    /// <summary>
    /// Pairs the captured signature bytes with the color applied to them.
    /// </summary>
    private sealed record SignatureTint(byte[] Captured, string Color);

    private sealed class NudgeStep(Action before, Action after)
    {
        public Action Before { get; } = before;
        /// <summary>
        /// After can be replaced once the step exists, while Before stays fixed from construction.
        /// </summary>
        public Action After { get; set; } = after;
    }

    public readonly record struct PageImportItem(bool Replace, string Title, string Tooltip, bool Enabled);

    public readonly record struct PageMenuItem(PageMenuCommand Command, string Title, string Tooltip, bool Enabled)
    {
        /// <summary>
        /// Replacing and inserting from the phone are the two commands that bring pages in, so only they are
        /// treated as adding pages.
        /// </summary>
        public bool AddsPages => Command is PageMenuCommand.ReplaceFromPhone or PageMenuCommand.InsertFromPhone;

        /// <summary>
        /// Delete is the only command drawn with a separator above it, setting it apart from the
        /// page-adding entries.
        /// </summary>
        public bool SeparatorBefore => Command == PageMenuCommand.Delete;
    }

    /// <summary>
    /// What a picture crop started from: the picture, its state at the start and its full rectangle.
    /// </summary>
    private sealed record CropSession(PdfOverlay Picture, OverlayDocument.OverlayState Start, Galvorix.Core.Geometry.RectD Full);

    public readonly partial record struct PictureBarState;
}
