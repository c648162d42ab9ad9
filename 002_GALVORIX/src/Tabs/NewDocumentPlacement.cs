namespace GALVORIX.Tabs;


/// <summary>
/// The values are numbered in declaration order, so inserting one renumbers those after it.
/// The stored value is the lowercase raw form from RawValue, not the enum name.
/// </summary>
public enum NewDocumentPlacement
{
    Tabs,
    Windows,
}

public static class NewDocumentPlacements
{
    public const string SettingsKey = "galvorix.documents.openNewDocumentsIn";


    public const string SettingTitle = "Open new documents in";


    public const string SettingFootnote =
        "Used when you open a document while another is already open.";

    public static string Title(this NewDocumentPlacement placement) => placement switch
    {
        NewDocumentPlacement.Windows => "New windows",
        _ => "Tabs",
    };

    public static string RawValue(this NewDocumentPlacement placement) => placement switch
    {
        NewDocumentPlacement.Windows => "windows",
        _ => "tabs",
    };

    /// <summary>
    /// Anything unrecognised, including null, falls back to Tabs.
    /// </summary>
    public static NewDocumentPlacement Parse(string? raw) => raw switch
    {
        "windows" => NewDocumentPlacement.Windows,
        _ => NewDocumentPlacement.Tabs,
    };

    /// <summary>
    /// A failing settings read also yields Tabs.
    /// </summary>
    public static NewDocumentPlacement Stored(Func<string, string?> read)
    {
        try { return Parse(read(SettingsKey)); }
        catch { return NewDocumentPlacement.Tabs; }
    }

    public static IReadOnlyList<NewDocumentPlacement> All { get; } =
        [NewDocumentPlacement.Tabs, NewDocumentPlacement.Windows];
}
