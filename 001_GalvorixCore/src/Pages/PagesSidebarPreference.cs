using Galvorix.Core.Text;

namespace Galvorix.Core.Pages;

/// <summary>
/// The page-thumbnail sidebar's visibility preference. It is visible by default and stored as
/// a plain key in the per-user preferences file. Writes are immediate.
/// </summary>
public sealed class PagesSidebarPreference
{
    /// <summary>The preferences-file key.</summary>
    public const string VisibleKey = "pagesSidebar.visible";

    /// <summary>Default for a fresh installation: visible.</summary>
    public const bool DefaultVisible = true;

    /// <summary>
    /// The store reads and writes strings; values pass through Parse on every read.
    /// </summary>
    private readonly IPreferenceStore _store;

    /// <summary>Binds the preference to a preferences-file store.</summary>
    public PagesSidebarPreference(IPreferenceStore store) =>
        _store = store ?? throw new ArgumentNullException(nameof(store));

    /// <summary>Whether the thumbnail sidebar is stored as visible; <see cref="DefaultVisible"/> when unset.</summary>
    public bool IsVisible => Parse(_store.GetString(VisibleKey)) ?? DefaultVisible;

    /// <summary>Stores the visibility immediately.</summary>
    public void SetVisible(bool visible)
    {
        // Writes always use the canonical words, while Parse also accepts yes/no and 1/0.
        _store.SetString(VisibleKey, visible ? "true" : "false");
    }

    /// <summary>Flips the visibility, persists, and returns the new value.</summary>
    public bool Toggle()
    {
        // An unset or unrecognized value toggles from the default, so the first toggle hides the
        // sidebar.
        bool visible = !IsVisible;
        SetVisible(visible);
        return visible;
    }

    /// <summary>Reads a stored value; <see langword="null"/> when unset or not recognized.</summary>
    public static bool? Parse(string? stored) => stored?.Trim().ToLowerInvariant() switch
    {
        "true" or "yes" or "1" => true,
        "false" or "no" or "0" => false,
        _ => null
    };
}
