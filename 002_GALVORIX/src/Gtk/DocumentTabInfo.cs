namespace GALVORIX.Gtk;

/// <summary>
/// Immutable state snapshot for a single document tab in the window.
/// </summary>
internal sealed record DocumentTabInfo(
    Guid Id,
    string Title,
    string Tooltip,
    bool IsModified,
    bool HasDocument);
