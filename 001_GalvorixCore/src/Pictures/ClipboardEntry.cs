namespace Galvorix.Core.Pictures;

/// <summary>The kinds of content found on the clipboard.</summary>
public enum ClipboardEntry
{
    /// <summary>
    /// A picture copied from this editor.
    /// </summary>
    OwnPicture,
    OwnPlacedText,
    ImageFiles,
    OtherFiles,
    ImageData,
    /// <summary>Plain text.</summary>
    Text,
}
