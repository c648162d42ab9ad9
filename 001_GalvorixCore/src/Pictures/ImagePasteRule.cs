namespace Galvorix.Core.Pictures;

/// <summary>
///     Which image an image-capable paste offers to a page frame, decided from what
///     the clipboard holds.
/// </summary>
public static class ImagePasteRule
{
    /// <summary>The first <see cref="PicturePasteKind" /> among the clipboard's own formats.</summary>
    public static PicturePasteKind Decide(IReadOnlyList<ClipboardEntry> rankedEntries)
    {
        ArgumentNullException.ThrowIfNull(rankedEntries);
        // An entry of the app's own placed text rules out an image paste, wherever it is ranked.
        if (rankedEntries.Count == 0 || rankedEntries.Contains(ClipboardEntry.OwnPlacedText))
            return PicturePasteKind.None;

        // The picture tool's own copy comes first, image files next; other files hold no
        // image; raw image data yields to text ranked above it.
        if (rankedEntries.Contains(ClipboardEntry.OwnPicture))
            return PicturePasteKind.Copy;
        if (rankedEntries.Contains(ClipboardEntry.ImageFiles))
            return PicturePasteKind.Files;
        if (rankedEntries.Contains(ClipboardEntry.OtherFiles))
            return PicturePasteKind.None;
        int rawImage = IndexOf(rankedEntries, ClipboardEntry.ImageData);
        if (rawImage < 0) return PicturePasteKind.None;
        int text = IndexOf(rankedEntries, ClipboardEntry.Text);
        // Raw image data loses only to text ranked above it; text ranked below still lets the
        // image through.
        return text >= 0 && text < rawImage ? PicturePasteKind.None : PicturePasteKind.Data;
    }

    private static int IndexOf(IReadOnlyList<ClipboardEntry> list, ClipboardEntry entry)
    {
        // Index order is rank, so the earlier of the two entries is the one the clipboard prefers.
        for (int i = 0; i < list.Count; i++)
            if (list[i] == entry)
                return i;

        return -1;
    }
}
