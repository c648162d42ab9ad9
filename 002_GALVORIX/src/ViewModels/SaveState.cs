namespace GALVORIX.ViewModels;

/// <summary>
/// Three save states; Saved is zero, so it is the default value.
/// </summary>
public enum SaveState
{
    Saved,
    Saving,
    Unsaved,
}
