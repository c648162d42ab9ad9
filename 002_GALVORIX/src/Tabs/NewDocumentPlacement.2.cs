namespace GALVORIX.Tabs;

/// <summary>
/// The values are numbered in declaration order, so inserting one renumbers those after it.
/// </summary>
public enum NewDocumentPlacement
{
    Tabs,
    Windows,
}
