namespace GALVORIX.Services.Pdf;

/// <summary>
/// Seven overlay kinds, from signatures and ink to whiteout and images.
/// </summary>
public enum OverlayKind
{
    Signature,
    Freehand,
    TextNote,
    Highlight,
    Whiteout,
    TextEdit,
    Image,
}
