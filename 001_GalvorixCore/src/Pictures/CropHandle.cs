namespace Galvorix.Core.Pictures;

/// <summary>The handles a picture is cropped by, its corners and edge midpoints.</summary>
public enum CropHandle
{
    /// <summary>
    /// The handles run in order round the picture, starting bottom left.
    /// </summary>
    BottomLeft,
    Bottom,
    BottomRight,
    Right,
    TopRight,
    Top,
    TopLeft,
    Left,
}
