namespace Galvorix.Core.Pictures;

/// <summary>Which sides of the kept rectangle each <see cref="CropHandle"/> moves (y-up: Bottom is MinY).</summary>
public static class CropHandles
{
    /// <summary>Every handle, in order round the picture from bottom left.</summary>
    public static IReadOnlyList<CropHandle> All { get; } = Enum.GetValues<CropHandle>();

    public static bool IsCorner(CropHandle handle) =>
        handle is CropHandle.BottomLeft or CropHandle.BottomRight or CropHandle.TopRight or CropHandle.TopLeft;

    public static bool MovesMinX(CropHandle handle) =>
        handle is CropHandle.BottomLeft or CropHandle.Left or CropHandle.TopLeft;

    public static bool MovesMaxX(CropHandle handle) =>
        handle is CropHandle.BottomRight or CropHandle.Right or CropHandle.TopRight;

    public static bool MovesMinY(CropHandle handle) =>
        handle is CropHandle.BottomLeft or CropHandle.Bottom or CropHandle.BottomRight;

    public static bool MovesMaxY(CropHandle handle) =>
        handle is CropHandle.TopLeft or CropHandle.Top or CropHandle.TopRight;
}
