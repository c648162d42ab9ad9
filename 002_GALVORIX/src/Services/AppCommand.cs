namespace GALVORIX.Services;

/// <summary>
/// Named app commands, from printing and zoom to tab switching; None is zero, the default.
/// </summary>
public enum AppCommand
{
    None,
    Print,
    CloseDocument,
    Settings,
    ZoomIn,
    ZoomOut,
    ActualSize,
    FitWidth,
    FitPage,
    ToggleAppearance,
    Help,
    ShortcutList,
    NewTab,
    NextTab,
    PreviousTab,
}
