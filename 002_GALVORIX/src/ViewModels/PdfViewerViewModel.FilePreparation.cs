using System;
using System.Threading.Tasks;
using GALVORIX.Teams;

namespace GALVORIX.ViewModels;

/// <summary>
/// Preparing an opened file for display: the stamps carried in the file are
/// read first, the renderer is prepared on the resulting working bytes, and the
/// document's history facts are loaded alongside.
/// </summary>
public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    /// <summary>
    /// Reads the stamps and prepares the renderer for <paramref name="bytes"/>,
    /// then builds the prepared document off the UI thread. History facts are
    /// read in parallel when a history store is available.
    /// </summary>
    private async Task<PreparedDocument> PrepareFileAsync(byte[] bytes, string? sourcePath, string source)
    {
        // History facts depend only on the original bytes, so they start first and run while the
        // stamps and renderer are prepared; with no history store the result is simply null.
        var history = _historyStore is not null
            ? Task.Run(() => ReadHistoryFacts(bytes, sourcePath, source))
            : Task.FromResult<HistoryFacts?>(null);

        var stamps = await ReadStampsAsync(bytes, Array.Empty<string>()).ConfigureAwait(true);
        // Without stamps the original bytes are rendered as they are.
        var working = stamps?.WorkingBytes ?? bytes;

        var renderer = await _renderer.PrepareAsync(working, default).ConfigureAwait(true);
        // A file with no page sizes cannot be shown, so preparation fails here rather than
        // producing an empty view.
        if (renderer.Sizes.Count == 0)
            throw new InvalidOperationException("This file has no pages to display.");

        var prepared = Task.Run(() => BuildPreparedDocument(bytes, sourcePath, source, stamps, working, renderer));
        // The history task is awaited only after the document is built, so both finish before the
        // result is returned.
        return (await prepared.ConfigureAwait(true)) with { History = await history.ConfigureAwait(true) };
    }
}
