/*
 * Wraps one viewer model as a tab's content, giving it a fresh Guid identity and reading its
 * document state, titles and closing through that viewer.
 */
using GALVORIX.ViewModels;

namespace GALVORIX.Tabs;


public sealed class DocumentSession : IDocumentTabContent
{

    public Guid Id { get; } = Guid.NewGuid();

    public DocumentSession(PdfViewerViewModel viewer)
    {
        Viewer = viewer;
    }


    public PdfViewerViewModel Viewer { get; }

    public bool HasDocument => Viewer.HasDocument;
    public bool IsOpeningDocument => Viewer.IsOpeningDocument;


    public string? FilePath => Viewer.DocumentFilePath;


    /// <summary>
    /// Unsaved changes count only while a document is loaded.
    /// </summary>
    public bool HasUnsavedChanges => Viewer.HasDocument && Viewer.HasUnsavedChanges;


    public string Title => DocumentTabLayout.Title(Viewer.DocumentName, HasDocument);


    /// <summary>
    /// Shows the file path when a loaded document has a non-empty one, otherwise the title.
    /// </summary>
    public string Tooltip => (Viewer.HasDocument ? Viewer.DocumentFilePath : null) is { Length: > 0 } path
        ? path
        : Title;


    public string WindowTitle => DocumentTabLayout.WindowTitle(
        Viewer.DocumentName, HasDocument, HasUnsavedChanges);


    public void FinishLiveEdit() => Viewer.CommitLiveEdit();


    /// <summary>
    /// Reports success only if the viewer no longer holds a document once its close has run.
    /// </summary>
    public async Task<bool> CloseDocumentAsync()
    {
        await Viewer.CloseDocumentFromTabAsync().ConfigureAwait(true);
        return !Viewer.HasDocument;
    }
}
