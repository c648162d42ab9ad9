namespace Galvorix.Core.Documents;

/// <summary>
/// How wide the sidebar item shows its document's name.
/// </summary>
public static class DocumentTitleLayout
{
    /// <summary>
    /// Room added after the name's rounded-up advance width, so its last
    /// letter is not clipped.
    /// </summary>
    public const double TrailingRoom = 10;

    /// <summary>The narrowest a renamable item is drawn.</summary>
    public const double MinimumRenameWidth = 140;

    /// <summary>
    /// The widest any title is drawn, renamable or not.
    /// </summary>
    public const double MaximumWidth = 420;

    /// <summary>
    /// The size the title is measured at, in points.
    /// </summary>
    public const double FontSize = 13;

    /// <summary>
    /// The width a title occupies, in points: its advance width rounded up,
    /// plus the trailing room, no narrower than the floor under a renamable
    /// item and no wider than the maximum.
    /// </summary>
    public static double ItemWidth(double textWidth, bool renamable)
    {
        var floor = renamable ? MinimumRenameWidth : 0;
        // Example: text 97.2 wide gives ceil 98 + 10 = 108, raised to 140 when renamable; 500 wide
        // gives 510, capped at 420. The cap wins over the floor.
        return Math.Min(Math.Max(Math.Ceiling(textWidth) + TrailingRoom, floor), MaximumWidth);
    }
}
