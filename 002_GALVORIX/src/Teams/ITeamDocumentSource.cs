using System.Threading;
using System.Threading.Tasks;

namespace GALVORIX.Teams;

/// <summary>
/// Supplies team code with a document's IDs, file path, filename and page count, its current bytes
/// as an async, cancellable call, and a sink for status messages.
/// </summary>
public interface ITeamDocumentSource
{
    string DocId { get; }

    string FilePath { get; }

    string Filename { get; }

    int PageCount { get; }

    string PersonalCloudDocumentId { get; }

    Task<byte[]> CurrentTeamBytesAsync(CancellationToken ct = default);

    void ShowTeamStatus(string message);
}
