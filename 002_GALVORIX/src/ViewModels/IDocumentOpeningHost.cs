namespace GALVORIX.ViewModels;

/// <summary>
/// Host hooks for viewers: show an already open path, get a viewer for a new document, report
/// closed or abandoned opens, and check drafts.
/// </summary>
public interface IDocumentOpeningHost
{
    bool ShowOpenDocument(string path);

    PdfViewerViewModel ViewerForNewDocument(PdfViewerViewModel openedFrom);

    void DocumentClosed(PdfViewerViewModel viewer);

    void OpenAbandoned(PdfViewerViewModel emptyTab, PdfViewerViewModel openedFrom);

    bool IsDraftOfOpenDocument(string draftId);
}
