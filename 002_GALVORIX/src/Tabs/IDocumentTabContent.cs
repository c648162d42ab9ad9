using System;
using System.Threading.Tasks;

namespace GALVORIX.Tabs;

/// <summary>
/// Per-tab document contract: Guid identity, open and unsaved state, FinishLiveEdit, and an async
/// close that returns a bool.
/// </summary>
public interface IDocumentTabContent
{
    Guid Id { get; }

    bool HasDocument { get; }

    bool IsOpeningDocument { get; }

    string FilePath { get; }

    bool HasUnsavedChanges { get; }

    void FinishLiveEdit();

    Task<bool> CloseDocumentAsync();
}
